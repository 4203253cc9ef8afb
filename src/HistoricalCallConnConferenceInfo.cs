/*
 * Turns a blob of conference entries into ConferenceInfo XML elements, one per entry. Each element
 * holds a CallId text in braced GUID form, built from the entry's first 16 bytes, and a Time span
 * from the two 4-byte times that follow at offsets 16 and 20.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnConferenceInfo
	{
		private const string	c_strConfInfoTag		= "ConferenceInfo";

		private const int		c_indexCallId			= 0;
		private const int		c_lenCallId				= 16;

		private const int		c_indexTimeStart		= c_indexCallId + c_lenCallId;
		private const int		c_lenTimeStart			= 4;

		private const int		c_indexTimeEnd			= c_indexTimeStart + c_lenTimeStart;
		private const int		c_lenTimeEnd			= 4;

		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnConferenceInfo)); 


		private string			m_guidId;


		public HistoricalCallConnConferenceInfo()
		{
			m_guidId		=	"";
		}


		public bool Initialize( string guidId )
		{
			if( guidId == "" )
			{
			    log.Error( "[200303130920] HistoricalCallConnConferenceInfo.Initialize Invalid Id" );
				return false;
			}

			m_guidId		=	guidId;

			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] confInfo, ref int numEntries )
		{
			DateTime		timeStart;
			DateTime		timeEnd;
			string			callId = "";

			int				indexArray;
			int				i;

			for( indexArray=0; indexArray<numEntries * GlobalData.nBlobConfInfoBytesPerEntry;
				indexArray += GlobalData.nBlobConfInfoBytesPerEntry )
			{
				// Builds braced 8-4-4-4-12 hex text. Byte order within the first three groups is
				// reversed, matching the little-endian field layout of System.Guid.
				callId		=	"{";

				for( i=indexArray;
					i < indexArray+4; i++ )
				{
					// With indexArray a multiple of 4, i ^ 3 maps offsets 0, 1, 2, 3 to 3, 2, 1,
					// 0, so bytes 01 02 03 04 give 04030201.
					callId +=	(string.Format("{0:x2}", confInfo[ i ^3 ] ));
				}
				callId += '-';

				for( i=indexArray+4;
					i < indexArray+6; i++ )
				{
					// i ^ 1 swaps each byte pair, so bytes 05 06 give 0605; the next group is
					// handled the same way.
					callId +=	(string.Format("{0:x2}", confInfo[ i ^1 ] ));
				}
				callId += '-';

				for( i=indexArray+6;
					i < indexArray+8; i++ )
				{
					callId +=	(string.Format("{0:x2}", confInfo[ i ^1 ] ));
				}
				callId += '-';

				for( i=indexArray+8;
					i < indexArray+10; i++ )
				{
					// The last two groups, 2 and 6 bytes long, are copied in stored order.
					callId +=	(string.Format("{0:x2}", confInfo[ i ] ));
				}
				callId += '-';

				for( i=indexArray+10;
					i < indexArray+16; i++ )
				{
					callId +=	(string.Format("{0:x2}", confInfo[ i ] ));
				}

				callId += '}';

				// The times come after the 16-byte id, at offsets 16 and 20 of the entry.
				timeStart	=	GlobalData.SecInBytesToDateTime( ref confInfo, indexArray + c_indexTimeStart );
				timeEnd		=	GlobalData.SecInBytesToDateTime( ref confInfo, indexArray + c_indexTimeEnd );

				xmlText.WriteStartElement( c_strConfInfoTag );
				xmlText.WriteElementString("CallId", callId );
				XMLTimeSpanElement.OutputXML( xmlText, "Time", timeStart.ToString("s"), timeEnd.ToString("s") );
				xmlText.WriteEndElement();
			}

			return true;
		}
	}
}
