/*
 * Holds the state of one call while RptCallData report elements are built from stored call and
 * connection rows, and writes that call's closing XML. The constructor keeps only the shared XML
 * writer, the database connection and the query window. The remaining fields describe the call
 * being assembled. EndCall reads those fields to write the caller-ID/DNIS rule, the final
 * disconnect reason and the closing tag, and it counts the call in GlobalData.nTotalNumCalls.
 * Because the fields belong to the instance, EndCall must run once per call, after all of that
 * call's values are set.
 */
using System;
using System.Data;
using System.Xml;

namespace CCRSAppSvr
{
    /// <summary>
    /// Summary description for HistoricalCallData.
    /// </summary>
    public partial class HistoricalCallData
    {
        private XmlTextWriter xmlText;
        private IDbConnection m_dbConnection;
        private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallData));

        // Query start and end dates
        private DateTime m_queryStart;
		private DateTime m_queryEnd;

        // Utility tags
        private const string c_strRptCallTag = "RptCallData";
        /// <summary>
        /// EndCall picks among these texts by the database disconnect reason code and writes the
        /// chosen one under the FinalDiscReason element.
        /// </summary>
        private const string c_strDisconnectReasonTag           = "FinalDiscReason";
        private const string c_strDiscReasonManualHangUp        = "ManualHangUp";
        private const string c_strDiscReasonIntHangUp           = "IntHangUp";
        private const string c_strDiscReasonEndRtgTbl           = "EndRtgTbl";
        private const string c_strDiscReasonVMDisc              = "VMDisc";
        private const string c_strDiscReasonErrRecover          = "ErrRecover";
        private const string c_strDiscReasonIPDisc              = "IPDisc";
        private const string c_strDiscReasonCBAgtFail           = "AgentCBFailed";
        private const string c_strDiscReasonCBCallerFail        = "CallerCBFailed";

        // Number of attributes to look for in ApplicationData
        private const int m_nMaxNumRptCallAttributes = 1;

        // DB var strings
        // These are the indexes and lengths to find the start and stop times for an agent
        // The value assigned both is relative to the string
        private const int c_indexHoldTimeStart = 0;
        /// <summary>
        /// With index 0 and length 4 for the start and index 4 and length 4 for the end, the start
        /// takes the first four characters and the end the next four, so the pair spans eight
        /// characters. The text chat and browser sets below use the same layout.
        /// </summary>
        private const int c_lenHoldTimeStart = 4;
        private const int c_indexHoldTimeEnd = 4;
        private const int c_lenHoldTimeEnd = 4;

        // Same as above, but for Text chat
        private const int c_indexTextChatTimeStart = 0;
        private const int c_lenTextChatTimeStart = 4;
        private const int c_indexTextChatTimeEnd= 4;
        private const int c_lenTextChatTimeEnd = 4;

        // Same as above, but for the browser
        private const int c_indexBrowserTimeStart = 0;
        private const int c_lenBrowserTimeStart = 4;
        private const int c_indexBrowserTimeEnd = 4;
        private const int c_lenBrowserTimeEnd = 4;

		/// <summary>
		/// Only stores references and runs no query here. HistoricalQuery passes in the writer and
		/// connection it owns, along with dates it has already converted to UTC, so this query
		/// window is in UTC.
		/// </summary>
		public HistoricalCallData(XmlTextWriter xmlText, IDbConnection globalDbConnection, DateTime queryStartDate, DateTime queryEndDate)
		{
			// Copy the db connection
			m_dbConnection = globalDbConnection;

			// Save the xml output writer
			this.xmlText = xmlText;

            // Copy the query dates
            m_queryStart = queryStartDate;
            m_queryEnd = queryEndDate;

   		}

        #region Variables
        // Call Totals
        private string m_startTime;
		private string m_endTime;
		private bool m_bCallEnded;
        // Should we output the tag at the end?
        private bool _tagOpen;

        // Connection Totals
        private string m_connStart;
        private string m_connEnd;
        private System.Guid m_guidId;
        private System.Guid m_connGuid;
        /// <summary>
        /// Null means no disconnect reason was recorded. If the call is marked ended, EndCall then
        /// logs an error and reports ErrRecover in place of a real reason.
        /// </summary>
        private byte? m_finalDisconnectReason;

        private byte m_connDnType;
        private byte m_connCallType;
        private byte m_connDevType;
        private byte m_connReason;
        private Int16 m_line;
        private Int16 m_targetLine;
        private Int16 m_clidRuleLine;
        private Int16 m_connCount;

        private string m_clid;
        private string m_dnis;
        private string m_clidRuleClid;
        private string m_clidRuleDnis;
        private string m_connDn;

		// AppData blobs
		// Assigned in database order for easier bug hunting
        private byte[] agtInfo;
        private byte[] acInfo;
        private byte[] helpReqInfo;
        private byte[] helpReqRespInfo;
        private byte[] ssInfo;
        private byte[] ssPriInfo;
        private byte[] callerInputRuleInfo;
        private byte[] supervisedInfo;
        private byte[] confInfo;
        private byte[] holdInfo;
		private byte[] textchatInfo;
        private byte[] browserInfo;
		#endregion Variables

        #region EndCall
        /// <summary>
        /// Returns false only when the CLID/DNIS rule tag fails to write. Every other path returns
        /// true, including an unrecognised reason code, which simply produces no reason element.
        /// </summary>
        private bool EndCall(XmlTextWriter xmlText)
        {
            // The call is counted before any output, so a call whose rule tag then fails to write
            // is still in the total.
            GlobalData.nTotalNumCalls++;

			// Create the clid/dnis tag if there is any information in it
            if (m_clidRuleLine!=0 || !m_clidRuleClid.Equals("") || !m_clidRuleDnis.Equals(""))
			{
				// Add in new clid/dnis information
				CLIDDNISRuleTag clidDnisRule = new CLIDDNISRuleTag();
				// Reached when the rule line is nonzero or either rule string is non-empty. Both
				// strings must be non-null by this point, because Equals is called on them
				// directly.
				clidDnisRule.Initialize ((m_clidRuleLine).ToString(), m_clidRuleClid, m_clidRuleDnis);
				if (!clidDnisRule.OutputData(xmlText)) return false;
			}


            // Only an ended call gets a FinalDiscReason element. A call that is not marked ended
            // closes without one.
            if (m_bCallEnded)
            {
                if (m_finalDisconnectReason.HasValue)
                {
                    // Convert.ToByte receives the nullable value already checked to hold a value.
                    // Codes with no matching case fall to default and write nothing.
                    switch(Convert.ToByte(m_finalDisconnectReason))
                    {
                        case (byte)GlobalData.dbDiscReason.enHangUp:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonManualHangUp);
                            break;
                        case (byte)GlobalData.dbDiscReason.enRtgStep:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, "RtgStep");
                            break;
                        case (byte)GlobalData.dbDiscReason.enEndRtgTbl:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonEndRtgTbl);
                            break;
                        case (byte)GlobalData.dbDiscReason.enVMDisc:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonVMDisc);
                            break;
                        case (byte)GlobalData.dbDiscReason.enErrRecover:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonErrRecover);
                            break;
                        case (byte)GlobalData.dbDiscReason.enIPDelete:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonIPDisc);
                            break;
                        case (byte)GlobalData.dbDiscReason.enCallbackAgentFail:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonCBAgtFail);
                            break;
                        case (byte)GlobalData.dbDiscReason.enCallbackCallerFail:
                            xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonCBCallerFail);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    log.Error("[200408051729] No data in m_finalDisconnectReason - DONE_WITH_CALL set with no END_CALL?");
                    xmlText.WriteElementString(c_strDisconnectReasonTag, c_strDiscReasonErrRecover);
                }
            }
            // _tagOpen makes WriteEndElement close only an RptCallData element that was actually
            // started. Without this check, the call would instead end whatever element encloses
            // the call data.
            if (_tagOpen)
            {
                // Close out the RptCallData tag
                xmlText.WriteEndElement();
            }
			return true;
		}
		#endregion EndCall
	}
}
