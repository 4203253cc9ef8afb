/*
 * Parses the main call block of a real-time binary feed into BinaryCallData records and renders
 * them as XML. ReadFromStream reads a byte-length-prefixed run of records in a fixed field order.
 * GetRealTimeXml then writes one RTCall element per index, resolving skillset and agent names
 * through RealTimeSkillset and RealTimeLoggedInAgent. Other classes reuse the same list through
 * GetCallDataById and GetCallTypeXml, keyed by accessId and vbId, so this object must be filled
 * before those lookups. Call types map to short text codes; unknown values are written as CCV and
 * logged.
 */
using System;
using System.Collections;
using System.Xml;
using System.Configuration.Install;

namespace CCRSAppSvr {
	//--------------------------------------------------------------------------
	/// <summary>
	/// Contains RealTime package 1 call info
	/// </summary>
	public class RealTimeCall {

		/// <summary>
		/// Element and attribute names for the RTCall output; TimeFirstAns and the flag attributes
		/// are written only when they apply.
		/// </summary>
		const   string mainCallTag             = "RTCall";
		const	string delayAnsTimeTag         = "DelayAnsStartTime";
		const	string timeInSystemAttrib      = "TimeInSystem";
		const	string timeFirstAnsAttrib      = "TimeFirstAns";
		const	string primaryAlertAttrib      = "PrimaryAlert";
		const	string secondaryAlertAttrib    = "SecondaryAlert";
		const	string overflowedAttrib        = "Overflowed";
		const	string clidDnisRuleAppliedAttrib = "CLIDDNISRuleApplied";

		const    int        maxNumCallAttributes = 6;

		//
		// Struct read from TelSim/RealTime package 1 call info
		public struct BinaryCallData {
			public	ushort						accessId;
			public	int							vbId;
			public	ushort						physicalLine;
			public	ushort						targetLine;
			public	bool						isAcdLine;
			public	GlobalData.rtCallType		callType;			// call type (from server)
			public	DateTime					timeInSystem;
			public	string						clid;
			public	string						dnis;
			public	bool						clidDnisRuleApplied;
			public	DateTime					timeFirstAnswered;
			public	bool						primaryAlert;
			public	bool						secondaryAlert;
			public	bool						overflowed;
			public	byte						priority;
			public	bool						browserActive;
			public	bool						answered;
			public	ushort						skillsetId;
			public  ushort						prevSkillsetId;
			public	string						connectedDn1;		// dns related to this call
			public  GlobalData.rtDNType			dnType1;			// dn types corresponding to above dns (primary)
			public	string						connectedDn2;		
			public  GlobalData.rtDNType			dnType2;			// dn types corresponding to above dns (secondary)
			public	ushort						agentId1;			// agent linked to this call
			public	ushort						agentId2;			// another agent linked to this call
			public	bool						active;
			public	DateTime					activeStartTime;
			public	bool						delayAns;
			public	DateTime					delayAnsStartTime;
		}

		/// <summary>
		/// Boxed BinaryCallData values in stream order. The index used by GetRealTimeXml and the
		/// lookups by accessId and vbId all read this list, and only ReadFromStream appends to it.
		/// </summary>
		ArrayList				callData = new ArrayList(); // contains an array of BinaryCallData
		static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(RealTimeCall));


		//----------------------------------------------------------------------
		public RealTimeCall() {
		}

		//----------------------------------------------------------------------
		public bool ReadFromStream(ref EndianMemoryStream stream) {
			byte[]    lpBuf   = new byte[256];
			int       numBytesRead;

			// Unlike the agent blocks, this prefix is a byte length rather than a record count.
			// The prefix's own bytes are not included in totalBytesRead or in the check against
			// loadLength.
			int       loadLength = stream.ReadInt32( lpBuf, 0, out numBytesRead );
			if ( loadLength == 0 )
				return( true );
			int totalBytesRead = 0;

			int i=0;
			BinaryCallData data;

			// The length is checked only between records, so a length that does not end on a
			// record boundary is overrun. For example, with two 60-byte records and loadLength
			// 100, both records are read, the tally ends at 120 and the check below fails. The
			// loop also stops when fewer than two bytes remain.
			while (totalBytesRead < loadLength && stream.Position < stream.Length-1) {
				data = new BinaryCallData();

				data.accessId		    = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.vbId		        = stream.ReadInt32( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.physicalLine	    = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.targetLine	        = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.isAcdLine		    = Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				// call type sent over as an int
				data.callType		    = (GlobalData.rtCallType)stream.ReadInt32( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.timeInSystem		= stream.ReadTimeT( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.clid				= stream.ReadString( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.dnis				= stream.ReadString( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				// Single-byte flag: any nonzero byte becomes true, and one byte is added by hand
				// because ReadByte reports no count.
				data.clidDnisRuleApplied= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.timeFirstAnswered	= stream.ReadTimeT( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.primaryAlert		= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.secondaryAlert		= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.overflowed			= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.priority			= (byte)stream.ReadByte();
				totalBytesRead += 1;
				data.browserActive		= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.answered			= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.skillsetId		    = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.prevSkillsetId	    = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.connectedDn1		= stream.ReadString( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.dnType1			= (GlobalData.rtDNType)stream.ReadInt32( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.connectedDn2		= stream.ReadString( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.dnType2			= (GlobalData.rtDNType)stream.ReadInt32( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.agentId1		    = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.agentId2		    = stream.ReadUInt16( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.active				= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.activeStartTime	= stream.ReadTimeT( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;
				data.delayAns			= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.delayAnsStartTime	= stream.ReadTimeT( lpBuf, 0, out numBytesRead );
				totalBytesRead += numBytesRead;

			   // add the element to the array
			   callData.Add( data );

			   i++;
		   } // end while



			// An exact match is required, so both a short stream and an overrun fail; the records
			// read so far remain in callData in either case.
			if ( totalBytesRead != loadLength ) {
				log.Error("[20041202113807] Invalid data read size, " + totalBytesRead + " - should have read " +  loadLength );
				return( false );
			}

			log.Debug("[20041202114059] Call found "  + callData.Count + " calls in "+  totalBytesRead + " bytes" );

			return( true );
		}

		//----------------------------------------------------------------------
		public int Count {
			get {
				return callData.Count;
			}
		}

		//----------------------------------------------------------------------
		public bool GetRealTimeXml(int index, ref RealTimeLoggedInAgent agents, RealTimeSkillset skillsets, XmlTextWriter xmlText) {
			// index must be from 0 to Count - 1; outside that range ArrayList throws
			// ArgumentOutOfRangeException.
			BinaryCallData data = (BinaryCallData)callData[index];
			
			// Opens RTCall with its attributes; everything written after this is a child of it
			// until the WriteEndElement at the end.
			if ( !GetOuterCallTagXml( data.timeInSystem, data.timeFirstAnswered, data.primaryAlert, data.secondaryAlert, data.overflowed, data.clidDnisRuleApplied, xmlText ) ) {
				log.Error("[20041202113808] GetRealTimeXml could not get the outer xml tag");
				return( false );
			}

			NameIdData nameId = new NameIdData();

			// skillset name
			if ( data.skillsetId > 0 ) {
				nameId.Initialize(data.skillsetId, skillsets.GetSkillsetNameById( data.skillsetId ), NameIdData._enNameIdType.SkillSet);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );
			}

			// Connected DN & its type
			if ( data.connectedDn1.Length > 0 && data.dnType1 != GlobalData.rtDNType.enDNTypeUnused && data.dnType1 != GlobalData.rtDNType.enDNTypeMAX ) {
				// Written only when the DN is non-empty and its type is neither unused nor the MAX
				// bound; the DN type value goes out as the id and the DN string as the name.
				nameId.Initialize((int)data.dnType1, data.connectedDn1, NameIdData._enNameIdType.DNInfo);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );
			}

			if ( data.connectedDn2.Length > 0 && data.dnType2 != GlobalData.rtDNType.enDNTypeUnused && data.dnType2 != GlobalData.rtDNType.enDNTypeMAX ) {
				nameId.Initialize((int)data.dnType2, data.connectedDn2, NameIdData._enNameIdType.DNInfo);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );
			}

			// Physical line
			xmlText.WriteElementString( "PhysicalLine", data.physicalLine.ToString() );
			// For example, physical 5 with target 7 writes both elements, while target 0 or 5
			// writes only PhysicalLine.
			if ( data.targetLine > 0 && data.targetLine != data.physicalLine ) {
				xmlText.WriteElementString( "TargetLine", data.targetLine.ToString() );
			}

			// Call type
			if ( GetCallTypeXml( "Type", ref data, xmlText ) == false ) {
				log.Error("[20041202113809] GetRealTimeXml call to GetRealTimeXml failed");
				return( false );
			}

			// Agent Names
			if ( data.agentId1 > 0 ) {
				// An agent id of zero produces no element; a nonzero id is written with whatever
				// name RealTimeLoggedInAgent returns for it.
				nameId.Initialize(data.agentId1, agents.GetAgentNameById( data.agentId1 ), NameIdData._enNameIdType.CallAgent);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );
			}
		

			if ( data.agentId2 > 0 ) {
				nameId.Initialize(data.agentId2, agents.GetAgentNameById( data.agentId2 ), NameIdData._enNameIdType.CallAgent);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );
			}

			// priority
			if ( data.skillsetId > 0 )
				xmlText.WriteElementString( "Priority", data.priority.ToString() );
			
			// CLID
			if ( data.clid.Length > 0 ) 
				xmlText.WriteElementString( "CLID", data.clid );
			
			// DNIS
			if ( data.dnis.Length > 0 ) 
				xmlText.WriteElementString( "DNIS", data.dnis );

			// Previous skillsetname
			if ( data.prevSkillsetId > 0 ) {
				// Tagged as PrevSkillSet so it stays distinct from the current skillset written
				// near the top of the element.
				nameId.Initialize(data.prevSkillsetId, skillsets.GetSkillsetNameById( data.prevSkillsetId ), NameIdData._enNameIdType.PrevSkillSet);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );
			}

			// activity
			if ( GetActivityXml( data.active, data.activeStartTime, xmlText ) == false ) {
				log.Error("[20041202113810] GetRealTimeXml call to GetActivityXml failed");
				return( false );
			}

			// delay ans
			if ( data.delayAns ) 
				xmlText.WriteElementString( delayAnsTimeTag, data.delayAnsStartTime.ToString("s") );

			// Closes the RTCall element opened by GetOuterCallTagXml.
			xmlText.WriteEndElement();

			return( true );
		}


		//----------------------------------------------------------------------
		private bool GetActivityXml(bool active, DateTime startTime, XmlTextWriter xmlText) {
			// Writes an empty Activity element with Active as 1 or 0 and the start time in the
			// sortable "s" pattern; there is no path that returns false.
			xmlText.WriteStartElement( "Activity" );	// main tag
			if ( active )
				xmlText.WriteAttributeString( "Active", "1" );
			else
				xmlText.WriteAttributeString( "Active", "0" );
			xmlText.WriteAttributeString( "StartTime", startTime.ToString("s") );
			xmlText.WriteEndElement();

			return( true );
		}


		//----------------------------------------------------------------------
		private bool GetOuterCallTagXml(DateTime timeIn, DateTime timeAnswered, bool primaryAlert, bool secondaryAlert, bool overflowed, bool clidDnisRuleApplied, XmlTextWriter xmlText) {
			// was it answered?
			bool answered = timeAnswered.Year <= 1970 ? false : true;

			// The start tag is left open for GetRealTimeXml to fill and close. An answer time in
			// 1970 or earlier counts as not answered, and TimeFirstAns is then left out. The
			// alert, rule and overflow flags appear only when set, always as "1".
			xmlText.WriteStartElement( mainCallTag );	// main tag
			xmlText.WriteAttributeString( timeInSystemAttrib, timeIn.ToString("s") );
			if ( answered )
				xmlText.WriteAttributeString( timeFirstAnsAttrib, timeAnswered.ToString("s") );
			if ( primaryAlert )
				xmlText.WriteAttributeString( primaryAlertAttrib, "1" );
			if ( secondaryAlert )
				xmlText.WriteAttributeString( secondaryAlertAttrib, "1" );
			if ( clidDnisRuleApplied )
				xmlText.WriteAttributeString( clidDnisRuleAppliedAttrib, "1" );
			if ( overflowed )
				xmlText.WriteAttributeString( overflowedAttrib, "1" );

			return( true );
		}

		//----------------------------------------------------------------------
		public bool GetCallDataById(ushort accessId, int vbId, out BinaryCallData call) {
			// Preset so the out parameter holds a default record when nothing matches.
			call = new BinaryCallData();

			// Linear scan that returns a copy of the first record whose accessId and vbId both
			// match.
			for ( int i=0; i < callData.Count; i++ ) {
				BinaryCallData data = (BinaryCallData)callData[i];

				if ( data.accessId == accessId && data.vbId == vbId ) {
					call = data;
					return( true );
				}
			}
			return( false );
		}

		//----------------------------------------------------------------------
		private GlobalData.rtCallType GetCallTypeById(ushort accessId, int vbId) {

			for ( int i=0; i < callData.Count; i++ ) {
				BinaryCallData data = (BinaryCallData)callData[i];

				if ( data.accessId == accessId && data.vbId == vbId ) {
					return( data.callType );
				}
			}
			// A call that is not found yields eCallTypeUnused, which has no case in
			// GetCallTypeByIdXml, so it is written as CCV with an error logged.
			return( GlobalData.rtCallType.eCallTypeUnused );
		}

		//----------------------------------------------------------------------
		public bool GetCallTypeByIdXml(ushort accessId, int vbId, XmlTextWriter xmlText) {

			GlobalData.rtCallType	type = GetCallTypeById( accessId, vbId );

			// Each listed type writes one CallType element with a short code. Anything else falls
			// back to CCV and is logged, and the method still returns true.
			switch ( type ) {
				case GlobalData.rtCallType.eCallTypeCCD:
					xmlText.WriteElementString( "CallType", "CCD" );
					break;
				case GlobalData.rtCallType.eCallTypeCCV:
					xmlText.WriteElementString( "CallType", "CCV" );
					break;
				case GlobalData.rtCallType.eCallTypeCCVD :
					xmlText.WriteElementString( "CallType", "CCVD" );
					break;
				case GlobalData.rtCallType.eCallTypeInc :
					xmlText.WriteElementString( "CallType", "Inc" );
					break;
				case GlobalData.rtCallType.eCallTypeIntGen :
					xmlText.WriteElementString( "CallType", "Internal" );
					break;
				case GlobalData.rtCallType.eCallTypeIntIn:
					xmlText.WriteElementString("CallType", "IntIn");
					break;
				case GlobalData.rtCallType.eCallTypeIntOut:
					xmlText.WriteElementString("CallType", "IntOut");
					break;
				case GlobalData.rtCallType.eCallTypeOut :
					xmlText.WriteElementString( "CallType", "Out" );
					break;
				default:
					xmlText.WriteElementString( "CallType", "CCV" );
					log.Error("[20041202113811] GetCallTypeByIdXml found invalid call type (" + type.ToString() + ")");
					break;
			}

			return( true );
			
		}
	
		//----------------------------------------------------------------------
		public bool GetCallTypeXml(string callTypeTag, ref BinaryCallData call, XmlTextWriter xmlText) {

			// Uses the same mapping as GetCallTypeByIdXml, but reads the type from a record
			// already in hand and writes it under the caller's element name, such as "Type".
			// Unknown values write CCV, log an error and still return true.
			switch ( call.callType ) {
				case GlobalData.rtCallType.eCallTypeCCD:
					xmlText.WriteElementString( callTypeTag, "CCD" );
					break;
				case GlobalData.rtCallType.eCallTypeCCV:
					xmlText.WriteElementString( callTypeTag, "CCV" );
					break;
				case GlobalData.rtCallType.eCallTypeCCVD :
					xmlText.WriteElementString( callTypeTag, "CCVD" );
					break;
				case GlobalData.rtCallType.eCallTypeInc :
					xmlText.WriteElementString( callTypeTag, "Inc" );
					break;
				case GlobalData.rtCallType.eCallTypeIntGen :
					xmlText.WriteElementString( callTypeTag, "Internal" );
					break;
				case GlobalData.rtCallType.eCallTypeIntIn:
					xmlText.WriteElementString(callTypeTag, "IntIn");
					break;
				case GlobalData.rtCallType.eCallTypeIntOut:
					xmlText.WriteElementString(callTypeTag, "IntOut");
					break;
				case GlobalData.rtCallType.eCallTypeOut :
					xmlText.WriteElementString( callTypeTag, "Out" );
					break;
				default:
					xmlText.WriteElementString( callTypeTag, "CCV" );
					log.Error("[20041202113812] GetCallTypeByIdXml found invalid call type (" + call.callType.ToString() + ")");
					break;
			}

			return( true );
			
		}
	
	} // end of class
} // end namespace
