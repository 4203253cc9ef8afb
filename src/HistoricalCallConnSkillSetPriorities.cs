/*
 * Writes one PriorityInfo XML element per entry in a skill-set priority byte blob. Each element
 * holds the priority number, the time it was set and a Reason text chosen from the entry's reason
 * byte. HistoricalCallConnSkillSet stops its own output if OutputData returns false, but this
 * method always returns true.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnSkillSetPriorities
	{
		private const string	c_strPriorityInfoTag	= "PriorityInfo";
		private const string	c_strTimeSetTag			= "TimeSet";

		/// <summary>
		/// Reason texts for the original-value and overflow cases; the caller-input and CLID/DNIS
		/// texts are literals in OutputData.
		/// </summary>
		private const string	c_strReasonOriginalValue= "OriginalValue";
		private const string	c_strOverflowRuleValue	= "OverflowRule";

		/// <summary>
		/// Each entry is a 1-byte priority, a 4-byte set time at offset 1 and a 1-byte reason at
		/// offset 5.
		/// </summary>
		private const int		c_indexPriority			= 0;
		private const int		c_lenPriority			= 1;

		private const int		c_indexTimePriSet		= c_indexPriority + c_lenPriority;
		private const int		c_lenTimePriSet			= 4;

		private const int		c_indexReason			= c_indexTimePriSet + c_lenTimePriSet;
		private const int		c_lenReason				= 1;


		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnSkillSetPriorities)); 

		/// <summary>
		/// Public, unlike the id fields of the other classes here, so callers can read or overwrite
		/// it directly.
		/// </summary>
		public  string			m_guidId;


		public HistoricalCallConnSkillSetPriorities()
		{
			m_guidId		=	"";
		}


		public bool Initialize( string guidId )
		{
			// Only an empty id is rejected; null is accepted.
			if( guidId == "" )
			{
			    log.Error( "[200303180933] HistoricalCallConnSkillSetPriorities.Initialize Invalid Id" );
				return false;
			}

			m_guidId		=	guidId;

			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] ssPriInfo, ref int numEntries )
		{
			byte			priority;
			DateTime		timePriSet;
			byte			reason;

			// Entries are read at a stride of nBlobSSPriorityInfoBytesPerEntry; the priority byte
			// at offset 0 is written as its plain number, 0 to 255.
			for( int indexPriInfo=0; indexPriInfo<numEntries * GlobalData.nBlobSSPriorityInfoBytesPerEntry;
				indexPriInfo += GlobalData.nBlobSSPriorityInfoBytesPerEntry )
			{
				priority		=	ssPriInfo[ indexPriInfo ];
				timePriSet		=	GlobalData.SecInBytesToDateTime( ref ssPriInfo, indexPriInfo + c_indexTimePriSet );
				reason			=	ssPriInfo[ indexPriInfo + c_indexReason ];

				xmlText.WriteStartElement( c_strPriorityInfoTag );
				xmlText.WriteElementString("Priority", priority.ToString()  );
				xmlText.WriteElementString(c_strTimeSetTag, timePriSet.ToString("s") );

				// An unknown reason byte is logged and written as an empty Reason, so every
				// PriorityInfo keeps the same three children.
				switch( reason )
				{
					case (byte)GlobalDefs.eSSPriorityReason.kOriginalValue:
						xmlText.WriteElementString("Reason", c_strReasonOriginalValue );
						break;
					case (byte)GlobalDefs.eSSPriorityReason.kCallerInput:
						xmlText.WriteElementString("Reason", "CallerInputRule" );
						break;
					case (byte)GlobalDefs.eSSPriorityReason.kCLIDDNIS:
						xmlText.WriteElementString("Reason", "CLIDDNISRule" );
						break;
					case (byte)GlobalDefs.eSSPriorityReason.kOverflowTimeAlert:
						xmlText.WriteElementString("Reason", c_strOverflowRuleValue );
						break;
					default:
						log.Error( "[20050617093300] Unrecognized reason " + reason.ToString() );
						xmlText.WriteElementString("Reason", "");
						break;
				}
				

				xmlText.WriteEndElement();

			}

			return true;
		}
	}

}
