/*
 * Writes one RptSSData element per skillset returned for the query window. Each element joins the
 * skillset's configuration row with four follow-up queries keyed by its GUID: its lines, its
 * agents, its all-agents-busy periods and its periods with no agent logged in. OutputData does
 * everything in one pass. For each skillset row it reads the eleven columns and turns times into
 * local sortable strings. It then writes the details and runs and drains each follow-up reader
 * before moving to the next row. A failed time-span write returns false at once, while database
 * error codes are only logged.
 */
using System;
using System.Data;
using System.Xml;

namespace CCRSAppSvr
{
    /// <summary>
    /// Summary description for SkillSetData.
    /// </summary>
    public class HistoricalSkillSetData
    {
        private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalSkillSetData));
        private const string c_strRptSkillSetTag = "RptSSData";
        private const string c_strRptSSDetailsTag = "EnableDetails";
        private const string c_strRptSSEnableTimeTag = "EnableTime";
        private const string c_strRptSSMWNDNTag = "MWIDN";
        private const string c_strRptSSAttdDNTag = "AttendantDN";
        private const string c_strRptSSBreakTimeTag = "BreakTime";
        private const string c_strRptSSDelayAnsTag = "DelayAnswer";
        private const string c_strRptSSRtgMethodTag = "Method";
        private const string c_strRptSSAllAgentsBusyTag = "AllAgentsBusyTime";
        private const string c_strRptSSNoAgentsLoggedInTag = "NoAgentsLoggedIn";
        private const string c_strRptSSRtgMethodPriorityValue = "Priority";
        private const string c_strRptSSRtgMethodLeastBusyValue = "LeastBusy";

        private XmlTextWriter xmlText;
		private IDbConnection m_dbConnection;

        // Query start and end dates
        private DateTime m_queryStart;
        private DateTime m_queryEnd;

        /// <summary>
        /// Stores the shared writer and connection and the query window. HistoricalQuery passes UTC
        /// dates, and these go unchanged into the skillset, all-agents-busy and no-agents queries.
        /// </summary>
        public HistoricalSkillSetData(XmlTextWriter xmlText, IDbConnection globalDbConnection, DateTime queryStartDate, DateTime queryEndDate)
        {
            // preset vars for writing the data
            m_dbConnection = globalDbConnection;
			this.xmlText = xmlText;

            // Copy the query dates
            m_queryStart = queryStartDate;
            m_queryEnd = queryEndDate;
        }

        #region Main Method to Retrieve Data
        /// <summary>
        /// Returns false only when XMLTimeSpanElement.OutputXML fails, which leaves the current
        /// elements open. Otherwise it returns true, including when queries report errors or return
        /// no rows.
        /// </summary>
        public bool OutputData()
        {
            // Holds each query's status code. A negative value is logged, and processing carries
            // on with whatever reader the call produced.
            int rval = 0;

            // Declared before the try and set to null so the finally block can close whichever
            // readers are still open after an early return or an exception.
            IDataReader rdrData = null;
            IDataReader rdrLines = null;
            IDataReader rdrNoAgents = null;
            IDataReader rdrACB = null;
            IDataReader rdrAgents = null;

            // Data for ss psuedocursor
            System.Guid ssGuid;
            byte ssId;
            byte rtgMethod;
            Int16 brkTime;
            Int16 delayAnsTime;
            string enableTime;
            string disableTime;
            string strName;
            string strCDN;
            string strMWIDN;
            string strAttdDN;

            // Data for agents psuedocursor
            Int16 agtId;

            // Data for lines psuedocursor
            Int16 line;

            // Data for ACB psuedocursor
            string acbStart;
            string acbEnd;

            // Get the connection object
            IDbConnection dbConn = GlobalData.GetDBConn();

            // The skillset list is read through the fresh connection from GlobalData.GetDBConn.
            // The follow-up queries use the constructor's m_dbConnection instead, and only the
            // fresh connection is closed in finally.
            try
            {
                // Get ss information from the database
                rval = ClientSQLCommands.GET_SS_INFO (dbConn, out rdrData, m_queryStart, m_queryEnd);
                if (rval<0)
                {
                    // generic error, only logged
                    log.Error ("[200305191057] HistoricalSkillSetData.OutputData GetInfoData");
                }
                // Write out individual skillsets
                while (rdrData.Read())
                {
                    // Column 0 holds the GUID as raw bytes. A null column falls back to
                    // GlobalData.g_guidNull, which then becomes the key for the follow-up queries.
                    if (!rdrData.IsDBNull (0))				
                        ssGuid = new System.Guid ((Byte[])rdrData[0]);
                    else
                        ssGuid = GlobalData.g_guidNull;
                    // The id is read as a 16-bit value and narrowed to a byte for output.
                    if (!rdrData.IsDBNull(1))
                        ssId = (Byte) rdrData.GetInt16 (1);                   
                    else
                        ssId = 0;
                    DateTime dbtime;
                    // Times are converted to local time and formatted with the sortable pattern
                    // yyyy-MM-ddTHH:mm:ss. A null enable or disable time becomes an empty string,
                    // which is passed as is to the time-span writer.
                    if (!rdrData.IsDBNull(2))
                    {
                        dbtime = rdrData.GetDateTime(2);
						dbtime = dbtime.ToLocalTime();
                        enableTime = dbtime.ToString("s");
                    }
                    else
                        enableTime = "";
				    if (!rdrData.IsDBNull(3))
				    {
                        dbtime = rdrData.GetDateTime(3);
						dbtime = dbtime.ToLocalTime();
                        disableTime = dbtime.ToString("s");
				    }
				    else
                        disableTime = "";
                    // Text columns default to empty strings and number columns to zero when null,
                    // so a skillset with sparse data still writes every element that is always
                    // present.
                    if (!rdrData.IsDBNull(4))
                        strName = rdrData.GetString (4);                    
                    else
                        strName = "";
                    if (!rdrData.IsDBNull(5))
                        strCDN = rdrData.GetString (5);                    
                    else
                        strCDN = "";
                    if (!rdrData.IsDBNull(6))
                        brkTime = rdrData.GetInt16(6);                    
                    else
                        brkTime = 0;
                    if (!rdrData.IsDBNull(7))
                        delayAnsTime = rdrData.GetInt16(7);                    
                    else
                        delayAnsTime = 0;
                    // The routing method is narrowed to a byte so it can be matched against the
                    // GlobalData.ccrsRtgMethodType values in the switch below.
                    if (!rdrData.IsDBNull(8))
                        rtgMethod = (Byte) rdrData.GetInt16(8);                   
                    else
                        rtgMethod = 0;
                    if (!rdrData.IsDBNull(9))
                        strMWIDN = rdrData.GetString (9);                    
                    else
                        strMWIDN = "";
                    if (!rdrData.IsDBNull(10))
                        strAttdDN = rdrData.GetString (10);                    
                    else
                        strAttdDN = "";

                    // and finally -> write the data

                    // Skillset details
                    xmlText.WriteStartElement (c_strRptSkillSetTag);
                    // Id sits directly under RptSSData. Everything after it, including the lines,
                    // method, agents and time spans, goes inside EnableDetails until the two
                    // closing calls at the end of the loop.
                    xmlText.WriteElementString ("Id", ssId.ToString());
                    xmlText.WriteStartElement (c_strRptSSDetailsTag);
                    xmlText.WriteElementString ("Name",strName.Trim());
                    // A CDN that is blank after trimming is reported as seven zeros. For example,
                    // three spaces yield 0000000 rather than an empty element.
                    if (strCDN.Trim().Length==0)
                        xmlText.WriteElementString ("CDN", "0000000");
                    else
                        xmlText.WriteElementString ("CDN", strCDN.Trim());
                    if (!XMLTimeSpanElement.OutputXML(xmlText, 
                            c_strRptSSEnableTimeTag, 
                            enableTime, 
                            disableTime!="" ? disableTime : ""))
                    {
                        return false;
                    }

                    // MWIDN and AttendantDN are left out entirely when blank after trimming,
                    // unlike Name, which is always written, even when empty.
                    if (strMWIDN.Trim()!="")
                        xmlText.WriteElementString (c_strRptSSMWNDNTag, strMWIDN.Trim());
                    if (strAttdDN.Trim()!="")
                        xmlText.WriteElementString (c_strRptSSAttdDNTag, strAttdDN.Trim());

                    xmlText.WriteElementString (c_strRptSSBreakTimeTag, brkTime.ToString());
                    xmlText.WriteElementString (c_strRptSSDelayAnsTag, delayAnsTime.ToString());
                    // available lines
                    rval = ClientSQLCommands.GET_SS_LINES (m_dbConnection, out rdrLines, ssGuid);
                    if (rval<0)
                    {
                        // generic error, only logged
                        log.Error ("[200305291058] HistoricalSkillSetData.OutputData GetLines");
                    }
                    // Each line row for the skillset becomes its own Line element, and a null
                    // value is written as 0.
                    while (rdrLines.Read())
                    {
                        if (!rdrLines.IsDBNull(0)) line = rdrLines.GetInt16(0);
                        else line = 0;
                        xmlText.WriteElementString ("Line", line.ToString());
                    }
                    // Closed here because the variable is reassigned for the next skillset. The
                    // finally block only catches a reader left open by an early exit.
                    rdrLines.Close();

                    // Only the two known routing methods map to text. Any other code is logged and
                    // written as an empty Method element.
                    switch (rtgMethod)
                    {
                        case (byte)GlobalData.ccrsRtgMethodType.enRtgMethodLeastBusy:
                            xmlText.WriteElementString(c_strRptSSRtgMethodTag, c_strRptSSRtgMethodLeastBusyValue);
                            break;
                        case (byte)GlobalData.ccrsRtgMethodType.enRtgMethodPriority:
                            xmlText.WriteElementString(c_strRptSSRtgMethodTag, c_strRptSSRtgMethodPriorityValue);
                            break;
                        default:
                            log.Error("[20050617093000] Unrecognized routing method " + rtgMethod);
                            xmlText.WriteElementString(c_strRptSSRtgMethodTag, "");
                            break;
                    }

                    // agent configuration
                    rval = ClientSQLCommands.GET_SS_AGENTS (m_dbConnection, out rdrAgents, ssGuid);
                    if (rval<0)
                    {
                        // generic error, only logged
                        log.Error ("[200305291058] HistoricalSkillSetData.OutputData GetLines");
                    }
                    // Writes one AgntId element per agent row, with 0 for a null id.
                    while (rdrAgents.Read())
                    {
                        // now get each row, and write it out
                        if (!rdrAgents.IsDBNull(0)) agtId = rdrAgents.GetInt16(0);
                        else agtId = 0;
                        xmlText.WriteElementString ("AgntId", agtId.ToString());
                    }
                    rdrAgents.Close();


                    // get ACB time
                    rval = ClientSQLCommands.GET_SS_ALL_AGENTS_BUSY (m_dbConnection, out rdrACB, ssGuid, m_queryStart, m_queryEnd);
                    if (rval<0)
                    {
                        // generic error, only logged
                        log.Error ("[200305291058] HistoricalSkillSetData.OutputData GetLines");
                    }
                    // Each all-agents-busy period for the skillset in the query window becomes one
                    // AllAgentsBusyTime span. A period with no end time gives an empty end string.
                    while (rdrACB.Read())
                    {
                        // ACB start is a required field to have been entered
                        DateTime acbdbtime;
                        if (!rdrACB.IsDBNull(0))
                        {
                            acbdbtime = rdrACB.GetDateTime(0);
                            acbdbtime = acbdbtime.ToLocalTime();
                            acbStart = acbdbtime.ToString("s");
                        }
                        else
                            acbStart = "";

                        // ACB end is NOT required to have been entered
				        if (!rdrACB.IsDBNull(1))
				        {
					        acbdbtime = rdrACB.GetDateTime(1);
						    acbdbtime = acbdbtime.ToLocalTime();
						    acbEnd = acbdbtime.ToString("s");
				        }
				        else
					        acbEnd = "";


                        if (!XMLTimeSpanElement.OutputXML(xmlText, c_strRptSSAllAgentsBusyTag, acbStart, acbEnd!="" ? acbEnd : ""))
						{
							// Returning here leaves rdrACB and rdrData open mid-read; the finally
							// block closes both.
							return false;
						}
                    }
                    rdrACB.Close();

                    // get Agent-idle time (none have logged in)
                    rval = ClientSQLCommands.GET_SS_NO_AGENTS_TIME (m_dbConnection, out rdrNoAgents, ssGuid, m_queryStart, m_queryEnd);
                    if (rval<0)
                    {
                        // generic error, only logged
                        log.Error ("[200305291058] HistoricalSkillSetData.OutputData GetLines");
                    }
                    // Reuses acbStart and acbEnd as scratch strings for the no-agents-logged-in
                    // periods. These are handled exactly like the all-agents-busy ones but written
                    // as NoAgentsLoggedIn spans.
                    while (rdrNoAgents.Read())
                    {
                        // Start is a required field to have been entered
                        DateTime niadbtime;
                        if (!rdrNoAgents.IsDBNull(0))
                        {
                            niadbtime = rdrNoAgents.GetDateTime(0);
                            niadbtime = niadbtime.ToLocalTime();
                            acbStart = niadbtime.ToString("s");
                        }
                        else
                            acbStart = "";

                        // End is NOT required to have been entered
				        if (!rdrNoAgents.IsDBNull(1))
				        {
					        niadbtime = rdrNoAgents.GetDateTime(1);
						    niadbtime = niadbtime.ToLocalTime();
						    acbEnd = niadbtime.ToString("s");
				        }
                        else
                            acbEnd = "";


                        if (!XMLTimeSpanElement.OutputXML(xmlText, c_strRptSSNoAgentsLoggedInTag, acbStart, acbEnd!="" ? acbEnd : ""))
            	        {
	            	        return false;
            	        }
                    }
                    rdrNoAgents.Close();

                    // end this skillset
                    xmlText.WriteEndElement();
                    // The WriteEndElement just before this one closes EnableDetails, and this one
                    // closes RptSSData. Together they balance the two WriteStartElement calls at
                    // the top of the loop.
                    xmlText.WriteEndElement();
                }
                // Closed here on the normal path. The finally block repeats the check for exits
                // that skip this line.
                rdrData.Close();
            }
            finally
            {
                if (rdrData != null && !rdrData.IsClosed)
                {
                    rdrData.Close();
                }
                if (rdrLines != null && !rdrLines.IsClosed)
                {
                    rdrLines.Close();
                }
                if (rdrNoAgents != null && !rdrNoAgents.IsClosed)
                {
                    rdrNoAgents.Close();
                }
                if (rdrACB != null && !rdrACB.IsClosed)
                {
                    rdrACB.Close();
                }
                if (rdrAgents != null && !rdrAgents.IsClosed)
                {
                    rdrAgents.Close();
                }
                // Closes only the connection obtained from GetDBConn. m_dbConnection is left to
                // HistoricalQuery, which disposes it after all sections are written.
                if (dbConn != null)
                {
                    dbConn.Close();
                }
            }
            return true;
        }
        #endregion Main Method to Retrieve Data
    }
}
