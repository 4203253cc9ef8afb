using System;
using System.Xml;

namespace CCRSAppSvr
{
	/// <summary>
	/// Writes agent activity code records as XML, grouping consecutive codes that share a start
	/// time under one ActivityCode element closed by its PegTime span.
	/// </summary>
	public class HistoricalCallConnAgentActivityCode
	{
		private const string	c_strActivityCodeTag	= "ActivityCode";
		private const string	c_strPegTimeTag			= "PegTime";
		private const string	c_strACodesTag			= "Codes";

		/// <summary>
		/// Each entry is laid out as a 4-byte start time, 4-byte end time, 16-byte code id and
		/// 16-byte name, so id starts at byte 8 and name at byte 24.
		/// </summary>
		private const int		c_indexACStart			= 0;
		private const int		c_lenACStart			= 4;

		private const int		c_indexACEnd			= c_indexACStart + c_lenACStart;
		private const int		c_lenACEnd				= 4;

		private const int		c_indexACId				= c_indexACEnd + c_lenACEnd;
		private const int		c_lenACId				= 16;

		private const int		c_indexACName			= c_indexACId + c_lenACId;
		private const int		c_lenACName				= 16;


		private string			m_connGuid;


		public HistoricalCallConnAgentActivityCode()
		{
			m_connGuid		=	"";
		}


		public bool Initialize( string connGuid )
		{
			m_connGuid		=	connGuid;
			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] acInfo, ref int numEntries )
		{
			DateTime		startTime;
			DateTime		endTime;
			string			codeId;
			string			codeName;
			int				indexArray;
			DateTime		prevStartTime;
			DateTime		prevEndTime;

			startTime		=	DateTime.MinValue;
			endTime			=	DateTime.MinValue;

			prevStartTime	=	DateTime.MinValue;
			prevEndTime		=	DateTime.MinValue;

			// Entries are walked in strides of nBlobACInfoBytesPerEntry; zero or negative
			// numEntries writes nothing and returns true.
			for( indexArray=0; indexArray<numEntries * GlobalData.nBlobACInfoBytesPerEntry;
				indexArray += GlobalData.nBlobACInfoBytesPerEntry )
			{
				// Save the old start and end times from the last go-around.
				// Get the new start and end times from this particular code.
				prevStartTime	=	startTime;
				prevEndTime		=	endTime;
				// The start and end times are read from the entry start and from offset 4, the
				// length of the start field.
				startTime		=	GlobalData.SecInBytesToDateTime( ref acInfo, indexArray );
				endTime			=	GlobalData.SecInBytesToDateTime( ref acInfo, indexArray + c_lenACStart );

				codeId			=	ConvertBytesToActivityId( ref acInfo, ref indexArray );
				codeName		=	ConvertBytesToActivityName( ref acInfo, ref indexArray );

				// Check to see if the code is from a new time block
				// If I previously had startTime as minvalue (first time through the inner loop),
				// and prevStartTime is also minvalue, that means I didn't see a new start and end
				// time from the last go-around, which is what I have to compare the current start
				// and end time with to see if they're the same.  Yikes!  That means I need to
				// do my work either starting with the second inner loop iteration, or here in 
				// the outer loop which would make sense because that's where everything else is
				// getting done.
				if( prevStartTime.CompareTo( startTime ) != 0 )
				{
					// I don't want to put out any stuff the very first time through the tree.
					if( !prevStartTime.Equals( DateTime.MinValue )
						&& !prevEndTime.Equals( DateTime.MinValue ) )
					{
						// OutputXML leaves an element open here, and WriteEndElement then closes
						// the ActivityCode group opened earlier.
						if( !XMLTimeSpanElement.OutputXML( xmlText, c_strPegTimeTag, prevStartTime.ToString("s"), prevEndTime.ToString("s") ) )
						{
							return false;
						}
						xmlText.WriteEndElement();
					}

					if( !startTime.Equals( DateTime.MinValue )
						&& !endTime.Equals( DateTime.MinValue ) )
					{
						xmlText.WriteStartElement( c_strActivityCodeTag );
					}
				}

				// I don't want to put out any stuff the very first time through the tree.
				if( !startTime.Equals( DateTime.MinValue ) && !endTime.Equals( DateTime.MinValue ) )
				{
					xmlText.WriteStartElement( c_strACodesTag );
					xmlText.WriteElementString( "Id", codeId.Trim() );
					xmlText.WriteElementString( "Name", codeName.Trim() );
					xmlText.WriteEndElement();
				}
			}

			// The last group is never closed inside the loop, so its PegTime and end tag are
			// written here after the loop.
			if( !startTime.Equals( DateTime.MinValue ) && !endTime.Equals( DateTime.MinValue ) )
			{
				if( !XMLTimeSpanElement.OutputXML( xmlText, c_strPegTimeTag, startTime.ToString("s"), endTime.ToString("s") ) )
				{
					return false;
				}
				xmlText.WriteEndElement();
			}

			return true;
		}


		private string ConvertBytesToActivityId( ref byte [] byteArray, ref int index )
		{
			//create character
			char				tmpChar;

			//create string
			byte				tmpByte;
			string			tmpStr;
			int				i;

			tmpStr		=	"";

			// Reads the 16 id bytes, offsets 8 to 23 of the entry, one byte per char with no
			// encoding, so padding stays until the caller trims.
			for( i=index+c_indexACId; i<index+c_indexACName; i++ )
			{
				tmpByte	=	byteArray[i];
				tmpChar	=	(char)tmpByte;
				tmpStr	=	tmpStr + tmpChar;
			}

			return tmpStr;
		}


		private string ConvertBytesToActivityName( ref byte [] byteArray, ref int index )
		{
			//create character
			char				tmpChar;

			//create string
			byte				tmpByte;
			string			tmpStr;
			int				i;

			tmpStr		=	"";

			// Reads the 16 name bytes starting at offset 24.
			for( i=index+c_indexACName; i<index+c_indexACName+c_lenACName; i++ )
			{
				tmpByte	=	byteArray[i];
				tmpChar	=	(char)tmpByte;
				tmpStr	=	tmpStr + tmpChar;
			}

			return tmpStr;
		}


	}
}
