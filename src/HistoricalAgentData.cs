/*
 * Writes one RptAgntData XML element for each agent login row returned for the query range, and
 * fills it with the agent's profile and timed activity. OutputData reads the login rows on its own
 * connection from GlobalData.GetDBConn. For each agent it runs the idle, wrap, not-ready,
 * supervised and login queries on the connection given to the constructor; super-mode and monitor
 * queries run only for agents flagged as supervisors. Login records are written by a
 * HistoricalAgentLoginData into the same writer before the agent element is closed, and the
 * finally block closes any reader still open and the login connection.
 */
using System;
using System.Data;
using System.Xml;

namespace CCRSAppSvr
{
	// ************************************************************************************************
	public class HistoricalAgentData
	{
		// --------------------------------------------------------------------------------------------
		public HistoricalAgentData(XmlTextWriter xmlText,IDbConnection globalDbConnection,DateTime queryStartDate,DateTime queryEndDate)
		{
			// The writer must already sit where agent elements belong, because OutputData starts
			// elements at the writer's current position and writes no document start or root of
			// its own.
			m_dbConnection	= globalDbConnection;
			this.xmlText	= xmlText;

			// The same start and end bound every query below and are passed by reference to each
			// HistoricalAgentLoginData.
			m_queryStart	= queryStartDate;
			m_queryEnd		= queryEndDate;
		}

		// --------------------------------------------------------------------------------------------
		public bool				OutputData				( )
		{
			// Returns false as soon as a time-span write or the nested login output reports
			// failure, and true once every login row has been written; a negative query return
			// code is logged and processing goes on with that query's reader.
			int					rc					= 0;
			IDataReader			dataReaderIdle		= null;
			IDataReader			dataReaderWrap		= null;
			IDataReader			dataReaderNotReady	= null;
			IDataReader			dataReaderSuper		= null;
			IDataReader			dataReaderMonitor	= null;
			IDataReader			dataReaderLogins	= null;

			Guid				guidId;
			Guid				WrapConnGuid;

			String				strStartTime;
			String				strEndTime;

			HistoricalAgentLoginData
								agentLoginData;

			// The login list is read on this connection rather than on m_dbConnection, which lets
			// its reader stay open across the whole loop while the per-agent readers open and
			// close on the other connection.
			IDbConnection		dbConnection		= GlobalData.GetDBConn( );

			short				superId;
			short				userId;
			string				name;
			bool				boolSuper;
			bool				boolAutoLogout;
			bool				boolAutoAnswer;
			byte				agntType;

			try
			{
				// query for Agent
				rc	= ClientSQLCommands.GET_AGENT_LOGINS( dbConnection, out dataReaderLogins,
															 m_queryStart, m_queryEnd );
				if( rc < 0 )
				{
					log.Error( "[200305290937] HistoricalAgentData.OutputData GetLoginsData" );
				}
				// begin iteration just like every sproc in ccrs
				while( dataReaderLogins.Read( ) )
				{
					// agent id
					if( false == dataReaderLogins.IsDBNull( (int) GlobalData.SQLSPROC.AGTID.GETALLLOGINS ) )
					{
						// The agent id column holds raw bytes that become the Guid used as the key
						// for every per-agent query and for the login output; a null column falls
						// back to GlobalData.g_guidNull.
						guidId		= new Guid( (byte[]) dataReaderLogins[ (int) GlobalData.SQLSPROC.AGTID.GETALLLOGINS ] );
					}
					else
					{
						guidId		= GlobalData.g_guidNull;
					}

					if( false == dataReaderLogins.IsDBNull( (int) GlobalData.SQLSPROC.AGTUSERID.GETALLLOGINS ) )
					{
						userId		= dataReaderLogins.GetInt16( (int) GlobalData.SQLSPROC.AGTUSERID.GETALLLOGINS );
					}
					else
					{
						userId		= 0;
					}

					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTNAME.GETALLLOGINS ) )
					{
						name		= dataReaderLogins.GetString( (int) GlobalData.SQLSPROC.AGTNAME.GETALLLOGINS );
					}
					else
					{
						name		= "";
					}

					// agent type
					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTTYPE.GETALLLOGINS ) )
					{
						// The type is read as a 16-bit integer and narrowed to a byte to match the
						// AGENTTYPE cases in the switch below; a null column gives 0, which goes
						// to whichever case matches 0 or to the default branch.
						agntType	= (byte) dataReaderLogins.GetInt16(
							(int) GlobalData.SQLSPROC.AGTTYPE.GETALLLOGINS );
					}
					else
					{
						agntType	= 0;
					}

					// superMode
					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTSUPER.GETALLLOGINS ) )
					{
						// Flag columns are strings judged by their first character: any first
						// character other than '0' counts as set, so "1" or "Y" gives true and "0"
						// gives false; a null column gives false.
						boolSuper	= ( '0' != dataReaderLogins.GetString(
							(int) GlobalData.SQLSPROC.AGTSUPER.GETALLLOGINS )[ 0 ] );
					}
					else
					{
						boolSuper	= false;
					}

					// autoLogout
					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTAUTOLOGOUT.GETALLLOGINS ) )
					{
						boolAutoLogout	= ( '0' != dataReaderLogins.GetString(
							(int) GlobalData.SQLSPROC.AGTAUTOLOGOUT.GETALLLOGINS )[ 0 ] );
					}
					else
					{
						boolAutoLogout	= false;
					}

					// autoAnswer
					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTAUTOANSWER.GETALLLOGINS ) )
					{
						boolAutoAnswer	= ( '0' != dataReaderLogins.GetString(
							(int) GlobalData.SQLSPROC.AGTAUTOANSWER.GETALLLOGINS )[ 0 ] );
					}
					else
					{
						boolAutoAnswer	= false;
					}

					// start login time
					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTSTARTTIME.GETALLLOGINS ) )
					{
						strStartTime	= dataReaderLogins.GetDateTime(
							(int) GlobalData.SQLSPROC.AGTSTARTTIME.GETALLLOGINS ).ToLocalTime(
							).ToString( @"s" );
					}

					// end login time
					if( false == dataReaderLogins.IsDBNull(
						(int) GlobalData.SQLSPROC.AGTENDTIME.GETALLLOGINS ) )
					{
						strEndTime		= dataReaderLogins.GetDateTime(
							(int) GlobalData.SQLSPROC.AGTENDTIME.GETALLLOGINS ).ToLocalTime(
							).ToString( @"s" );
					}

					// begin write out
					xmlText.WriteStartElement(c_strRptAgentTag );

					// Id is the 16-bit user id, or 0 when that column was null; the agent Guid is
					// used only as a key and is not written here.
					xmlText.WriteElementString( "Id", userId.ToString( ) );
					// A null name was replaced by an empty string above, so Trim always has a
					// string to work on.
					xmlText.WriteElementString( "Name", name.Trim( ) );

					// An unknown type is logged with its numeric value and written as an empty
					// Type element, so each agent element still gets exactly one Type child.
					switch( agntType )
					{
						case (byte)GlobalData.AGENTTYPE.MMCC_ONLY:
							xmlText.WriteElementString( "Type", "MMCC" );
							break;
						case (byte)GlobalData.AGENTTYPE.VOICE_ONLY:	
							xmlText.WriteElementString( "Type", "Voice" );
							break;
						case (byte)GlobalData.AGENTTYPE.MMCC_VOICE:
							xmlText.WriteElementString( "Type", "Both" );
							break;
						default:
							log.Error( "[20050617094000] Unrecognized agent type " + agntType.ToString( ) );
							xmlText.WriteElementString( "Type", "" );
							break;
					}

					// Super, AutoLogout and AutoAnswer appear only when set; a cleared flag writes
					// nothing rather than "0".
					if( boolSuper )
					{
						xmlText.WriteElementString( "Super", "1" );
					}

					if( boolAutoLogout )
					{
						xmlText.WriteElementString( "AutoLogout", "1" );
					}

					if( boolAutoAnswer )
					{
						xmlText.WriteElementString( "AutoAnswer", "1" );
					}

					// idle time submodule
					rc			= ClientSQLCommands.GET_AGT_IDLE_SESSIONS( m_dbConnection, out dataReaderIdle,
										 guidId, m_queryStart, m_queryEnd );
					if( rc < 0 )
					{
						log.Error( "[200305290942] HistoricalAgentData.OutputData GetIdleSessions" );
					}
					// iterate idle/talk sessions within SSLogin session
					while( dataReaderIdle.Read( ) )
					{
						if( false == dataReaderIdle.IsDBNull( (int) GlobalData.SQLSPROC.AGTIDLESTART.GETIDLE ) )
						{
							// The "s" format gives the sortable local time yyyy-MM-ddTHH:mm:ss
							// with no offset, so 2:05:09 PM local time ends in T14:05:09; a null
							// column becomes an empty string.
							strStartTime	= dataReaderIdle.GetDateTime(
								(int) GlobalData.SQLSPROC.AGTIDLESTART.GETIDLE ).ToLocalTime( ).ToString( @"s" );
						}
						else
						{
							strStartTime	= "";
						}

						if( false == dataReaderIdle.IsDBNull( (int) GlobalData.SQLSPROC.AGTIDLEEND.GETIDLE ) )
						{
							strEndTime		= dataReaderIdle.GetDateTime(
								(int) GlobalData.SQLSPROC.AGTIDLEEND.GETIDLE ).ToLocalTime( ).ToString( @"s" );
						}
						else
						{
							strEndTime		= "";
						}

						// An empty end string stands for a span with no recorded end, and
						// XMLTimeSpanElement.OutputXML decides how to render it; a false return
						// ends the whole report at once.
						if( false == XMLTimeSpanElement.OutputXML( xmlText, c_strIdleTimeTag, strStartTime, ( "" != strEndTime )
							? strEndTime : "" ) )
						{
							return false;
						}
					} // END iterate getIdle

					// ------------------------------------------------------------------------

					dataReaderIdle.Close( );

					// query for Wrap
					rc				= ClientSQLCommands.GET_AGT_WRAP_SESSIONS( m_dbConnection, out dataReaderWrap,
															 guidId, m_queryStart, m_queryEnd );
					if( rc < 0 )
					{
						log.Error( "[200305290944] HistoricalAgentData.OutputData GetWrapSessions" );
					}
					// iterate wrap sessions
					while( dataReaderWrap.Read( ) )
					{
						if( false == dataReaderWrap.IsDBNull( (int) GlobalData.SQLSPROC.WRAPCONNID.GETWRAP ) )
						{
							// The wrap row's connection id becomes the ConnId attribute; a null
							// column falls back to GlobalData.g_guidNull.
							WrapConnGuid	= new Guid(
								(byte[]) dataReaderWrap[ (int) GlobalData.SQLSPROC.WRAPCONNID.GETWRAP ] );
						}
						else
						{
							WrapConnGuid	= GlobalData.g_guidNull;
						}

						if( false == dataReaderWrap.IsDBNull( (int) GlobalData.SQLSPROC.WRAPSTART.GETWRAP ) )
						{
							strStartTime	= dataReaderWrap.GetDateTime(
								(int) GlobalData.SQLSPROC.WRAPSTART.GETWRAP ).ToLocalTime( ).ToString( @"s" );
						}
						else
						{
							strStartTime	= "";
						}

						if( false == dataReaderWrap.IsDBNull( (int) GlobalData.SQLSPROC.WRAPEND.GETWRAP ) )
						{
							strEndTime		= dataReaderWrap.GetDateTime(
								(int) GlobalData.SQLSPROC.WRAPEND.GETWRAP ).ToLocalTime( ).ToString( @"s" );
						}
						else
						{
							strEndTime		= "";
						}

						xmlText.WriteStartElement( c_strWrapTimeTag );

						// Guid.ToString() gives the hyphenated 32-digit form, so the attribute
						// reads {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
						xmlText.WriteAttributeString( c_strWrapConnIdAttrib, "{" + WrapConnGuid.ToString( ) + "}" );

						// Wrap sessions are written as attributes by hand instead of through
						// OutputXML: Start is always present, even when empty, and End only when
						// the session has an end time.
						xmlText.WriteAttributeString( "Start", strStartTime );

						if( "" != strEndTime )
						{
							xmlText.WriteAttributeString( "End", strEndTime );
						}

						xmlText.WriteEndElement( );
					} // END iterate getWrap()

					// ------------------------------------------------------------------------

					dataReaderWrap.Close( );

					// query for notready
					rc				= ClientSQLCommands.GET_AGT_NOT_READY_SESSIONS( m_dbConnection, out dataReaderNotReady,
															 guidId, m_queryStart, m_queryEnd );
					if( rc < 0 )
					{
						log.Error( "[200305290945] HistoricalAgentData.OutputData GetNotReadySessions" );
					}
					// iterate nr sessions
					while( dataReaderNotReady.Read( ) )
					{
						// Not-ready sessions follow the same read-and-write pattern as idle
						// sessions, under the NotReadyTime tag.
						if( false == dataReaderNotReady.IsDBNull(
							(int) GlobalData.SQLSPROC.AGTNOTREADYSTART.GETNOTREADY ) )
						{
							strStartTime	= dataReaderNotReady.GetDateTime(
								(int) GlobalData.SQLSPROC.AGTNOTREADYSTART.GETNOTREADY ).ToLocalTime( ).ToString( @"s" );
						}
						else
						{
							strStartTime	= "";
						}

						if( false == dataReaderNotReady.IsDBNull( (int) GlobalData.SQLSPROC.AGTNOTREADYEND.GETNOTREADY ) )
						{
							strEndTime		= dataReaderNotReady.GetDateTime(
								(int) GlobalData.SQLSPROC.AGTNOTREADYEND.GETNOTREADY ).ToLocalTime( ).ToString( @"s" );
						}
						else
						{
							strEndTime		= "";
						}

						if( false == XMLTimeSpanElement.OutputXML( xmlText, c_strNotReadyTimeTag, strStartTime, 
							( "" != strEndTime ) ? strEndTime : "" ) )
						{
							return false;
						}
					} // END iterate notready

					// ------------------------------------------------------------------------

					dataReaderNotReady.Close( );

					// supermode
					if( boolSuper )
					{
						// (re)query
						rc			= ClientSQLCommands.GET_AGT_SUPER_MODE_SESSIONS( m_dbConnection, out dataReaderSuper,
															 guidId, m_queryStart, m_queryEnd );
						// Super-mode and monitor spans are queried only for agents whose super
						// flag was set on the login row, so other agents have neither element.
						if( rc < 0 )
						{
							log.Error( "[200305290950] HistoricalAgentData.OutputData GetSuperModeSessions" );
						}
						// iterate supermode
						while( dataReaderSuper.Read( ) )
						{
							if( false == dataReaderSuper.IsDBNull( (int) GlobalData.SQLSPROC.AGTSUPERSTART.GETSUPER ) )
							{
								strStartTime	= dataReaderSuper.GetDateTime(
									(int) GlobalData.SQLSPROC.AGTSUPERSTART.GETSUPER ).ToLocalTime(
									).ToString( @"s" );
							}
							else
							{
								strStartTime	= "";
							}

							if( false == dataReaderSuper.IsDBNull( (int) GlobalData.SQLSPROC.AGTSUPEREND.GETSUPER ) )
							{
								strEndTime		= dataReaderSuper.GetDateTime(
									(int) GlobalData.SQLSPROC.AGTSUPEREND.GETSUPER ).ToLocalTime( ).ToString( @"s" );
							}
							else
							{
								strEndTime		= "";
							}

							if( false == XMLTimeSpanElement.OutputXML( xmlText, c_strSuperModeTimeTag, strStartTime,
								( "" != strEndTime ) ? strEndTime : "" ) )
							{
								return false;
							}
						} // END iterate supermode

						// ------------------------------------------------------------------------

						dataReaderSuper.Close( );

						// monitor time
						rc			= ClientSQLCommands.GET_AGT_MONITOR_TIME_SESSIONS( m_dbConnection, out dataReaderMonitor,
															guidId, m_queryStart, m_queryEnd );
						if( rc < 0 )
						{
							log.Error( "[200305291001] HistoricalAgentData.OutputData GetMonitorTimeSessions" );
						}
						// iterate monitortime
						while( dataReaderMonitor.Read( ) )
						{
							// Monitor spans are taken from the supervised start and end positions
							// of the monitor-time result.
							if( false == dataReaderMonitor.IsDBNull(
								(int) GlobalData.SQLSPROC.AGTSUPERVISEDSTART.GETMONITORTIME ) )
							{
								strStartTime	= dataReaderMonitor.GetDateTime(
									(int) GlobalData.SQLSPROC.AGTSUPERVISEDSTART.GETMONITORTIME ).ToLocalTime(
									).ToString( @"s" );
							}
							else
							{
								strStartTime	= "";
							}

							if( false == dataReaderMonitor.IsDBNull(
								(int) GlobalData.SQLSPROC.AGTSUPERVISEDEND.GETMONITORTIME ) )
							{
								strEndTime		= dataReaderMonitor.GetDateTime(
									(int) GlobalData.SQLSPROC.AGTSUPERVISEDEND.GETMONITORTIME ).ToLocalTime( ).ToString( @"s" );
							}
							else
							{
								strEndTime		= "";
							}

							if( false == XMLTimeSpanElement.OutputXML( xmlText, c_strMonitorTimeTag, strStartTime,
								( "" != strEndTime ) ? strEndTime : "" ) )
							{
								return false;
							}
						} // END iterate monitortime

						// ------------------------------------------------------------------------

						dataReaderMonitor.Close( );
					} // END supermode loop

					// ------------------------------------------------------------------------

					// SSLogin added tag

					superId	= 0;
					byte ssId	= 0;

					// dataReaderSuper is reused for the supervised-session query, which runs for
					// every agent whatever the super flag; the super-mode reader held in that
					// variable has already been closed by this point.
					rc			= ClientSQLCommands.GET_AGT_SUPERVISED_SESSIONS( m_dbConnection, out dataReaderSuper,
										 guidId, m_queryStart, m_queryEnd );
					if( rc < 0 )
					{
						log.Error( "[200305291003] HistoricalAgentData.OutputData GetSupervisedSessions" );
					}
					while( dataReaderSuper.Read( ) )
					{
						if( false == dataReaderSuper.IsDBNull( 
							(int) GlobalData.SQLSPROC.AGTSUPERVISEDSUPERID.GETSUPERVISED ) )
						{
							// superId is set on every row, including 0 for a null column, so a
							// value never carries over from the previous row.
							superId	= dataReaderSuper.GetInt16(
											(int) GlobalData.SQLSPROC.AGTSUPERVISEDSUPERID.GETSUPERVISED );
						}
						else
						{
							superId	= 0;
						}

						if( false == dataReaderSuper.IsDBNull( 
							(int) GlobalData.SQLSPROC.AGTSPSSID.GETSUPERVISED ) )
						{
							ssId	= (byte)dataReaderSuper.GetInt16(
											(int) GlobalData.SQLSPROC.AGTSPSSID.GETSUPERVISED );
						}
						else
						{
							ssId	= 0;
						}

						if( false == dataReaderSuper.IsDBNull( 
							(int) GlobalData.SQLSPROC.AGTSUPERVISEDSTART.GETSUPERVISED ) )
						{
							strStartTime	= dataReaderSuper.GetDateTime(
								(int) GlobalData.SQLSPROC.AGTSUPERVISEDSTART.GETSUPERVISED ).ToLocalTime(
								).ToString( @"s" );
						}
						else
						{
							strStartTime	= "";
						}

						if( false == dataReaderSuper.IsDBNull( 
							(int) GlobalData.SQLSPROC.AGTSUPERVISEDEND.GETSUPERVISED ) )
						{
							strEndTime		= dataReaderSuper.GetDateTime(
											(int) GlobalData.SQLSPROC.AGTSUPERVISEDEND.GETSUPERVISED ).ToLocalTime(
											).ToString( @"s" );
						}
						else
						{
							strEndTime		= "";
						}

						xmlText.WriteStartElement("SupervisedInfo" );

						xmlText.WriteElementString( c_strSuperIdTag, superId.ToString( ) );

						// SSId is written only when positive, so a null or zero column leaves it
						// out, while SuperId is always written, as 0 when null.
						if( ssId > 0 )
						{
							xmlText.WriteElementString( "SSId", ssId.ToString( ) );
						}
						// The supervised span reuses the MonitorTime tag, nested inside
						// SupervisedInfo rather than directly under the agent element.
						if( false == XMLTimeSpanElement.OutputXML( xmlText, c_strMonitorTimeTag, strStartTime,
							( "" != strEndTime ) ? strEndTime : "" ) )
						{
							return false;
						}

						xmlText.WriteEndElement( );
					}

					// ------------------------------------------------------------------------

					dataReaderSuper.Close( );

					// SSLogin

					agentLoginData	= new HistoricalAgentLoginData( m_dbConnection );

					// A new HistoricalAgentLoginData for each agent shares m_dbConnection.
					// Initialize copies the agent Guid and the query range, and OutputData then
					// writes PCLogin and SetLogin elements inside this agent's element.
					agentLoginData.Initialize( ref guidId, ref m_queryStart, ref m_queryEnd );

					if( false == agentLoginData.OutputData( xmlText ) )
					{
						return false;
					}

					// Closes the RptAgntData element opened for this login row; each nested
					// element above is closed by the code that opened it.
					xmlText.WriteEndElement( );
				} // END while( dataReaderLogins.Read( ) )

				dataReaderLogins.Close( );

				// Closing here and again in the finally block does no harm, because the finally
				// block closes the connection only while its state is still Open.
				dbConnection.Close( );

				// ------------------------------------------------------------------------
			}
			finally
			{
				// always explicitly free reader so connection can be reused
				if( ( null != dataReaderIdle ) && ( false == dataReaderIdle.IsClosed ) )
				{
					// Each reader is closed only if it exists and is still open. This skips
					// readers already closed in the loop and readers never created, such as the
					// monitor reader when no agent was a supervisor.
					dataReaderIdle.Close( );
				}

				if( ( null != dataReaderWrap ) && ( false == dataReaderWrap.IsClosed ) )
				{
					dataReaderWrap.Close( );
				}

				if( ( null != dataReaderNotReady ) && ( false == dataReaderNotReady.IsClosed ) )
				{
					dataReaderNotReady.Close( );
				}

				if( ( null != dataReaderSuper ) && ( false == dataReaderSuper.IsClosed ) )
				{
					dataReaderSuper.Close( );
				}

				if( ( null != dataReaderMonitor ) && ( false == dataReaderMonitor.IsClosed ) )
				{
					dataReaderMonitor.Close( );
				}

				if( ( null != dataReaderLogins ) && ( false == dataReaderLogins.IsClosed ) )
				{
					dataReaderLogins.Close( );
				}

				// make sure we always close this connection
				if( ( null != dbConnection ) && ( ConnectionState.Open == dbConnection.State ) )
				{
					dbConnection.Close( );
				}
			}

			// Reached only after every login row has been written without a false return.
			return true;
		}
		// --------------------------------------------------------------------------------------------

		// FIELDS

		// --------------------------------------------------------------------------------------------
		private static readonly CCRSLogger
								log							= CCRSLogManager.GetLogger(typeof(HistoricalAgentData) );

		/// <summary>
		/// Element names for the agent record and its nested spans; c_strMonitorTimeTag serves both
		/// the monitor spans and the span inside SupervisedInfo.
		/// </summary>
		private const string	c_strRptAgentTag			= "RptAgntData";
		private const string	c_strIdleTimeTag			= "IdleTime";
		private const string	c_strWrapTimeTag			= "WrapTime";
		private const string	c_strNotReadyTimeTag		= "NotReadyTime";
		private const string	c_strSuperModeTimeTag		= "SuperModeTime";
		private const string	c_strMonitorTimeTag			= "MonitorTime";
		private const string	c_strSuperIdTag				= "SuperId";
		private const string	c_strAgentLoginDataTag		= "LoginSSData";
		private const string	c_strWrapConnIdAttrib		= "ConnId";

		private XmlTextWriter	xmlText;
		/// <summary>
		/// Connection for the per-agent queries and for each HistoricalAgentLoginData; nothing in
		/// this class closes it.
		/// </summary>
		private IDbConnection	m_dbConnection;
		private DateTime		m_queryStart;
		private DateTime		m_queryEnd;
	}
}
