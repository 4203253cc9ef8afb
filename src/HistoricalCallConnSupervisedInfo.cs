/*
 * Writes one SupervisedInfo XML element per entry in a supervision byte blob, each holding a
 * supervisor id and a Time span. Entries hold a 2-byte id followed by 4-byte start and end times.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnSupervisedInfo
	{
		private const int		c_indexSuperId			= 0;
		private const int		c_lenSuperId			= 2;

		private const int		c_indexTimeStart		= c_indexSuperId + c_lenSuperId;
		private const int		c_lenTimeStart			= 4;

		private const int		c_indexTimeEnd			= c_indexTimeStart + c_lenTimeStart;
		private const int		c_lenTimeEnd			= 4;
		
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnSupervisedInfo)); 

		
		private string			m_guidId;


		public HistoricalCallConnSupervisedInfo()
		{
			m_guidId		=	"";
		}


		public bool Initialize( string guidId )
		{
			if( guidId == "" )
			{
			    log.Error( "[200303130921] HistoricalCallConnSupervisedInfo.Initialize Invalid Id" );
				return false;
			}

			m_guidId		=	guidId;

			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] supervisedInfo, ref int numEntries )
		{
			int					idSuper;
			DateTime			timeStart;
			DateTime			timeEnd;

			for( int indexArray=0; indexArray<numEntries * GlobalData.nBlobSupervisedInfoBytesPerEntry;
				indexArray += GlobalData.nBlobSupervisedInfoBytesPerEntry )
			{
				// Big-endian id: bytes 0x00 0x07 give 7, and bytes 0x02 0x00 give 512.
				idSuper		=	supervisedInfo[ indexArray + c_indexSuperId ];
				idSuper		<<=	8;
				idSuper		|=	supervisedInfo[ indexArray + c_indexSuperId + 1 ];
				timeStart	=	GlobalData.SecInBytesToDateTime( ref supervisedInfo, indexArray + c_indexTimeStart );
				timeEnd		=	GlobalData.SecInBytesToDateTime( ref supervisedInfo, indexArray + c_indexTimeEnd );

				xmlText.WriteStartElement( "SupervisedInfo" );
				xmlText.WriteElementString("Id", idSuper.ToString() );
				// On failure the method returns at once with SupervisedInfo still open, leaving
				// the writer mid-element for the caller.
				if( !XMLTimeSpanElement.OutputXML( xmlText, "Time", timeStart.ToString("s"), timeEnd.ToString("s") ) )
				{
					return false;
				}
				xmlText.WriteEndElement();
			}

			// Also reached when numEntries is zero, with nothing written.
			return true;
		}
	}
}
