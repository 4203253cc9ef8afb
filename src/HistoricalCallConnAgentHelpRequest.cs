/*
 * Writes help-request records from two byte blobs as XML. OutputData walks the request blob entry
 * by entry and opens a HelpReq element for each one. When a response blob is given, every response
 * entry is passed to OutputSingleResp, which nests a SuperInfo element only for responses whose
 * leading time equals the request's time. Each HelpReq then ends with its own ReqTime.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnAgentHelpRequest
	{
		private const string	c_strSuperInfoTag		= "SuperInfo";
		private const string	c_strAcceptedTag		= "Accepted";

		/// <summary>
		/// Response-entry layout: a 4-byte time at offset 0, a 2-byte supervisor id at 4, a 4-byte
		/// time at 6 and a 1-byte accepted flag at 10. The first time is the key matched against
		/// the request time.
		/// </summary>
		private const int		c_indexHelpReqTime		= 0;
		private const int		c_lenHelpReqTime		= 4;

		private const int		c_indexHelpReqSuperId	= c_indexHelpReqTime + c_lenHelpReqTime;
		private const int		c_lenHelpReqSuperId		= 2;

		private const int		c_indexRespTime			= c_indexHelpReqSuperId + c_lenHelpReqSuperId;
		private const int		c_lenRespTime			= 4;

		private const int		c_indexReqAccepted		= c_indexRespTime + c_lenRespTime;
		private const int		c_lenReqAccepted		= 1;

		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnAgentHelpRequest)); 



		private string			m_guidId;


		public HistoricalCallConnAgentHelpRequest()
		{
			m_guidId		=	"";
		}


		public bool Initialize( string guidId )
		{
			// Only the empty string is rejected; a null id passes and is stored.
			if( guidId == "" )
			{
			    log.Error( "[200303181157] HistoricalCallConnAgentHelpRequest.Initialize Invalid Id" );
				return false;
			}

			m_guidId		=	guidId;

			return true;
		}


		public bool OutputData( XmlTextWriter xmlText, ref byte [] helpReqInfo, 
			ref byte [] helpReqResp, ref int numHelpReqEntries, ref int numHelpReqRespEntries )
		{
			int				indexHelpReq;
			DateTime		timeHelpReq;

			for( indexHelpReq = 0; indexHelpReq < numHelpReqEntries * GlobalData.nBlobHelpReqInfoBytesPerEntry;
				indexHelpReq += GlobalData.nBlobHelpReqInfoBytesPerEntry )
			{
				timeHelpReq		=	GlobalData.SecInBytesToDateTime( ref helpReqInfo, indexHelpReq );

				xmlText.WriteStartElement( "HelpReq" );

				// put the response together.  Small kluge, include blob as null since it is required for
				// the other routine.
				if( helpReqResp != null )
				{
					int		indexHelpResp;

					// Every response entry is checked against every request, so n requests and m
					// responses cost n×m comparisons. A response appears under each request that
					// has the same time.
					for( indexHelpResp = 0; indexHelpResp < numHelpReqRespEntries * GlobalData.nBlobHelpReqRespInfoBytesPerEntry;
						indexHelpResp += GlobalData.nBlobHelpReqRespInfoBytesPerEntry )
					{
						if( !OutputSingleResp( xmlText, timeHelpReq, ref helpReqResp, ref indexHelpResp ) )
						{
							return false;
						}
					}
				}

				// Written after the SuperInfo children, so ReqTime is always the last child of
				// each HelpReq.
				xmlText.WriteElementString( "ReqTime", timeHelpReq.ToString("s") );
				xmlText.WriteEndElement();
			}

			return true;
		}


		private bool OutputSingleResp( XmlTextWriter xmlText, DateTime inReqTime,
			ref byte [] resp, ref int index )
		{
			int				id;
			DateTime		reqTime;
			bool			accepted;

			DateTime		respTime;
			respTime		=	GlobalData.SecInBytesToDateTime( ref resp, index );

			// Responses whose time differs are skipped silently and still count as success.
			if( inReqTime == respTime )
			{
				xmlText.WriteStartElement( c_strSuperInfoTag );

				// The supervisor id is two bytes, high byte first: bytes 0x01 and 0x2C give 256 +
				// 44 = 300.
				id			=	resp[ index + c_indexHelpReqSuperId ];
				id			<<=	8;
				id			|=	resp[ index + c_indexHelpReqSuperId + 1 ];

				reqTime		=	GlobalData.SecInBytesToDateTime( ref resp, index + c_indexRespTime );

				// Any nonzero byte counts as accepted and is written as 1; zero is written as 0.
				accepted	=	Convert.ToBoolean( resp[ index + c_indexReqAccepted ] );

				xmlText.WriteElementString( "Id", id.ToString()  );
				xmlText.WriteElementString( "ReqTime", reqTime.ToString("s") );
				if( accepted )
				{
					xmlText.WriteElementString( c_strAcceptedTag, "1" );
				}
				else
				{
					xmlText.WriteElementString( c_strAcceptedTag, "0"  );
				}
			
				xmlText.WriteEndElement();
			}

			return true;
		}
	}
}
