/*
 * Writes one SSInfo XML element per skill-set entry in a byte blob, holding the id, final routing
 * step, alert times, entry time and routing table. Initialize stores the owner id and the outer
 * connection start and clears both optional blobs. InitializePriorityChange and
 * InitializeAppliedCallerInputRule must therefore run after it for their data to be written. When
 * set, those blobs are passed whole to HistoricalCallConnSkillSetPriorities and
 * HistoricalCallConnSkillSetAppliedCallerInputRule inside each SSInfo element.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnSkillSet
	{
		private const string	c_strConnectionSSInfoTag	= "SSInfo";
		private const string	c_strFinalStepTag			= "FinalStep";
		private const string	c_strPrimaryAlertTimeTag	= "PrimaryAlertTime";
		private const string	c_strSecondaryAlertTimeTag	= "SecondaryAlertTime";
		private const string	c_strEnterSSTimeTag			= "EnterSSTime";
		private const string	c_strRoutingTableTypeTag	= "RoutingTable";

		/// <summary>
		/// Entry layout: id at 0, routing table at 1, enter time at 2, primary alert at 6,
		/// secondary alert at 10 (each time 4 bytes), final step at 14.
		/// </summary>
		private const int		c_indexSSId					= 0;
		private const int		c_lenSSId					= 1;

		private const int		c_indexRtgTbl				= c_indexSSId + c_lenSSId;
		private const int		c_lenRtgTbl					= 1;
		
		private const int		c_indexTimeEnterSS			= c_indexRtgTbl + c_lenRtgTbl;
		private const int		c_lenTimeEnterSS			= 4;
		
		private const int		c_indexTimePriAlert			= c_indexTimeEnterSS + c_lenTimeEnterSS;
		private const int		c_lenTimePriAlert			= 4;
		
		private const int		c_indexTimeSecAlert			= c_indexTimePriAlert + c_lenTimePriAlert;
		private const int		c_lenTimeSecAlert			= 4;
		
		private const int		c_indexFinalRtgStepNum		= c_indexTimeSecAlert + c_lenTimeSecAlert;
		private const int		c_lenFinalRtgStepNum		= 1;
		
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnSkillSet)); 


		private string			m_guidId;
		/// <summary>
		/// Compared with each entry's enter time; EnterSSTime is written only on an exact match.
		/// </summary>
		private DateTime		m_timeOuterConnectionStart;
		/// <summary>
		/// Optional priority blob and its entry count, held until OutputData; null means no
		/// PriorityInfo output.
		/// </summary>
		private byte[]			ssPriority;
		private int				numSSPriInfoEntries;

		// Caller Input Rule
		private byte[]			ssCallerInputRule;
		private int				numCallerInputRuleEntries;


		public HistoricalCallConnSkillSet()
		{
			m_guidId								=	"";
		}


		public bool Initialize( string guidId, DateTime timeOuterConnectionStart )
		{
			if( guidId == "" )
			{
			    log.Error( "[200303130923] HistoricalCallConnSkillSet.Initialize Invalid Id" );
				return false;
			}

			m_guidId		=	guidId;
			m_timeOuterConnectionStart	=	timeOuterConnectionStart;

			ssPriority				=	null;
			numSSPriInfoEntries		=	0;

			// Only the array is cleared and numCallerInputRuleEntries keeps its old value, but
			// output depends only on the array being non-null.
			ssCallerInputRule		=	null;

			return true;
		}

		/// <summary>
		/// Keeps a reference to the caller's array, so changes made to it before OutputData appear
		/// in the output. Always returns true.
		/// </summary>
		public bool InitializePriorityChange( ref byte[] ssPriorityChange, ref int numEntries )
		{
			ssPriority				=	ssPriorityChange;
			numSSPriInfoEntries		=	numEntries;

			return true;
		}


		public bool InitializeAppliedCallerInputRule( ref byte[] ssAppliedCallerInputRule, ref int numEntries )
		{
			ssCallerInputRule		=	ssAppliedCallerInputRule;
			numCallerInputRuleEntries = numEntries;

			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] ssInfo, ref int numEntries )
		{

			byte			ssId;
			byte			rtgStepNum;
			byte			rtgTbl;

			DateTime		timeEnterSS;
			DateTime		timePriAlert;
			DateTime		timeSecAlert;

			for( int indexSSInfo=0; indexSSInfo<numEntries * GlobalData.nBlobSSInfoBytesPerEntry;
				indexSSInfo += GlobalData.nBlobSSInfoBytesPerEntry )
			{
				ssId			=	ssInfo[ indexSSInfo ];
				rtgTbl			=	ssInfo[ indexSSInfo + c_indexRtgTbl ];
				timeEnterSS		=	GlobalData.SecInBytesToDateTime( ref ssInfo, indexSSInfo + c_indexTimeEnterSS );
				timePriAlert	=	GlobalData.SecInBytesToDateTime( ref ssInfo, indexSSInfo + c_indexTimePriAlert );
				timeSecAlert	=	GlobalData.SecInBytesToDateTime( ref ssInfo, indexSSInfo + c_indexTimeSecAlert );
				rtgStepNum		=	ssInfo[ indexSSInfo + c_indexFinalRtgStepNum ];

				// Record
				xmlText.WriteStartElement( c_strConnectionSSInfoTag );

				xmlText.WriteElementString( "Id", ssId.ToString() );
				xmlText.WriteElementString( c_strFinalStepTag, rtgStepNum.ToString() );
				// The test is on the year alone, so a time anywhere in 1970 or earlier writes no
				// alert element, not just the first instant of 1970.
				if( timePriAlert.Year > 1970 )
				{
					xmlText.WriteElementString( c_strPrimaryAlertTimeTag, timePriAlert.ToString("s") );
				}
				if( timeSecAlert.Year > 1970 )
				{
					xmlText.WriteElementString( c_strSecondaryAlertTimeTag, timeSecAlert.ToString("s") );
				}

				// EnterSSTime appears only when the skill set was entered at exactly the outer
				// connection's start time; any other entry time is omitted.
				if( DateTime.Equals( timeEnterSS, m_timeOuterConnectionStart ) )
				{
					xmlText.WriteElementString( c_strEnterSSTimeTag, timeEnterSS.ToString("s") );
				}

				// The routing table byte maps to Day, Night or Holiday; any other value is logged
				// and written as an empty RoutingTable element.
				switch( rtgTbl )
				{
					case (byte)GlobalDefs.eCurrentRoutingTable.DayTable:
						xmlText.WriteElementString( c_strRoutingTableTypeTag, "Day" );
						break;
					case (byte)GlobalDefs.eCurrentRoutingTable.NightTable:
						xmlText.WriteElementString( c_strRoutingTableTypeTag, "Night" );
						break;
					case (byte)GlobalDefs.eCurrentRoutingTable.HolidayTable:
						xmlText.WriteElementString( c_strRoutingTableTypeTag, "Holiday" );
						break;
					default:
						log.Error( "[20050617093202] Unrecognized routing table " + rtgTbl.ToString() );
						xmlText.WriteElementString( c_strRoutingTableTypeTag, "" );
						break;
				}



				// Skill Set Priorities
				if( ssPriority != null )
				{
					// A new writer is made for each SSInfo element, and the whole priority blob,
					// all numSSPriInfoEntries entries, is written under every entry rather than
					// filtered by skill set id.
					HistoricalCallConnSkillSetPriorities histConnSSPriorities = new HistoricalCallConnSkillSetPriorities();

					// A failed Initialize is only logged and output goes on; only a false
					// OutputData stops this method.
					if( !histConnSSPriorities.Initialize( m_guidId ) )
					{
						log.Error( "[200406251318] Initialize failed." );
					}

					if( ! histConnSSPriorities.OutputData( xmlText, ref ssPriority, ref numSSPriInfoEntries ) )
					{
						return false;
					}
				}


				// Output Applied Caller Input Rule
				if( ssCallerInputRule != null )
				{
					HistoricalCallConnSkillSetAppliedCallerInputRule histConnSSAppliedCallerInputRule	=	new HistoricalCallConnSkillSetAppliedCallerInputRule();

					if( !histConnSSAppliedCallerInputRule.Initialize( m_guidId ) )
					{
						log.Error( "[200406251319] Initialize failed." );
					}

					if( !histConnSSAppliedCallerInputRule.OutputData( xmlText, ref ssCallerInputRule, ref numCallerInputRuleEntries ) )
					{
						// Returning here leaves the current SSInfo element open in the writer.
						return false;
					}
				}



				// Closes SSInfo after the nested priority and caller-input-rule elements, so those
				// are its last children.
				xmlText.WriteEndElement();

			}

			return true;
		}
	}

}
