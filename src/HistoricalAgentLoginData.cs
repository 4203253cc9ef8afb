/*
 * Writes one agent's login records for a time range as PCLogin and SetLogin XML elements. A caller
 * creates the object with a connection, calls Initialize with the agent Guid and range, and then
 * calls OutputData. OutputData writes all PC logins before any set logins, into the caller's
 * writer. Each section runs its own query and closes its reader in a finally block, and a query
 * with a negative return code is logged and skipped without failing the output.
 */
using System;
using System.Xml;
using System.Data;

namespace CCRSAppSvr
{
	// ************************************************************************************************
	public class HistoricalAgentLoginData
	{
		// --------------------------------------------------------------------------------------------
		public HistoricalAgentLoginData( IDbConnection dbConnection )
		{
			// The connection is stored and used as it is; this class never opens or closes it.
			m_dbConnection	= dbConnection;
		}

		// --------------------------------------------------------------------------------------------
		public bool				Initialize			( ref Guid guidId, ref DateTime timeQueryStart,
														ref DateTime timeQueryEnd )
		{
			// Only the null Guid is rejected, and a rejection leaves the earlier id and range
			// unchanged, which for a new instance are default values.
			if( true == guidId.Equals( GlobalData.g_guidNull ) )
			{
				log.Error( "[200303050927] HistoricalAgentLoginData.Initialize Invalid Id" );
				return false;
			}

			// The ref parameters are only read and copied, so the caller's variables stay as they
			// were.
			m_guidId	= guidId;
			m_queryStart	= timeQueryStart;
			m_queryEnd	= timeQueryEnd;

			return true;
		}

		// --------------------------------------------------------------------------------------------
		public bool				OutputData			( XmlTextWriter xmlText )
		{
			// output PCLogins
			if( false == OutputPCData( xmlText ) )
			{
				// A PC failure returns before the set logins are queried, so no SetLogin elements
				// follow it.
				log.Error( "[200307091436] HistoricalAgentLoginData.OutputData OutputPCData" );

				return false;
			}

			// output SetLogins
			if( false == OutputSetData( xmlText ) )
			{
				log.Error( "[200307091437] HistoricalAgentLoginData.OutputData OutputSetData" );

				return false;
			}

			return true;
		}

		// --------------------------------------------------------------------------------------------
		private bool			OutputSetData		( XmlTextWriter xmlText )
		{
			IDataReader			dataReader			= null;
			int					rc					= 0;
			// Column positions for the set-login result come from the GETSSLOGINSETLOGINS
			// enumeration and are narrowed to bytes for the reader calls.
			byte				indexSSId			= (byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.SSID;
			byte				indexloginPriority	= (byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.LOGINPRIORITY;
			byte				indexLogoutReason	= (byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.LOGOUTREASON;
			byte				ssId;
			byte				loginPriority;
			byte				logoutReason;
			string				strTime;
			string				strEndTime;
			string				dnName;

			try
			{
				// query for all SSLogin records
				rc	= ClientSQLCommands.GET_AGT_SS_SET_LOGINS( m_dbConnection, out dataReader,
																  m_guidId, m_queryStart, m_queryEnd );
				if( rc < 0 )
				{
					log.Error( "[200305290950] HistoricalAgentLoginData.OutputSetData GetSSSetLogins" );
					// A negative return code writes no SetLogin elements and still reports
					// success, so OutputData goes on as normal.
					return true;
				}
				// iterate sslogindn sets
				while( dataReader.Read( ) )
				{
					// get ssid
					if( false == dataReader.IsDBNull( indexSSId ) )
					{
						// Small integer columns are read as 16-bit values and narrowed to bytes; a
						// null column becomes 0.
						ssId			= (byte) dataReader.GetInt16( indexSSId );
					}
					else
					{
						ssId			= 0;
					}

					// get login priority
					if( false == dataReader.IsDBNull( indexloginPriority ) ) 
					{
						loginPriority		= (byte) dataReader.GetInt16( indexloginPriority );
					}
					else
					{
						loginPriority		= 0;
					}

					// The DN comes from the column just before the login priority column, so
					// reordering the GETSSLOGINSETLOGINS positions changes which column supplies
					// it.
					if( false == dataReader.IsDBNull( indexloginPriority-1 ) )
					{
						dnName			= dataReader.GetString( indexloginPriority-1 ).Trim( );
					}
					else
					{
						dnName			= "";
					}

					// get logout reason
					if( false == dataReader.IsDBNull( indexLogoutReason ) ) 
					{
						logoutReason		= (byte) dataReader.GetInt16( indexLogoutReason );
					}
					else
					{
						logoutReason		= 0;
					}

					// set start time
					if( false == dataReader.IsDBNull( (byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.SSSTARTTIME ) ) 
					{
						// Times are turned into local time and written in the sortable "s" form. A
						// null end leaves strEndTime empty, which also decides below whether a
						// logout reason is written.
						strTime		= dataReader.GetDateTime(
							(byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.SSSTARTTIME ).ToLocalTime( ).ToString( @"s" );
					}
					else
					{
						strTime			= "";
					}

					// set end time
					if( false == dataReader.IsDBNull( (byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.SSENDTIME ) ) 
					{
						strEndTime		= dataReader.GetDateTime(
							(byte)GlobalData.SQLSPROC.GETSSLOGINSETLOGINS.SSENDTIME ).ToLocalTime( ).ToString( @"s" );
					}
					else
					{
						strEndTime		= "";
					}

					// begin write out
					xmlText.WriteStartElement( c_strSetLoginTag );

					// write out SSClient nested tag
					xmlText.WriteElementString( "SSId", ssId.ToString( ) );

					// write start/end time
					if( false == XMLTimeSpanElement.OutputXML( xmlText, "Time", strTime, ( "" != strEndTime ) ? strEndTime : "" ) )
					{
						return false;
					}

					// write out priority
					xmlText.WriteElementString( "Priority", loginPriority.ToString( ) );

					// write out DN name, agent logged in with
					if( 0 == dnName.Trim( ).Length )
					{
						// An empty or all-blank DN is written as the fixed placeholder string, so
						// every SetLogin has a DN element.
						xmlText.WriteElementString( "DN", "0000000" );
					}
					else
					{
						xmlText.WriteElementString( "DN", dnName );
					}

					// write out reason
					if( "" != strEndTime )
					{
						// A logout reason is written only for a login that has an end time. A
						// value matching no case is logged and written as ErrorRecovery; this
						// includes 0 from a null column unless 0 is one of the listed reasons.
						switch( logoutReason )
						{
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutNotOut:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutNotOut );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutManual:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutManual );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutForced:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutForced );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutAuto:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutAuto );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutShutdown:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strShutdown );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutUnconfigSkset:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strSSUnconfig );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutErr:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutErr );
								break;
							default:
								log.Error( "[20050620092300] Unrecognized logout reason" );
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutErr );
								break;
						}
					}

					// Closes the SetLogin element opened for this row.
					xmlText.WriteEndElement( );
				} // END while SSLoginDN sets

				dataReader.Close( );
			}
			finally
			{
				// always explicitly free reader so connection can be reused
				if( ( null != dataReader ) && ( false == dataReader.IsClosed ) )
				{
					// The normal path has already closed the reader, so this covers exits that
					// leave the loop early, such as the false return after a failed time-span
					// write.
					dataReader.Close( );
				}
			}

			return true;
		}

		// --------------------------------------------------------------------------------------------
		private bool			OutputPCData		( XmlTextWriter xmlText )
		{
			IDataReader			dataReader			= null;
			int					rc					= 0;
			// PC logins use the GETSSLOGINPCLOGINS positions, and this section reads no DN column
			// and writes no DN element.
			byte				indexSSId			= (byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.SSID;
			byte				indexloginPriority	= (byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.LOGINPRIORITY;
			byte				indexLogoutReason	= (byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.LOGOUTREASON;
			byte				ssId;
			byte				loginPriority;
			byte				logoutReason;
			string				strTime;
			string				strEndTime;

			try
			{
				// begin iteration just like every sproc in ccrs
				rc	= ClientSQLCommands.GET_AGT_SS_PC_LOGINS( m_dbConnection, out dataReader,
																 m_guidId, m_queryStart, m_queryEnd );
				if( rc < 0 )
				{
					log.Error( "[200306231633] HistoricalAgentLoginData.OutputPCData GetSSPcLogins" );
					// The else ties the loop to a successful query, so the reader is read only
					// when the return code is not negative.
					return true;
				}
				else while( dataReader.Read( ) )
				{
					// get ssid
					if( false == dataReader.IsDBNull( indexSSId ) )
					{
						ssId			= (byte) dataReader.GetInt16( indexSSId );
					}
					else
					{
						ssId			= 0;
					}

					// get login priority
					if( false == dataReader.IsDBNull( indexloginPriority ) ) 
					{
						loginPriority		= (byte) dataReader.GetInt16( indexloginPriority );
					}
					else
					{
						loginPriority		= 0;
					}

					// get logout reason
					if( false == dataReader.IsDBNull( indexLogoutReason ) ) 
					{
						logoutReason		= (byte) dataReader.GetInt16( indexLogoutReason );
					}
					else
					{
						logoutReason		= 0;
					}

					// set start time
					if( false == dataReader.IsDBNull( (byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.PCSTARTTIME ) ) 
					{
						strTime		= dataReader.GetDateTime(
							(byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.PCSTARTTIME ).ToLocalTime( ).ToString( @"s" );
					}
					else
					{
						strTime			= "";
					}

					// set end time
					if( false == dataReader.IsDBNull( (byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.PCENDTIME ) ) 
					{
						strEndTime		= dataReader.GetDateTime(
							(byte)GlobalData.SQLSPROC.GETSSLOGINPCLOGINS.PCENDTIME ).ToLocalTime( ).ToString( @"s" );
					}
					else
					{
						strEndTime		= "";
					}

					// begin write out
					xmlText.WriteStartElement( c_strPCLoginTag );

					// write out SSClient nested tag
					xmlText.WriteElementString( "SSId", ssId.ToString( ) );

					// write start/end time
					if( false == XMLTimeSpanElement.OutputXML( xmlText, "Time", strTime, ( "" != strEndTime ) ? strEndTime : "" ) )
					{
						return false;
					}

					// write out priority
					xmlText.WriteElementString( "Priority", loginPriority.ToString( ) );

					// write out reason
					if( 0 < logoutReason )
					{
						// Unlike the set logins, the reason here depends on its value, not on the
						// end time. A null or zero reason writes nothing, even for a login that
						// has ended, and any other unmatched value is logged and written as
						// ErrorRecovery.
						switch( logoutReason )
						{
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutNotOut:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutNotOut );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutManual:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutManual );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutForced:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutForced );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutAuto:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutAuto );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutShutdown:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strShutdown );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutUnconfigSkset:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strSSUnconfig );
								break;
							case (byte)GlobalData.ccrsAgtLogoutReason.enLogoutErr:
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutErr );
								break;
							default:
								log.Error( "[20050620092200] Unrecognized logout reason" );
								xmlText.WriteElementString( c_strLogoutReasonTag, c_strLogoutErr );
								break;
						}
					} // END if LogoutReasonSpecified

					// close PCLogin tag
					xmlText.WriteEndElement( );
				} // END while

				dataReader.Close( );
			}
			finally
			{
				// always explicitly free reader so connection can be reused
				if( ( null != dataReader ) && ( false == dataReader.IsClosed ) )
				{
					dataReader.Close( );
				}
			}

			return true;
		}

		// --------------------------------------------------------------------------------------------

		// --------------------------------------------------------------------------------------------

		// --------------------------------------------------------------------------------------------
		private static readonly CCRSLogger
								log					= CCRSLogManager.GetLogger( typeof( HistoricalAgentLoginData ) );

		/// <summary>
		/// Tag and value strings for the login elements; the switch statements use c_strShutdown
		/// and c_strSSUnconfig for the shutdown and unconfigured-set reasons.
		/// </summary>
		private const string	c_strLogoutReasonTag	= "LogoutReason";
		private const string	c_strSetLoginTag		= "SetLogin";
		private const string	c_strPCLoginTag			= "PCLogin";
		private const string	c_strLogoutManual		= "Manual";
		private const string	c_strLogoutForced		= "Forced";
		private const string	c_strLogoutAuto			= "Auto";
		private const string	c_strLogoutErr			= "ErrorRecovery";
		private const string	c_strLogoutShutdown		= "Shutdown";
		private const string	c_strLogoutUnconfig		= "SSUnconfig";
		private const string	c_strLogoutNotOut		= "NotOut";
		private const string	c_strSSUnconfig			= "SSUnconfig";
		private const string	c_strShutdown			= "Shutdown";

		/// <summary>
		/// Set by Initialize and used as the key and range for both queries.
		/// </summary>
		private Guid			m_guidId;
		private DateTime		m_queryStart;
		private DateTime		m_queryEnd;
		IDbConnection			m_dbConnection;
	}
}
