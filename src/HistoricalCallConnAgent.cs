/*
 * Writes one AgntInfo XML element for each fixed-size agent entry in a byte blob, nesting
 * activity-code and help-request output when those blobs are supplied. Initialize sets the id and
 * clears any earlier blobs, so it must run before InitializeAC, InitializeHelpReq and
 * InitializeHelpReqResp. Those three store the arrays and entry counts that OutputData then passes
 * unchanged to a new sub-object for every agent entry.
 */
using System.Xml;

namespace CCRSAppSvr
{
	// ************************************************************************************************
	public class HistoricalCallConnAgent
	{
		private static readonly CCRSLogger
								log							= CCRSLogManager.GetLogger(typeof(HistoricalCallConnAgent));
		// --------------------------------------------------------------------------------------------
		public HistoricalCallConnAgent( )
		{
			m_guidId			= "";
		}

		// --------------------------------------------------------------------------------------------
		public bool				Initialize			( string guidId )
		{
			// Only the empty string is rejected. A rejection also skips the reset below, leaving
			// blobs from an earlier setup in place.
			if( "" == guidId )
			{
				log.Error( "[200303130922] HistoricalCallConnAgent.Initialize Invalid Id" );
				return false;
			}

			m_guidId				= guidId;

			ac					= null;
			helpReq				= null;
			helpReqResp			= null;

			return true;
		}

		// --------------------------------------------------------------------------------------------
		public bool				InitializeAC		( ref byte[] acInfo, ref int numEntries )
		{
			// The field refers to the caller's array itself, not a copy, and OutputData passes it
			// on by reference.
			ac					= acInfo;
			numActCodeEntries		= numEntries;

			return true;
		}

		// --------------------------------------------------------------------------------------------
		public bool				InitializeHelpReq	( ref byte[] helpReqInfo, ref int numEntries )
		{
			helpReq				= helpReqInfo;
			numHelpReqEntries		= numEntries;

			return true;
		}

		// --------------------------------------------------------------------------------------------
		public bool				InitializeHelpReqResp( ref byte[] helpReqRespInfo, ref int numEntries )
		{
			helpReqResp			= helpReqRespInfo;
			numHelpReqRespEntries	= numEntries;

			return true;
		}

		// --------------------------------------------------------------------------------------------
		public bool				OutputData			( XmlTextWriter xmlText, ref byte[] agtInfo,
														ref int numEntries )
		{
			int						agtId	=	0;
			bool					autoAns	=	false;
			bool					callAns	=	false;

			HistoricalCallConnAgentActivityCode
									agtAC;

			HistoricalCallConnAgentHelpRequest
									agtHelpReq;

			// Each entry takes GlobalData.nBlobAgtInfoBytesPerEntry bytes, so nLoop moves one
			// entry at a time and stops after numEntries entries; zero entries write nothing.
			for( int nLoop = 0; nLoop < numEntries * GlobalData.nBlobAgtInfoBytesPerEntry;
													nLoop += GlobalData.nBlobAgtInfoBytesPerEntry )
			{
				// get agent id
				agtId					= agtInfo[ nLoop+c_indexAgtId ];
				// Bytes 0x01 and 0x2C give 1 shifted to 256, then 256 | 44 = 300.
				agtId				<<= 8; // '<<=' concatenates LEFT to RIGHT (RIGHT is LSB, MSB is LHS)
				agtId				|= agtInfo[ nLoop+c_indexAgtId+1 ];

				byte	ssid		= agtInfo[ nLoop+c_indexSS ];				

				// Any nonzero byte counts as true, so 0x01 and 0xFF both mark the agent as
				// auto-answer or as having answered.
				autoAns				= System.Convert.ToBoolean( agtInfo[nLoop+c_indexAutoAns] );
			    callAns				= System.Convert.ToBoolean( agtInfo[nLoop+c_indexCallAns] );
				
				xmlText.WriteStartElement( c_strAgntInfoTag );

				// agent id
				xmlText.WriteElementString( "Id", agtId.ToString( ) );

				// SSId is left out when 0, and the two flag elements are written only when set.
				if ( ssid > 0 )
				{
					xmlText.WriteElementString( "SSId", ssid.ToString( ) );
				}

				if( autoAns )
				{
					xmlText.WriteElementString( "AutoAnswer", "1" );
				}

				// agent answered call
				if( callAns )
				{
					xmlText.WriteElementString( c_strAnsweredTag, "1" );
				}
				
				// Every agent entry receives the whole activity-code blob and count, not a slice
				// for that agent; an Initialize failure is logged and output still goes ahead.
				if( ac != null )
				{
					agtAC				= new HistoricalCallConnAgentActivityCode( );
					if( false ==agtAC.Initialize( m_guidId ) )
					{
						log.Error( "[200406251320] Initialize failed." );
					}

					if( false == agtAC.OutputData( xmlText, ref ac, ref numActCodeEntries ) )
					{
						return false;
					}
				}

				// Help-request output needs only helpReq to be set; helpReqResp and its count are
				// passed as stored, which is null and 0 if InitializeHelpReqResp was never called.
				if( helpReq != null )
				{
					agtHelpReq				= new HistoricalCallConnAgentHelpRequest( );
					if( false == agtHelpReq.Initialize( m_guidId ) )
					{
						log.Error( "[200406251321] Initialize failed." );
					}

					if( false == agtHelpReq.OutputData( xmlText, ref helpReq, ref helpReqResp, ref numHelpReqEntries,
														ref numHelpReqRespEntries ) )
					{
						return false;
					}
				}

				xmlText.WriteEndElement( );
			}
			
			return true;
		}

		// --------------------------------------------------------------------------------------------

		// --------------------------------------------------------------------------------------------

		private const string	c_strAgntInfoTag		= "AgntInfo";
		private const string	c_strAnsweredTag		= "Answered";

		// --------------------------------------------------------------------------------------------
		private const int		c_indexAgtId			= 0;
		/// <summary>
		/// Entry layout: the two id bytes sit at offsets 0 and 1, then the SS, auto-answer and
		/// answered bytes at offsets 2, 3 and 4.
		/// </summary>
		private const int		c_lenAgtId				= 2;

		// --------------------------------------------------------------------------------------------
		private const int		c_indexSS				= 2;
		private const int		c_lenSS					= 1;

		// --------------------------------------------------------------------------------------------
		private const int		c_indexAutoAns			= 3;
		private const int		c_lenAutoAns			= 1;

		// --------------------------------------------------------------------------------------------
		private const int		c_indexCallAns			= 4;
		private const int		c_lenCallAns			= 1;

		// --------------------------------------------------------------------------------------------
		private string			m_guidId;

		// --------------------------------------------------------------------------------------------
		// START sub-modules

		// --------------------------------------------------------------------------------------------
		private byte[]			ac;
		private int				numActCodeEntries;

		// --------------------------------------------------------------------------------------------
		private byte[]			helpReq;
		private int				numHelpReqEntries;

		// --------------------------------------------------------------------------------------------
		private byte[]			helpReqResp;
		private int				numHelpReqRespEntries;

		// --------------------------------------------------------------------------------------------
		// END sub-modules
	}
}
