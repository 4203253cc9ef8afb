/*
 * Writes one AppliedCallerInputRule XML element per entry of a caller-input-rule byte blob,
 * holding the table number, a 20-byte match string and a routing step number. OutputData reads
 * entries at a stride of GlobalData.nBlobCallerInputRuleInfoBytesPerEntry and uses
 * ConvertBytesToMatchStr for the text field. It always returns true.
 */
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnSkillSetAppliedCallerInputRule
	{

		private const string	c_strAppliedCallerInputRuleTag = "AppliedCallerInputRule";
		private const string	c_strTableNumTag			= "TableNum";
		private const string	c_strMatchStringTag			= "MatchString";

		private const int		c_indexTableNum				= 0;
		private const int		c_lenTableNum				= 1;
		
		private const int		c_indexMatchStr				= c_indexTableNum + c_lenTableNum;
		private const int		c_lenMatchStr				= 20;
		
		/// <summary>
		/// Entry layout: table number at offset 0, match text at offsets 1 to 20, step number at
		/// offset 21.
		/// </summary>
		private const int		c_indexStepNum				= c_indexMatchStr + c_lenMatchStr;
		private const int		c_lenStepNum				= 1;
		
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnSkillSetAppliedCallerInputRule)); 

		private string			m_guidId;

		
		

		public HistoricalCallConnSkillSetAppliedCallerInputRule()
		{
			m_guidId								=	"";
		}


		public bool Initialize( string guidId )
		{
			// Only an empty id fails; null is accepted and stored.
			if( guidId == "" )
			{
			    log.Error( "[200303181029] HistoricalCallConnSkillSetAppliedCallerInputRule.Initialize Invalid Id" );
				return false;
			}

			m_guidId		=	guidId;

			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] callerInputRuleInfo, ref int numEntries )
		{
			byte			tableNum;
			byte			rtgStepNum;

			string			matchStr = "";
			// A numEntries of zero writes nothing and still returns true.
			for( int indexCallerInputRule=0; indexCallerInputRule < numEntries * GlobalData.nBlobCallerInputRuleInfoBytesPerEntry;
				indexCallerInputRule += GlobalData.nBlobCallerInputRuleInfoBytesPerEntry )
			{
				tableNum		=	callerInputRuleInfo[ indexCallerInputRule + c_indexTableNum ];
				matchStr		=	ConvertBytesToMatchStr( ref callerInputRuleInfo, ref indexCallerInputRule );
				rtgStepNum		=	callerInputRuleInfo[ indexCallerInputRule + c_indexStepNum ];

				// Record
				xmlText.WriteStartElement( c_strAppliedCallerInputRuleTag );

				xmlText.WriteElementString( c_strTableNumTag, tableNum.ToString() );
				// Written untrimmed, so any padding bytes in the 20-byte field stay in the text.
				xmlText.WriteElementString( c_strMatchStringTag, matchStr );				
				xmlText.WriteElementString( "RtgStep", rtgStepNum.ToString() );

				xmlText.WriteEndElement();

			}

			return true;
		}


		/// <summary>
		/// Each byte becomes the char with the same code, so values 0 to 255 map one to one with no
		/// text encoding applied. The index is read but never moved, despite being passed by ref.
		/// </summary>
		private string ConvertBytesToMatchStr( ref byte [] byteArray, ref int index )
		{
			//create character
			char				tmpChar;
			
			//create string
			byte				tmpByte;
			string				tmpStr;
			int					i;

			tmpStr		=	"";

			// Reads the 20 match string bytes, offsets 1 to 20 of the entry.
			for( i=index + c_indexMatchStr; i<index + c_indexMatchStr + c_lenMatchStr; i++ )
			{
				tmpByte	=	byteArray[i];
				tmpChar	=	(char)tmpByte;
				tmpStr	=	tmpStr + tmpChar;
			}

			return tmpStr;
		}

	}

}
