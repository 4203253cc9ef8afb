/*
 * Writes one call connection's fields as sibling XML elements inside whatever element the caller
 * has already opened. The fields are a braced Id, DN details through NameIdData, a Time span, then
 * CallType, DevType and Reason texts chosen from byte codes. OutputData does not open or close an
 * element itself. Unknown codes are logged and written as empty elements, so the sequence of
 * element names stays the same.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class HistoricalCallConnData
	{
		/// <summary>
		/// Element name and text values for the device-type element; the SS and VM texts are
		/// literals in OutputData instead.
		/// </summary>
		private const string	c_strDevTypeTag		= "DevType";
		private const string	c_strDevTypeAgnt	= "Agnt";
		private const string	c_strDevTypeCCR		= "CCR";
		private const string	c_strDevTypeAA		= "AA";
		private const string	c_strDevTypeOper	= "Oper";
		private const string	c_strDevTypeExternal	= "External";
		private const string	c_strDevTypeNonAgentSet	= "NonAgntSet";


		/// <summary>
		/// Text written in the Reason element for each connection-reason code; a few reasons use
		/// literals in the switch instead.
		/// </summary>
		private const string	c_strReasonDirectCall	= "DirectCall";
		private const string	c_strReasonSSTransToMbx	= "SSTransToMbx";
		private const string	c_strReasonSSTransToDN	= "SSTransToDN";
		private const string	c_strReasonSSTransToExt	= "SSTransToExt";
		private const string	c_strReasonSSTransToOp	= "SSTransToOp";
		private const string	c_strReasonSSTransToAA	= "SSTransToAA";
		private const string	c_strReasonSSTransToCCR	= "SSTransToCCR";
		private const string	c_strReasonSSDisc		= "SSDisc";
		private const string	c_strReasonOverflow		= "Overflow";
		private const string	c_strReasonManTrans		= "ManTrans";
		private const string	c_strReasonConf			= "Conf";
		private const string	c_strReasonCFAC			= "CFAC";
		private const string	c_strReasonCFNA			= "CFNA";
		private const string	c_strReasonCFB			= "CFB";
		private const string	c_strReasonAnsDN		= "AnsDN";
		private const string	c_strReasonDND			= "DND";

		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalCallConnData)); 



		private string			m_guidCallId;


		public HistoricalCallConnData()
		{
			m_guidCallId		=	"";
		}


		public bool Initialize( string guidCallId )
		{
			// Rejects both null and empty ids, logs the error and leaves the stored id unchanged.
			if( guidCallId == null || guidCallId == "" )
			{
				log.Error( "[200303061514] CRptCallConnection::Initialize Invalid Id" );
				return false;
			}

			m_guidCallId		=	guidCallId;

			return true;
		}
			

		/// <summary>
		/// Returns false only when the DN or time-span output fails, leaving in place any elements
		/// already written. Unknown call type, device type or reason codes still end with true.
		/// </summary>
		public bool OutputData( XmlTextWriter xmlText, string connGuid, 
			string dn, byte dnType, string connStart, string connEnd, 
			byte callType, byte devType, byte connReason )
		{
			NameIdData			nameIdData = new NameIdData();

			// Braces are added here, so a connGuid of abc becomes {abc}; an id that already has
			// braces would get a second pair.
			xmlText.WriteElementString( "Id", "{" + connGuid + "}" );

			// The DN type byte is widened to int and passed with the DN string; the shape of the
			// XML NameIdData writes for them is decided there.
			nameIdData.Initialize( (int)dnType, dn, NameIdData._enNameIdType.DNInfo );
			if( ! nameIdData.OutputData( xmlText ) )
			{
				return false;
			}

			// Time
			if( !XMLTimeSpanElement.OutputXML( xmlText, "Time", connStart, connEnd ) )
			{
				return false;
			}

			// Call Type
			switch( callType )
			{
				// callType is matched against eTriggerType values cast to byte. Every case,
				// including the default, writes exactly one CallType element.
				case (byte)GlobalDefs.eTriggerType.kDirect:
					xmlText.WriteElementString("CallType", "CCV");
					break;
				case (byte)GlobalDefs.eTriggerType.kHTTP:
					xmlText.WriteElementString("CallType", "CCD");
					break;
				case (byte)GlobalDefs.eTriggerType.kBoth:
					xmlText.WriteElementString("CallType", "CCVD");
					break;
				case (byte)GlobalDefs.eTriggerType.kIncoming:
					xmlText.WriteElementString("CallType", "Inc");
					break;
				case (byte)GlobalDefs.eTriggerType.kOutgoing:
					xmlText.WriteElementString("CallType", "Out");
					break;
				case (byte)GlobalDefs.eTriggerType.kIntraIn:
					xmlText.WriteElementString("CallType", "IntIn");
					break;
				case (byte)GlobalDefs.eTriggerType.kIntraOut:
					xmlText.WriteElementString("CallType", "IntOut");
					break;
				// An unlisted code is logged with its number and still produces an empty CallType
				// element, and processing goes on to the device type.
				default:
					log.Error( "[20050617093100] Unrecognized call type " + callType.ToString() );
					xmlText.WriteElementString("CallType", "");
					break;
			}

			// Device Type
			switch( devType )
			{
				// Most device texts come from the class constants, while SS and VM are written as
				// literal text; the element name is always DevType.
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_Agent:
					xmlText.WriteElementString( c_strDevTypeTag , c_strDevTypeAgnt );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_SS:
					xmlText.WriteElementString( c_strDevTypeTag, "SS" );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_VM:
					xmlText.WriteElementString( c_strDevTypeTag, "VM" );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_CCR:
					xmlText.WriteElementString( c_strDevTypeTag , c_strDevTypeCCR );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_AA:
					xmlText.WriteElementString( c_strDevTypeTag , c_strDevTypeAA );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_Operator:
					xmlText.WriteElementString( c_strDevTypeTag , c_strDevTypeOper );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_External:
					xmlText.WriteElementString( c_strDevTypeTag , c_strDevTypeExternal );
					break;
				case (byte)GlobalDefs.eConnDeviceType.kDeviceType_NonAgentSet:
					xmlText.WriteElementString( c_strDevTypeTag , c_strDevTypeNonAgentSet );
					break;
				// An unknown device byte is logged and an empty DevType is written; no failure is
				// returned.
				default:
					log.Error( "[20050617093200] Unrecognized device type " + devType.ToString() );
					xmlText.WriteElementString( c_strDevTypeTag, "");
					break;
			}

			// Connection Reason
			switch( connReason )
			{
				// Every connection-reason code writes exactly one Reason element; RtgStep,
				// CallerInputRule and CLIDDNISRule are literals rather than class constants.
				case (byte)GlobalDefs.eConnectionReason.kDirectCall:
					xmlText.WriteElementString( "Reason", c_strReasonDirectCall );
					break;
				case (byte)GlobalDefs.eConnectionReason.kRoutingStep:
					xmlText.WriteElementString( "Reason", "RtgStep" );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSS_ToMailBox:
					xmlText.WriteElementString( "Reason", c_strReasonSSTransToMbx );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSS_ToDN:
					xmlText.WriteElementString( "Reason", c_strReasonSSTransToDN );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSS_ToExternal:
					xmlText.WriteElementString( "Reason", c_strReasonSSTransToExt );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSS_ToOperator:
					xmlText.WriteElementString( "Reason", c_strReasonSSTransToOp );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSS_ToAA:
					xmlText.WriteElementString( "Reason", c_strReasonSSTransToAA );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSS_ToCCR:
					xmlText.WriteElementString( "Reason", c_strReasonSSTransToCCR );
					break;
				case (byte)GlobalDefs.eConnectionReason.kSSDisconnect:
					xmlText.WriteElementString( "Reason", c_strReasonSSDisc  );
					break;
				case (byte)GlobalDefs.eConnectionReason.kOverflow_Timeout:
					xmlText.WriteElementString( "Reason", c_strReasonOverflow );
					break;
				case (byte)GlobalDefs.eConnectionReason.kManualTransfer:
					xmlText.WriteElementString( "Reason", c_strReasonManTrans );
					break;
				// CallerInputRule and CLIDDNISRule are the same texts
				// HistoricalCallConnSkillSetPriorities writes for its matching priority reasons,
				// so both outputs use one wording for these rules.
				case (byte)GlobalDefs.eConnectionReason.kCallerInput:
					xmlText.WriteElementString( "Reason", "CallerInputRule"  );
					break;
				case (byte)GlobalDefs.eConnectionReason.kCLIDDNIS:
					xmlText.WriteElementString( "Reason", "CLIDDNISRule" );
					break;
				case (byte)GlobalDefs.eConnectionReason.kConference:
					xmlText.WriteElementString( "Reason", c_strReasonConf );
					break;
				case (byte)GlobalDefs.eConnectionReason.kCallForwardAll:
					xmlText.WriteElementString( "Reason", c_strReasonCFAC );
					break;
				case (byte)GlobalDefs.eConnectionReason.kCallForwardNoAnswer:
					xmlText.WriteElementString( "Reason", c_strReasonCFNA );
					break;
				case (byte)GlobalDefs.eConnectionReason.kCallForwardBusy:
					xmlText.WriteElementString( "Reason", c_strReasonCFB );
					break;
				case (byte)GlobalDefs.eConnectionReason.kAnswerDN:
					xmlText.WriteElementString( "Reason", c_strReasonAnsDN );
					break;
				case (byte)GlobalDefs.eConnectionReason.kDND:
					xmlText.WriteElementString( "Reason", c_strReasonDND );
					break;
				// An unknown reason byte is logged and an empty Reason element is written; the
				// method still returns true.
				default:
					log.Error( "[20050617093201] Unrecognized connection reason " + connReason.ToString() );
					xmlText.WriteElementString( "Reason", "");
					break;

			}

			// Reached whenever NameIdData and the time span succeeded, whatever the three codes
			// were.
			return true;
		}
	}
}
