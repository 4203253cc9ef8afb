/*
 * Holds the process-wide constants, codes and helpers the app server shares. These include the XML
 * tag names and enum codes of the request and report protocol, factories for the PGSql connection
 * and typed parameters, conversions between Unix-epoch seconds, big-endian byte blobs and
 * DateTime, and character filtering for buffer text. Blob times flow through
 * ConvertBytesToInt32Seconds into ConvertTimeTToDateTime, and ConvertDateTimeToTimeT goes the
 * other way for response timestamps. Responses start with BuildAppSvrRespTagOuterRespElements,
 * which opens the outer element and leaves the caller to close it. VerifyCCStatus locks the shared
 * appSvrConnInfo and turns its flags into an error reason string, or null when the request may go
 * on.
 */
using System;
using System.Xml;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using PGSql;

namespace CCRSAppSvr
{
    /// <summary>
    /// Every member is static or a nested type, so its mutable fields (counters, versions, blob
    /// sizes, appSvrConnInfo) are one copy shared by all threads of the process.
    /// </summary>
    public class GlobalData
    {
        /// <summary>
        /// Binds getpid from the C library by the name libc; the library is loaded on the first
        /// call, so a host with no loadable libc fails there with DllNotFoundException rather than
        /// at startup.
        /// </summary>
        [DllImport("libc")]
        public static extern uint getpid();
		
		/// <summary>
		/// Returns a fresh PGDBConn on every call and keeps no reference to it, so opening, closing
		/// and disposing it is up to the caller.
		/// </summary>
		public static IDbConnection GetDBConn()
		{
			return new PGDBConn();
		}
        #region Definitions

        public const int BIG_VALUE = 268435455;		// Just because they did it in RouteTree.cs 


        /// <summary>
        /// These strings are written as XML element and attribute names, so changing a value
        /// changes what is written out; BuildAppSvrRespTagOuterRespElements and
        /// BuildAppSvrRespBadReqXML use g_strAppSvrRespTag, g_strIdTag, g_strTimeTag and
        /// g_strRespBadReqTag.
        /// </summary>
        public const string g_strStartTimeTag = "StartTime";
        public const string g_strEndTimeTag = "EndTime";
        public const string g_strTypeTag = "Type";
        public const string g_strCallTag = "Call";
        public const string g_strNameTag = "Name";
        public const string g_strIdTag = "Id";
        public const string g_strLineTag = "Line";
        public const string g_strPhysicalLineTag = "PhysicalLine";
        public const string g_strTargetLineTag = "TargetLine";
        public const string g_strPriorityTag = "Priority";
        public const string g_strCLIDTag = "CLID";
        public const string g_strDNISTag = "DNIS";
        public const string g_strActivityTag = "Activity";
        public const string g_strPSTNCallStats = "PSTNCallStats";
        public const string g_strMMCCCallStats = "MMCCCallStats";
        public const string g_strSkillSetTag = "SS";
        public const string g_strDNTag = "DN";
        public const string g_strCDNTag = "CDN";
        public const string g_strRptAgentIdTag = "AgntId";
        public const string g_strRptSkillSetIdTag = "SSId";
        public const string g_strSuperTag = "Super";
        public const string g_strAutoLogoutTag = "AutoLogout";
        public const string g_strTimeTag = "Time";
        public const string g_strCallTypeTag = "CallType";
        public const string g_strReasonTag = "Reason";
        public const string g_strCallIdTag = "CallId";
        public const string g_strSupervisedInfoTag = "SupervisedInfo";
        public const string g_strDayTag = "Day";
        public const string g_strNightTag = "Night";
        public const string g_strHolidayTag = "Holiday";
        public const string g_strReasonCallerInputRule = "CallerInputRule";
        public const string g_strReasonCLIDDNISRule = "CLIDDNISRule";
        public const string g_strRoutingStepTag = "RtgStep";
        public const string g_strAutoAnswerTag = "AutoAnswer";
        public const string g_strReqTimeTag = "ReqTime";
        public const string g_strHelpReqTag = "HelpReq";
        public const string g_strHoldTimeTag = "HoldTime";
        public const string g_strBrowserTimeTag = "BrowserTime";
        public const string g_strTextChatTimeTag = "TextChatTime";
        public const string g_strRptCallConnectionTag = "Connection";
        public const string g_strBCMReqTag = "BCMReq";
        public const string g_strBCMRespTag = "BCMResp";
        public const string g_strAppSvrReqTag = "CCAppSvrReq";
        public const string g_strAppSvrRespTag = "CCAppSvrResp";
        public const string g_strStartupTag = "Startup";
        public const string g_strSQLWriteTag = "SQLWrite";
        public const string g_strRespBadReqTag = "BadReq";
        public const string g_strMainRTAgentTag = "RTAgent";
        public const string g_strIsSuperTag = "IsSuper";
        public const string g_strShutdownTag = "Shutdown";
        public const string g_strPWChangedTag = "PWChanged";
        public const string g_strIPConflictTag = "IPConflict";
        public const string g_strIPConflictAllowTag = "IPConflictAllow";
        public const string g_strDataStreamDisabled = "DataStreamDisabled";
        public const string g_strActiveAttribTag = "Active";
        public const string g_strAttrRespTime = "RespTime";
        public const string g_strAgentTypeMMCC = "MMCC";
        public const string g_strAgentTypeVoice = "Voice";
        public const string g_strAgentTypeBoth = "Both";
        public const string g_strCallTypeCCV = "CCV";
        public const string g_strCallTypeCCD = "CCD";
        public const string g_strCallTypeCCVD = "CCVD";
        public const string g_strCallTypeInc = "Inc";
        public const string g_strCallTypeOut = "Out";
        public const string g_strCallTypeIntIn = "IntIn";
        public const string g_strCallTypeIntOut = "IntOut";
        public const string g_strCallTypeIntGen = "Internal";
        public const string g_strDNTypeSet = "Set";
        public const string g_strDNTypeVM = "VM";
        public const string g_strDNTypeExtern = "Extern";
        public const string g_strStartTimeAttrib = "Start";
        public const string g_strEndTimeAttrib = "End";
        /// <summary>
        /// Booleans travel as the text "0" and "1", not "false" and "true".
        /// </summary>
        public const string g_strBoolFalse = "0";
        public const string g_strBoolTrue = "1";

	// Tags for login and database requests - per the BCM Request document

	public const string cstrQType = "QType";			// query type - realtime report or database report
	public const string cstrQStartDate = "QStartDate";		// start date of query
	public const string cstrQStartTime = "QStartTime";		// start time of query
	public const string cstrQEndDate = "QEndDate";			// end date of query
	public const string cstrQEndTime = "QEndTime";			// end time of query
	public const string cstrQDataType = "QDataType";		// type of data of the response - agt (agent), ss (skill set), call, or all
	public const string cstrQPasswd = "KKPW";			// admin level password for server

	public const string cstrQTRealTime = "rt";			// Query tags - realtime or database/historical reports
	public const string cstrQTReport = "rpt";
	public const string cstrQDTAll = "all";				// Query data types - agent, skillsets, calls, or all of these types
	public const string cstrQDTAgent = "agt";
	public const string cstrQDTSkillSet = "ss";
	public const string cstrQDTCall = "call";

        /// <summary>
        /// Turns each byte into five characters: two backslashes and then three octal digits, high
        /// bits first, so the result is always five times the input length and an empty array gives
        /// an empty string. For byte 65: 65 &gt;&gt; 6 is 1, (65 &gt;&gt; 3) &amp; 7 is 0 and 65
        /// &amp; 7 is 1, giving two backslashes followed by 101. The top digit is at most 3 because
        /// a byte has only eight bits.
        /// </summary>
        public static string ToByteAString(byte[] bytes)
        {
            int l = bytes.Length;
            char[] chs = new char[l * 5];
            int bytesCounter = 0;
            int charCounter = 0;

            for (;bytesCounter < l;++bytesCounter)
            {
                byte b = bytes[bytesCounter];
                chs[charCounter++] = '\\';
                chs[charCounter++] = '\\';
                chs[charCounter++] = (char) ('0' + (7 & (b >> 6)));
                chs[charCounter++] = (char) ('0' + (7 & (b >> 3)));
                chs[charCounter++] = (char) ('0' + (7 & (b >> 0)));
            }
            return new string(chs);
        }
        /// <summary>
        /// Each GetDBParam overload picks the DbType from its argument's C# type (DateTime, Guid or
        /// String) and sets Value to the argument as given, so a Guid passed as text goes in as a
        /// string parameter, not a Guid one.
        /// </summary>
        public static IDataParameter GetDBParam(string name, DateTime timeVal)
        {
            // work-ardound MONO #73836
            IDataParameter ret = new PGDBParameter(name, DbType.DateTime);
            ret.Value = timeVal;
            return ret;
        }
        public static IDataParameter GetDBParam(string name, System.Guid guidVal)
        {
            IDataParameter ret = new PGDBParameter(name, DbType.Guid);
            ret.Value = guidVal;
            return ret;
        }
        public static IDataParameter GetDBParam(string name, string val)
        {
            IDataParameter ret = new PGDBParameter(name, DbType.String);
            ret.Value = val;
            return ret;
        }

        /// <summary>
        /// Error reason codes whose text equals their member name; VerifyCCStatus returns several
        /// of these, but it can also return connectionRefusedReason, which need not be one of them.
        /// </summary>
        public class SevereErrorReasons
        {
            public const string InvalidRequest = "InvalidRequest";
            public const string VMServiceNotRunning = "VMServiceNotRunning";
            public const string InvalidPassword = "InvalidPassword";
            public const string NoKeyCode = "NoKeyCode";
            public const string NoCCData = "NoCCData";
            public const string NoCCKeyCode = "NoCCKeyCode";
            public const string CCRSDisabled = "CCRSDisabled";
            public const string ServerBusy = "ServerBusy";
            public const string CannotConnectToCC = "CannotConnectToCC";
            public const string CCRefusedConnection = "CCRefusedConnection";
            public const string CannotConnectToDB = "CannotConnectToDB";
            public const string UnknownServerError = "UnknownServerError";
            public const string HistoricalReqOver3Hours = "HistoricalReqOver3Hours";
        }

        /// <summary>
        /// Mutable status of the server and its call-center link, shared through appSvrConnInfo;
        /// VerifyCCStatus reads five of its fields while holding a lock on the instance, so code
        /// that writes them needs the same lock for those reads to see one consistent state.
        /// </summary>
        public class ConnectionInfo
        {
            /// <summary>
            /// Placeholder values that stay in place until something assigns the real platform
            /// details.
            /// </summary>
            public string platformVersion = "0.0.0.0";
            public string platformType = "Unknown";
            public Version platformCommsVersion = new Version(0, 0, 0, 0);
            public enum ePlatformType { Unix, Windows };
            public ePlatformType appSvrPlatformType;
            public string appSvrBaseline;
            public string appSvrPlatform = "";
            /// <summary>
            /// Taken from the executing assembly's version by way of its string form, the same
            /// source currentDBVersion uses.
            /// </summary>
            public Version appSvrVersion = new Version(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            public bool connectedToCallCenter = false;
            public bool connectedToCallCenterRefused = false;
            public string connectionRefusedReason = "";
            public bool readCCDataFromDB = false;
            /// <summary>
            /// Both start at DateTime.MinValue, whose year is 1, so until newestDBData is set, a
            /// server that is neither connected nor refused gets NoCCData from VerifyCCStatus.
            /// </summary>
            public DateTime oldestDBData = DateTime.MinValue;
            public DateTime newestDBData = DateTime.MinValue;
            public ConnectionInfo()
            {
                appSvrBaseline = "unknown TUX";
                // we have the baseline number in gabaseline.c, but have no way to print it out
                appSvrPlatform = Environment.OSVersion.ToString(); //os version+ servicepack.

                if (appSvrPlatform.IndexOf(Environment.OSVersion.Version.ToString()) >= 0)
                    appSvrPlatform = appSvrPlatform.Substring(0, appSvrPlatform.IndexOf(System.Environment.OSVersion.Version.ToString()) - 1);
                // Any platform string containing "Unix" counts as Unix; every other string,
                // including one with no recognised name, is taken as Windows.
                if (appSvrPlatform.IndexOf("Unix") >= 0)
                    appSvrPlatformType = ePlatformType.Unix;
                else
                    appSvrPlatformType = ePlatformType.Windows;
            }
        };
        /// <summary>
        /// A static int, not a constant: it starts at 0 and can be changed at run time.
        /// </summary>
        public static int c_nNumActivityAttributes = 0;
        /// <summary>
        /// Eight of the twelve enums declared directly in GlobalData end with a MAX member set to
        /// BIG_VALUE, above every real member. The explicit numbers keep each code fixed, and
        /// rtCallType's names line up with the g_strCallType strings above (CCV is 1, CCD 2 and so
        /// on).
        /// </summary>
        public enum rtCallType {eCallTypeUnused = 0, eCallTypeCCV = 1, eCallTypeCCD = 2, eCallTypeCCVD = 3,
            eCallTypeInc = 4, eCallTypeOut = 5, eCallTypeIntIn = 6, eCallTypeIntOut = 7, eCallTypeIntGen = 8, eCallTypeMAX = BIG_VALUE};
        /// <summary>
        /// AGENTTYPE below takes its values from this enum, so renumbering Voice, MMCC or Both
        /// changes both.
        /// </summary>
        public enum rtAgentType {enAgentTypeUnused = 0, enAgentTypeVoice = 1, enAgentTypeMMCC = 2, enAgentTypeBoth = 3, enAgentTypeMAX = BIG_VALUE};
        public enum rtDNType {enDNTypeUnused = 0, enDNTypeSet = 1, enDNTypeCDN = 2, enDNTypeVM = 3, enDNTypeExtern = 4, enDNTypeMAX = BIG_VALUE};
        /// <summary>
        /// Day and Night are 0 and 1 here as in ccrsRtgTblType, but value 2 means 24-hour here and
        /// holiday there, so a plain cast between the two matches only for the first two values.
        /// </summary>
        public enum rtRoutingTable {enRTable_DAY=0, enRTable_NIGHT=1, enRTable_24_HOUR=2, enRTable_SPECIAL=3,
            enRTable_SSpare3=4, enRTable_SSpare4=5, enRTable_SSpare5=6, enRTable_SSpare6=7, enRTableMAX = BIG_VALUE};
        /// <summary>
        /// This one, ccrsRtgMethodType, ccrsRtgTblType and AGENTTYPE are the four enums directly in
        /// GlobalData without a BIG_VALUE member.
        /// </summary>
        public enum ccrsAgtLogoutReason {enLogoutNotOut=0, enLogoutErr=1, enLogoutManual=2, 
            enLogoutForced=3, enLogoutAuto=4, enLogoutShutdown=5, enLogoutUnconfigSkset=6};
        /// <summary>
        /// Reasons 11 and 12 share names with g_strReasonCallerInputRule and
        /// g_strReasonCLIDDNISRule; with every value explicit, inserting a member does not shift
        /// the ones after it.
        /// </summary>
        public enum ccrsCallConnReason {enReasonDirectCall=0, enReasonRtgStep = 1, enReasonSSTransToMbx = 2,
            enReasonSSTransToDN = 3, enReasonSSTransToExt = 4, enReasonSSTransToOp = 5, enReasonSSTransToAA = 6,
            enReasonSSTransToCCR = 7, enReasonSSDisc = 8, enReasonOverflow = 9, enReasonManTrans = 10,
            enReasonCallerInputRule = 11, enReasonCLIDDNISRule = 12, enReasonConf = 13, enReasonCFAC = 14,
            enReasonCFNA = 15, enReasonCFB = 16, enReasonAnsDN = 17, enReasonDND = 18, enReasonMAX = BIG_VALUE};
        public enum ccrsDeviceType{enDevTypeAgnt = 0, enDevTypeSS = 1, enDevTypeVM = 2, enDevTypeCCR = 3,
            enDevTypeAA = 4, enDevTypeOper = 5, enDevTypeExtn = 6, enDevTypeNonAgntSet = 7, enDevTypeMAX = BIG_VALUE};
        /// <summary>
        /// Plain static counters with no lock or Interlocked use in this class; any thread updating
        /// them shares one copy.
        /// </summary>
        public static int nTotalNumCalls;
        public static int nTotalNumAgents; 
        public static int nTotalNumSS;
        public enum ccrsRtgMethodType{enRtgMethodUnused=0, enRtgMethodLeastBusy=1, enRtgMethodPriority=2};
        public enum ccrsRtgTblType{enRtgTblDay=0, enRtgTblNight=1, enRtgTblHoliday=2};
        public enum dbDiscReason{enHangUp=0, enRtgStep=1, enEndRtgTbl=2, enVMDisc=3, enIPDelete=4,
            enCallbackAgentFail=5, enCallbackCallerFail=6, enErrRecover=7, enDiscReasonMAX=BIG_VALUE};
        public enum AcdCallSetPriorityReason {enSetPriorityByOriginalValue=0, enSetPriorityByCLIDDNISRule=1,
                enSetPriorityByCallerInputRule=2, enSetPriorityByOverflowRule=3, enSetPriorityTypeMAX=BIG_VALUE};
        /// <summary>
        /// agt.agt_type as the call center writes it, which is its real-time agent type code.
        /// </summary>
        public enum AGENTTYPE {VOICE_ONLY = (int)rtAgentType.enAgentTypeVoice, MMCC_ONLY = (int)rtAgentType.enAgentTypeMMCC,
            MMCC_VOICE = (int)rtAgentType.enAgentTypeBoth};
        /// <summary>
        /// Result column positions of the ClientSQLCommands queries, named in two shapes:
        /// SQLSPROC.COLUMN.QUERY (read as int) and SQLSPROC.QUERY.COLUMN (read as byte). Each value
        /// is the column's position in that query's select list, so the two change together.
        /// </summary>
        public class SQLSPROC
        {
            // GET_AGENT_LOGINS: guid, id, name, agt_type, super, auto_logout, auto_ans, start_login, end_login
            public enum AGTID {GETALLLOGINS = 0};
            public enum AGTUSERID {GETALLLOGINS = 1};
            public enum AGTNAME {GETALLLOGINS = 2};
            public enum AGTTYPE {GETALLLOGINS = 3};
            public enum AGTSUPER {GETALLLOGINS = 4};
            public enum AGTAUTOLOGOUT {GETALLLOGINS = 5};
            public enum AGTAUTOANSWER {GETALLLOGINS = 6};
            public enum AGTSTARTTIME {GETALLLOGINS = 7};
            public enum AGTENDTIME {GETALLLOGINS = 8};
            // GET_AGT_IDLE_SESSIONS: start_idle, end_idle
            public enum AGTIDLESTART {GETIDLE = 0};
            public enum AGTIDLEEND {GETIDLE = 1};
            // GET_AGT_WRAP_SESSIONS: conn_id, start_wrap, end_wrap
            public enum WRAPCONNID {GETWRAP = 0};
            public enum WRAPSTART {GETWRAP = 1};
            public enum WRAPEND {GETWRAP = 2};
            // GET_AGT_NOT_READY_SESSIONS: start_not_ready, end_not_ready
            public enum AGTNOTREADYSTART {GETNOTREADY = 0};
            public enum AGTNOTREADYEND {GETNOTREADY = 1};
            // GET_AGT_SUPER_MODE_SESSIONS: start_super_mode, end_super_mode
            public enum AGTSUPERSTART {GETSUPER = 0};
            public enum AGTSUPEREND {GETSUPER = 1};
            // GET_AGT_MONITOR_TIME_SESSIONS: start_monitor, end_monitor;
            // GET_AGT_SUPERVISED_SESSIONS: superid, ssid, start_supervised, end_supervised
            public enum AGTSUPERVISEDSTART {GETMONITORTIME = 0, GETSUPERVISED = 2};
            public enum AGTSUPERVISEDEND {GETMONITORTIME = 1, GETSUPERVISED = 3};
            /// <summary>
            /// With these two, all four columns of GET_AGT_SUPERVISED_SESSIONS have a named
            /// position.
            /// </summary>
            public enum AGTSUPERVISEDSUPERID {GETSUPERVISED = 0};
            public enum AGTSPSSID {GETSUPERVISED = 1};
            // GET_AGT_SS_SET_LOGINS: ssid, dn, priority, logout_reason, login, logout; the dn is
            // read at LOGINPRIORITY - 1, so it must stay just before the priority
            public enum GETSSLOGINSETLOGINS {SSID = 0, LOGINPRIORITY = 2, LOGOUTREASON = 3, SSSTARTTIME = 4, SSENDTIME = 5};
            // GET_AGT_SS_PC_LOGINS: ssid, priority, logout_reason, login, logout
            public enum GETSSLOGINPCLOGINS {SSID = 0, LOGINPRIORITY = 1, LOGOUTREASON = 2, PCSTARTTIME = 3, PCENDTIME = 4};
        }
        
        // GUIDs used throughout server code
        public const string g_strGuidNull = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Static but not readonly, so an assignment anywhere would change the value every caller
        /// compares against.
        /// </summary>
        public static Guid g_guidNull = Guid.Empty;

        // This is the version of software and platform for data compatibility (both client and server)
        public static Version compatibleCCCommsVersion;
        /// <summary>
        /// Null until assigned, like compatibleCCCommsVersion above; nothing in this class sets
        /// either.
        /// </summary>
        public static Version xmlSchemaVersion;
        public static readonly Version minDBVersion = new Version(2761, 16573); // Database version beta
        /// <summary>
        /// Read from this assembly's version, so it matches appSvrConnInfo.appSvrVersion and
        /// changes whenever the assembly version does.
        /// </summary>
        public static readonly Version currentDBVersion =
            new Version(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

        /// <summary>
        /// Built once when GlobalData is first used, and VerifyCCStatus locks on this object
        /// itself; replacing the reference would let readers and writers lock different objects.
        /// </summary>
        public static ConnectionInfo appSvrConnInfo = new ConnectionInfo();

        // Historical data blob representation: this is for number of bytes of a single array entry
        public static int nBlobAgtInfoBytesPerEntry = 5;
        /// <summary>
        /// Each TotalBytes field starts at zero and is not set in this class, unlike its
        /// BytesPerEntry partner, which carries a fixed entry size.
        /// </summary>
        public static int nBlobAgtInfoTotalBytes;
        public static int nBlobSSInfoBytesPerEntry = 15;
        public static int nBlobSSInfoTotalBytes;
        public static int nBlobHoldInfoBytesPerEntry = 8;
        public static int nBlobHoldInfoTotalBytes;
        public static int nBlobBrowserInfoBytesPerEntry = 8;
        public static int nBlobBrowserInfoTotalBytes;
        public static int nBlobTextChatInfoBytesPerEntry = 8;
        public static int nBlobTextChatInfoTotalBytes;
        public static int nBlobSSPriorityInfoBytesPerEntry = 6;
        public static int nBlobSSPriorityInfoTotalBytes;
        public static int nBlobConfInfoBytesPerEntry = 24;
        public static int nBlobConfInfoTotalBytes;
        public static int nBlobCallerInputRuleInfoBytesPerEntry = 22;
        public static int nBlobCallerInputRuleInfoTotalBytes;
        public static int nBlobSupervisedInfoBytesPerEntry = 10;
        public static int nBlobSupervisedInfoTotalBytes;
        public static int nBlobACInfoBytesPerEntry = 40;
        public static int nBlobACInfoTotalBytes;
        public static int nBlobHelpReqInfoBytesPerEntry = 4;
        public static int nBlobHelpReqInfoTotalBytes;
        public static int nBlobHelpReqRespInfoBytesPerEntry = 11;
        public static int nBlobHelpReqRespInfoTotalBytes;

        #endregion

        #region DB Conversions

        /// <summary>
        /// Zero means no time and maps to DateTime.MinValue. Any other value counts seconds from
        /// the midnight origin below; that origin has no Kind, which ToLocalTime treats as UTC, so
        /// 86400 gives one day past the origin shifted into the server's time zone.
        /// </summary>
        public static DateTime ConvertTimeTToDateTime(uint seconds)
        {
            DateTime ret;
            if (seconds > 0)
            {
                // seconds are converted to local time
                DateTime origin = new DateTime(1970, 1, 1);
                origin = origin.AddSeconds(Convert.ToDouble(seconds));
                ret = origin.ToLocalTime();
            }
            else
            {
                ret = DateTime.MinValue;
            }
            return ret;
        }

        /// <summary>
        /// The cast is unchecked by default, so a negative int wraps: -1 becomes 4294967295 seconds
        /// rather than an error, while 0 still gives DateTime.MinValue.
        /// </summary>
        public static DateTime ConvertTimeTToDateTime(int seconds)
        {
            return ConvertTimeTToDateTime((uint)seconds);
        }

        /// <summary>
        /// The four bytes at startIndex are read big-endian; if fewer than four remain,
        /// ConvertBytesToInt32Seconds yields 0, so a short buffer and a stored zero both come back
        /// as DateTime.MinValue. The ref is only read, never reassigned.
        /// </summary>
        public static DateTime SecInBytesToDateTime(ref byte[] byteArray, int startIndex)
        {
            uint seconds = ConvertBytesToInt32Seconds(ref byteArray, startIndex);
            return ConvertTimeTToDateTime(seconds);
        }

        /// <summary>
        /// Inverse of ConvertTimeTToDateTime: a Local or Unspecified time is moved to UTC first, a
        /// Utc time is left as is. Convert.ToUInt32 rounds fractional seconds to the nearest whole
        /// number and throws OverflowException for any time before the origin, DateTime.MinValue
        /// included, or past the uint range.
        /// </summary>
        public static uint ConvertDateTimeToTimeT(DateTime dt)
        {
            DateTime origin = new DateTime(1970, 1, 1);
            return Convert.ToUInt32((dt.ToUniversalTime() - origin).TotalSeconds);
        }

        /// <summary>
        /// Packs four bytes most-significant first: bytes 00 01 00 00 give 65536. startIndex is a
        /// copy, so the ++ steps move only the local index.
        /// </summary>
        public static uint ConvertBytesToInt32Seconds(ref byte[] byteArray, int startIndex)
        {
            // Needs startIndex + 4 <= Length: with Length 6, startIndex 2 reads bytes 2 to 5,
            // while startIndex 3 returns 0 without reading.
            if (byteArray.Length - (startIndex + 4) < 0)
                return 0;
            uint retVal = byteArray[startIndex];
            retVal <<= 8;
            retVal |= byteArray[++startIndex];
            retVal <<= 8;
            retVal |= byteArray[++startIndex];
            retVal <<= 8;
            retVal |= byteArray[++startIndex];

            return retVal;
        }

        #endregion

        #region XML Helpers

	/// <summary>
	/// Opens the outer response element and writes Id and Time children; it returns true in every
	/// case and leaves the element open, so the caller writes the body and then calls
	/// WriteEndElement.
	/// </summary>
	public static bool BuildAppSvrRespTagOuterRespElements(XmlTextWriter xmlText, string id)
	{
		xmlText.WriteStartElement(g_strAppSvrRespTag);
		xmlText.WriteElementString(g_strIdTag, id);
		// DateTime.Now is a Local value, so ConvertDateTimeToTimeT moves it to UTC before counting
		// whole seconds.
		DateTime dtNow = DateTime.Now;
		string strSecs = ConvertDateTimeToTimeT(dtNow).ToString();
		xmlText.WriteElementString(g_strTimeTag, strSecs);
		return true;
	}

        /// <summary>
        /// The method takes no request id, so the header gets a new Guid wrapped in braces as its
        /// Id.
        /// </summary>
        public static bool BuildAppSvrRespBadReqXML(XmlTextWriter xmlText)
        {
            if (!BuildAppSvrRespTagOuterRespElements(xmlText, "{" + Guid.NewGuid().ToString() + "}"))   // standard header
                return false;
            xmlText.WriteElementString(g_strRespBadReqTag, "1");   // report bad request
            // Closes the response element the header helper opened; without it the writer would
            // still be inside that element.
            xmlText.WriteEndElement();
            return true;
        }
        #endregion
        #region Misc helpers
        /// <summary>
        /// Returns null when the request may go on, otherwise a reason string. The branch order
        /// sets priority: the password is checked only while connected, and a refused connection is
        /// reported before any database state is looked at.
        /// </summary>
        public static string VerifyCCStatus(byte[] password)
        {
            bool connectedToCC, connectedToCCRefused, readCCDataFromDB;
            string connectionRefusedReason;
            DateTime newestDBData;
            // The four flags and the newest data time are copied under one lock so that they come
            // from the same moment.
            // Another thread can update them between the separate if tests below.
            lock (appSvrConnInfo)
            {
                connectedToCC = appSvrConnInfo.connectedToCallCenter;
                connectedToCCRefused = appSvrConnInfo.connectedToCallCenterRefused;
                readCCDataFromDB = appSvrConnInfo.readCCDataFromDB;
                connectionRefusedReason = appSvrConnInfo.connectionRefusedReason;
                newestDBData = appSvrConnInfo.newestDBData;
            }
            // Trace: not connected, not refused, newestDBData later than 1970 and readCCDataFromDB
            // true falls through to CannotConnectToCC; the same with readCCDataFromDB false gives
            // CannotConnectToDB; a year of 1970 or earlier gives NoCCData whatever
            // readCCDataFromDB says.
            if (connectedToCC)
            {
                // A connected server answers InvalidPassword when Compare returns false, and
                // reaches the null return when it returns true.
                if (!FTEncrypt.Compare(CCRSAppSvrConsole.CCPwd, password))
                    return GlobalData.SevereErrorReasons.InvalidPassword;
            }
            else if (connectedToCCRefused)
            {
                // A stored refusal reason takes precedence over the generic CCRefusedConnection.
                if (connectionRefusedReason != "")
                    return connectionRefusedReason;
                else return GlobalData.SevereErrorReasons.CCRefusedConnection;
            }
            else if (newestDBData.Year <= 1970)
            {
                return GlobalData.SevereErrorReasons.NoCCData;
            }
            else if (!readCCDataFromDB)
            {
                return GlobalData.SevereErrorReasons.CannotConnectToDB;
            }
            else
            {
                return GlobalData.SevereErrorReasons.CannotConnectToCC;
            }
            // Reached only from the connected branch after the password matched.
            return null;
        }
        /// <summary>
        /// Keeps the input length: each char that is not an ASCII letter or digit becomes a space,
        /// so "a-b" gives "a b". The (byte) cast keeps only the low eight bits of the char for the
        /// table lookup. Unlike the byte overload, a zero char does not stop the scan; it becomes a
        /// space and the rest is still read.
        /// </summary>
        public static string RemoveInvalidChars(string input)
        {
            string ret = "";
            for (int i = 0; i < input.Length; ++i)
            {
                if (!arrayValidChars[(byte)input[i]])
                    ret += ' ';
                else
                    ret += input[i];
            }
            return ret;
        }
        /// <summary>
        /// This reads at most length bytes from offset, so they must lie within buffer. A zero byte is
        /// written as one space and then ends the scan, so "AB\0CD" gives "AB ". Any byte other
        /// than an ASCII letter or digit becomes a space.
        /// </summary>
        public static string RemoveInvalidChars(byte[] buffer, int offset, int length)
        {
            string ret = "";
            for (int i = offset; i < offset + length; ++i)
            {
                // A byte can only be 0 to 255, which is exactly the table's range, so this lookup
                // cannot fall outside it.
                if (!arrayValidChars[buffer[i]])
                    ret += ' ';
                else
                    ret += System.Convert.ToChar(buffer[i]);
                if (buffer[i] == 0)
                    break;
            }
            return ret;
        }

        /// <summary>
        /// One entry per byte value 0 to 255, indexed by the value itself; only the digits 48-57
        /// and the letters 65-90 and 97-122 are true. Both RemoveInvalidChars overloads depend on
        /// all 256 entries being present, and since the field is not readonly, writing to an entry
        /// changes what both overloads let through.
        /// </summary>
        static bool[] arrayValidChars =  
        {
            false, // 0 (c string termination)
            false, // 1 
            false, // 2 
            false, // 3 
            false, // 4 
            false, // 5 
            false, // 6 
            false, // 7 
            false, // 8 
            false, // 9  HT
            false, // 10 NL
            false, // 11 VT
            false, // 12 NP
            false, // 13 CR
            false, // 14 SO
            false, // 15 SI
            false, // 16 DLE
            false, // 17 DC1
            false, // 18 DC2
            false, // 19 DC3
            false, // 20 DC4
            false, // 21 NAK
            false, // 22 SYN
            false, // 23 CTB
            false, // 24 CAN
            false, // 25 EM
            false, // 26 SUB
            false, // 27 ESC
            false, // 28 FS
            false, // 29 GS
            false, // 30 RS
            false, // 31 US
            false, // 32 <SP> 
            false, // 33 !
            false, // 34 "
            false, // 35 #
            false, // 36 $
            false, // 37 %
            false, // 38 &
            false, // 39 '
            false, // 40 (
            false, // 41 )
            false, // 42 *
            false, // 43 +
            false, // 44 ,
            false, // 45 -
            false, // 46 .
            false, // 47 /
            true, // 48 0
            true, // 49 1
            true, // 50 2
            true, // 51 3
            true, // 52 4
            true, // 53 5
            true, // 54 6
            true, // 55 7
            true, // 56 8
            true, // 57 9
            false, // 58 :
            false, // 59 ;
            false, // 60 <
            false, // 61 =
            false, // 62 >
            false, // 63 ?
            false, // 64 @
            true, // 65 A
            true, // 66 B
            true, // 67 C
            true, // 68 D
            true, // 69 E
            true, // 70 F
            true, // 71 G
            true, // 72 H
            true, // 73 I
            true, // 74 J
            true, // 75 K
            true, // 76 L
            true, // 77 M
            true, // 78 N
            true, // 79 O
            true, // 80 P
            true, // 81 Q
            true, // 82 R
            true, // 83 S
            true, // 84 T
            true, // 85 U
            true, // 86 V
            true, // 87 W
            true, // 88 X
            true, // 89 Y
            true, // 90 Z
            false, // 91 [
            false, // 92 \
            false, // 93 ]
            false, // 94 ^
            false, // 95 _
            false, // 96 `
            true, // 97 a
            true, // 98 b
            true, // 99 c
            true, // 100 d
            true, // 101 e
            true, // 102 f
            true, // 103 g
            true, // 104 h
            true, // 105 i
            true, // 106 j
            true, // 107 k
            true, // 108 l
            true, // 109 m
            true, // 110 n
            true, // 111 o
            true, // 112 p
            true, // 113 q
            true, // 114 r
            true, // 115 s
            true, // 116 t
            true, // 117 u
            true, // 118 v
            true, // 119 w
            true, // 120 x
            true, // 121 y
            true, // 122 z
            false, // 123 {
            false, // 124 |
            false, // 125 }
            false, // 126 ~
            false, // 127 DEL
            false, // 128 €
            false, // 129 ?
            false, // 130 ‚
            false, // 131 ƒ
            false, // 132 „
            false, // 133 …
            false, // 134 †
            false, // 135 ‡
            false, // 136 ˆ
            false, // 137 ‰
            false, // 138 Š
            false, // 139 ‹
            false, // 140 Œ
            false, // 141 ?
            false, // 142 Ž
            false, // 143 ?
            false, // 144 ?
            false, // 145 ‘
            false, // 146 ’
            false, // 147 “
            false, // 148 ”
            false, // 149 •
            false, // 150 –
            false, // 151 —
            false, // 152 ˜
            false, // 153 ™
            false, // 154 š
            false, // 155 ›
            false, // 156 œ
            false, // 157 ?
            false, // 158 ž
            false, // 159 Ÿ
            false, // 160     NBSP
            false, // 161 ¡
            false, // 162 ¢
            false, // 163 £
            false, // 164 ¤
            false, // 165 ¥
            false, // 166 ¦
            false, // 167 §
            false, // 168 ¨
            false, // 169 ©
            false, // 170 ª
            false, // 171 «
            false, // 172 ¬
            false, // 173 SHY
            false, // 174 ®
            false, // 175 ¯
            false, // 176 °
            false, // 177 ±
            false, // 178 ²
            false, // 179 ³
            false, // 180 ´
            false, // 181 µ
            false, // 182 ¶
            false, // 183 ·
            false, // 184 ¸
            false, // 185 ¹
            false, // 186 º
            false, // 187 »
            false, // 188 ¼
            false, // 189 ½
            false, // 190 ¾
            false, // 191 ¿
            false, // 192 À
            false, // 193 Á
            false, // 194 Â
            false, // 195 Ã
            false, // 196 Ä
            false, // 197 Å
            false, // 198 Æ
            false, // 199 Ç
            false, // 200 È
            false, // 201 É
            false, // 202 Ê
            false, // 203 Ë
            false, // 204 Ì
            false, // 205 Í
            false, // 206 Î
            false, // 207 Ï
            false, // 208 Ð
            false, // 209 Ñ
            false, // 210 Ò
            false, // 211 Ó
            false, // 212 Ô
            false, // 213 Õ
            false, // 214 Ö
            false, // 215 ×
            false, // 216 Ø
            false, // 217 Ù
            false, // 218 Ú
            false, // 219 Û
            false, // 220 Ü
            false, // 221 Ý
            false, // 222 Þ
            false, // 223 ß
            false, // 224 à
            false, // 225 á
            false, // 226 â
            false, // 227 ã
            false, // 228 ä
            false, // 229 å
            false, // 230 æ
            false, // 231 ç
            false, // 232 è
            false, // 233 é
            false, // 234 ê
            false, // 235 ë
            false, // 236 ì
            false, // 237 í
            false, // 238 î
            false, // 239 ï
            false, // 240 π
            false, // 241 ñ
            false, // 242 ò
            false, // 243 ó
            false, // 244 ô
            false, // 245 ?
            false, // 246 ö
            false, // 247 ÷
            false, // 248 ø
            false, // 249 ù
            false, // 250 ú
            false, // 251 û
            false, // 252 ü
            false, // 253 ý
            false, // 254 þ
            false // 255 ÿ (max for buffer support when converting to char for appsvr blob data.
            };
        #endregion
    }
}
