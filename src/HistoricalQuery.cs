using System;
using System.Data;
using System.Xml;

namespace CCRSAppSvr
{
	/// <summary>
	/// Summary description for HistoricalQuery.
	/// </summary>
	public class HistoricalQuery
	{
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalQuery));

        // For xml writer
        private const string c_strRptTag = "RptData";

		// Private vars
		DateTime dateTimeStart;
		DateTime dateTimeEnd;
		IDbConnection dbConnection;
		string strOutput;

		bool getAll;
		bool getAgt;
        bool getCall;
		bool getSS;

        string rawQuery;			// Sanitized HTTP request to echo to client on failure
        byte[] password;            // Scrambled password

		/// <summary>
		/// Both dates are converted to UTC. If the conversion reverses their order even though the
		/// inputs were ordered, start is set equal to end so the range is never inverted.
		/// </summary>
		public HistoricalQuery(string rawHTTPQuery, DateTime dtStart, DateTime dtEnd, byte[] password, bool all, bool agt, bool call, bool ss)
		{
            dateTimeStart   = dtStart.ToUniversalTime();
            dateTimeEnd     = dtEnd.ToUniversalTime();

            // Fix bad dates
            if (dateTimeStart > dateTimeEnd && dtStart < dtEnd)
            {
                 dateTimeStart = dateTimeEnd;
            }

			strOutput = "";
			getAll = all;
			getAgt = agt;
            getCall = call;
			getSS = ss;

            rawQuery = rawHTTPQuery;
            this.password = password;
		}

		/// <summary>
		/// A false return means shutdown or a section failure; the XML may then be left partly
		/// written. Every error response is a complete XML error document and returns true.
		/// </summary>
		public bool GetData(XmlTextWriter xmlText, ref bool shutdown)
		{
			IDataReader rd = null;

            // Only process if we're connected to a recognized CC server
            String errorReason;

            // A null return means the contact-center check passed; any other string is used as the
            // error code written to the client.
            errorReason = GlobalData.VerifyCCStatus(password);
            if (errorReason == null)
            {
                dbConnection = GlobalData.GetDBConn();

                try
                {
                    try 
                    {
                        // Get acd information from the database
                        if (GlobalData.appSvrConnInfo.newestDBData.Year <= 1970)
                        {
                            // if the newest data year is in the default value as a proxy for the 
                            // CC never having a skillset configured we have to say:
                            // no data :(
                            ErrorData.OutputError(xmlText, ErrorData.ErrorCodeType.NoCCData, DateTime.Now, rawQuery);
                            log.Info("HistoricalQuery failed - NoCCData - Configure a skillset and try again");
                            dbConnection.Close();

                            // We don't bail here -- we return true as it is a valid XML error response
                            // and error log, but an overall success result because we did everything 
                            // right!
                            return true;
                        }

                        // The oldest-data date is fetched once and cached in the shared connection
                        // info, then clamped so it is never later than the newest-data date.
                        if (GlobalData.appSvrConnInfo.oldestDBData.Year <= 1970)
                        {
                            // We've not gotten the oldest data from the DB... acquire it!
                            try
                            {
                                ClientSQLCommands.GET_OLDEST_DATA(dbConnection, out rd);
                                rd.Read();
                                // If the query returns NULL, the cached value stays at its default
                                // and the fetch is retried on the next request.
                                if (!rd.IsDBNull(0))
                                {
                                    GlobalData.appSvrConnInfo.oldestDBData = rd.GetDateTime(0);
                                    if (GlobalData.appSvrConnInfo.oldestDBData > GlobalData.appSvrConnInfo.newestDBData)
                                    {
                                        GlobalData.appSvrConnInfo.oldestDBData = GlobalData.appSvrConnInfo.newestDBData;
                                        log.Error("[20050929160400] oldest data newer than newest");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error("[20050929160000] Error getting Oldest Data information", e);
                                // we're going to bail here since we're missing data we want we should error
                                throw;
                            }
                            finally
                            {
                                if (rd != null && !rd.IsClosed)
                                {
                                    rd.Close();
                                }
                            }
                        }
                        else
                        {
                            // This only tests that the connection can open; it is closed right
                            // after, and each section opens its own connection.
                            dbConnection.Open();
                        }
                        dbConnection.Close();
                    } 
            
                    catch (Exception e)
                    {
                        log.Error("Could not connect to DB", e);
                        ErrorData.OutputError(xmlText, ErrorData.ErrorCodeType.CannotConnectToDB, DateTime.Now, rawQuery);
                        return true;
                    }

                    // Once shutdown is seen, nothing of the report is written, not even the root
                    // element.
                    if (shutdown)
                        return false;

                    // Root element
                    xmlText.WriteStartDocument();
                    xmlText.WriteStartElement(c_strRptTag);
                    // NEW attributes for the top tag in 2.2.0
                    xmlText.WriteAttributeString ("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    xmlText.WriteAttributeString ("xsi:noNamespaceSchemaLocation", "/ReportingData.xsd");
                    xmlText.WriteAttributeString ("ReqTime", DateTime.Now.ToString("s"));
                    // Both timestamps come from the same moment of writing, so ReqTime and
                    // RespTime are almost always identical.
                    xmlText.WriteAttributeString ("RespTime", DateTime.Now.ToString("s"));
                    // END attributes


                    // System Info
                    if (!shutdown 
                            && (getAll || getCall || getSS || getAgt))
                    {
                        HistoricalSystemInfo sysInfo = new HistoricalSystemInfo(dbConnection);
                        if (!sysInfo.OutputData(xmlText))
                            return false;
                    }
                    else if(shutdown)
                        return false;


                    // Write the buffered data to make sure the memstream doesn't thuck up
                    xmlText.Flush();


                    // Call and Connection Data
                    if (!shutdown && (getAll || getCall)) 
                    {
                        HistoricalCallData callData = new HistoricalCallData (xmlText, dbConnection, dateTimeStart, dateTimeEnd);		
                        if (!callData.OutputData(false))
                            return false;
			        }
                    else if(shutdown)
                        return false;

                    // Skillset Configuration
                    if (!shutdown && (getAll || getSS))
                    {
                        HistoricalSkillSetData SSData = new HistoricalSkillSetData(xmlText, dbConnection, dateTimeStart, dateTimeEnd);		
                        if (!SSData.OutputData())
                            return false;
			        }
                    else if(shutdown)
                        return false;

                    // Agent Data
                    if (!shutdown && (getAll || getAgt)) 
                    {
                        HistoricalAgentData agtData = new HistoricalAgentData(xmlText, dbConnection, dateTimeStart, dateTimeEnd);		
                        if (!agtData.OutputData())
                            return false;
                    }
                    else if(shutdown)
                        return false;
                }
                finally
                {
                    // Dispose runs on every exit from the block, including the early returns
                    // above; the root end element is written only after the finally block
                    // completes.
                    if (dbConnection != null)
                        dbConnection.Dispose();
                }

                // If we've goten to here we've not only successfully cleaned up
                // but have succesfully executed a query (in some cases with NO results, but that's ok)
            
	            // Root tag
	            xmlText.WriteEndElement();
	
	            return true;
            }
            else
            {
                ErrorData.OutputError (xmlText, errorReason, DateTime.Now, rawQuery);
                return true;
            }
		}

        // Deprecated
        public string GetOutput()
		{
			return strOutput;
		}
	}
}
