using System;

namespace CCRSAppSvr
{
	/// <summary>
	/// Codes stored in the call_conn columns and blobs, as the historical report reads them. Each
	/// value is the code of the matching GlobalData enum, which the call center writes; the
	/// readers narrow the stored value to a byte before comparing.
	/// </summary>
	public class GlobalDefs
	{
		/// <summary>
		/// call_conn.call_type; the codes of GlobalData.rtCallType. eCallTypeIntGen (8) has no
		/// member here, as the historical report writes no call type for it.
		/// </summary>
		public enum eTriggerType
		{
			kDirect		= (int)GlobalData.rtCallType.eCallTypeCCV,
			kHTTP		= (int)GlobalData.rtCallType.eCallTypeCCD,
			kBoth		= (int)GlobalData.rtCallType.eCallTypeCCVD,
			kIncoming	= (int)GlobalData.rtCallType.eCallTypeInc,
			kOutgoing	= (int)GlobalData.rtCallType.eCallTypeOut,
			kIntraIn	= (int)GlobalData.rtCallType.eCallTypeIntIn,
			kIntraOut	= (int)GlobalData.rtCallType.eCallTypeIntOut
		};

		/// <summary>
		/// call_conn.dev_type; the codes of GlobalData.ccrsDeviceType.
		/// </summary>
		public enum eConnDeviceType
		{
			kDeviceType_Agent		= (int)GlobalData.ccrsDeviceType.enDevTypeAgnt,
			kDeviceType_SS			= (int)GlobalData.ccrsDeviceType.enDevTypeSS,
			kDeviceType_VM			= (int)GlobalData.ccrsDeviceType.enDevTypeVM,
			kDeviceType_CCR			= (int)GlobalData.ccrsDeviceType.enDevTypeCCR,
			kDeviceType_AA			= (int)GlobalData.ccrsDeviceType.enDevTypeAA,
			kDeviceType_Operator	= (int)GlobalData.ccrsDeviceType.enDevTypeOper,
			kDeviceType_External	= (int)GlobalData.ccrsDeviceType.enDevTypeExtn,
			kDeviceType_NonAgentSet	= (int)GlobalData.ccrsDeviceType.enDevTypeNonAgntSet
		};

		/// <summary>
		/// call_conn.reason; the codes of GlobalData.ccrsCallConnReason.
		/// </summary>
		public enum eConnectionReason
		{
			kDirectCall				= (int)GlobalData.ccrsCallConnReason.enReasonDirectCall,
			kRoutingStep			= (int)GlobalData.ccrsCallConnReason.enReasonRtgStep,
			kSS_ToMailBox			= (int)GlobalData.ccrsCallConnReason.enReasonSSTransToMbx,
			kSS_ToDN				= (int)GlobalData.ccrsCallConnReason.enReasonSSTransToDN,
			kSS_ToExternal			= (int)GlobalData.ccrsCallConnReason.enReasonSSTransToExt,
			kSS_ToOperator			= (int)GlobalData.ccrsCallConnReason.enReasonSSTransToOp,
			kSS_ToAA				= (int)GlobalData.ccrsCallConnReason.enReasonSSTransToAA,
			kSS_ToCCR				= (int)GlobalData.ccrsCallConnReason.enReasonSSTransToCCR,
			kSSDisconnect			= (int)GlobalData.ccrsCallConnReason.enReasonSSDisc,
			kOverflow_Timeout		= (int)GlobalData.ccrsCallConnReason.enReasonOverflow,
			kManualTransfer			= (int)GlobalData.ccrsCallConnReason.enReasonManTrans,
			kCallerInput			= (int)GlobalData.ccrsCallConnReason.enReasonCallerInputRule,
			kCLIDDNIS				= (int)GlobalData.ccrsCallConnReason.enReasonCLIDDNISRule,
			kConference				= (int)GlobalData.ccrsCallConnReason.enReasonConf,
			kCallForwardAll			= (int)GlobalData.ccrsCallConnReason.enReasonCFAC,
			kCallForwardNoAnswer	= (int)GlobalData.ccrsCallConnReason.enReasonCFNA,
			kCallForwardBusy		= (int)GlobalData.ccrsCallConnReason.enReasonCFB,
			kAnswerDN				= (int)GlobalData.ccrsCallConnReason.enReasonAnsDN,
			kDND					= (int)GlobalData.ccrsCallConnReason.enReasonDND
		};

		/// <summary>
		/// The routing table in a skill-set blob entry; the codes of GlobalData.ccrsRtgTblType
		/// (not rtRoutingTable, whose 2 is the 24-hour table).
		/// </summary>
		public enum eCurrentRoutingTable
		{
			DayTable		= (int)GlobalData.ccrsRtgTblType.enRtgTblDay,
			NightTable		= (int)GlobalData.ccrsRtgTblType.enRtgTblNight,
			HolidayTable	= (int)GlobalData.ccrsRtgTblType.enRtgTblHoliday
		};

		/// <summary>
		/// The reason in a skill-set priority blob entry; the codes of
		/// GlobalData.AcdCallSetPriorityReason, where the CLID/DNIS rule is 1 and the caller input
		/// rule 2.
		/// </summary>
		public enum eSSPriorityReason
		{
			kOriginalValue		= (int)GlobalData.AcdCallSetPriorityReason.enSetPriorityByOriginalValue,
			kCLIDDNIS			= (int)GlobalData.AcdCallSetPriorityReason.enSetPriorityByCLIDDNISRule,
			kCallerInput		= (int)GlobalData.AcdCallSetPriorityReason.enSetPriorityByCallerInputRule,
			kOverflowTimeAlert	= (int)GlobalData.AcdCallSetPriorityReason.enSetPriorityByOverflowRule
		};
	}
}
