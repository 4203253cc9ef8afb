/*
 * Decodes a length-prefixed binary block of real-time agent records from an EndianMemoryStream
 * into an array, then renders any record on request as an RTAgent XML fragment. ReadFromStream
 * must run first: it fills agentData, sets Count and empties the cached XML of each record it
 * fills. GetRealTimeXml builds a record's fragment once from the decoded fields, handing calls and
 * skillset logins to their own classes, and keeps it in that record's xml stream. Later calls for
 * the same index copy those cached bytes to the caller's writer. The private Get...Xml helpers
 * each write one optional element and choose from the supervisor and help states which elements
 * appear.
 */
using System;
using System.Xml;
using System.IO;

namespace CCRSAppSvr
{
	#region RealTimeLoggedInAgent
	public class RealTimeLoggedInAgent
	{
		public RealTimeLoggedInAgent() {}

		#region Private data

		/// <summary>
		/// Shared by every instance; messages carry a bracketed number so each log site can be told
		/// apart.
		/// </summary>
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(RealTimeLoggedInAgent));

		/// <summary>
		/// Element names and text values for the XML output; the helpers below are the only writers
		/// of these strings.
		/// </summary>
		private const string mainAgentTag = "RTAgent";
		private const string observeStatusTag = "ObserveStatus";
		private const string f905StatusTag = "F905Status";
		private const string f906StatusTag = "F906Status";
		private const string f905StateTag = "F905State";
		private const string f906StateTag = "F906State";
		private const string helpReqStateTag = "ReqState";

		/// <summary>
		/// Child element names inside the call statistics elements; the two answered-CC names are
		/// used under both PSTNCallStats and MMCCCallStats.
		/// </summary>
		private const string numOutPerDay = "NumOutgoingCallsPerDay";
		private const string numOutPerHour = "NumOutgoingCallsPerHour";
		private const string numAnsCCPerDay = "NumAnsCCCallsPerDay";
		private const string numAnsCCPerHour = "NumAnsCCCallsPerHour";
		private const string numAnsNonCCPerDay = "NumAnsNonCCCallsPerDay";
		private const string numAnsNonCCPerHour = "NumAnsNonCCCallsPerHour";

		private const string requestingValue = "Requesting";
		private const string beingHelpedValue = "BeingHelped";

		private const string supervisingValue = "Supervising";
		private const string viewingValue = "Viewing";
		private const string observingValue = "Observing";
		private const string monitoringValue = "Monitoring";
		private const string helpingValue = "Helping";

		private const string askedValue = "Asked";
		private const string notifiedValue = "Notified";
		private const string alertedValue = "Alerted";

		/// <summary>
		/// Text written in the Activity Type element, one per named AgentActivity member.
		/// </summary>
		private const string activityTypeWrap = "Wrap";
		private const string activityTypeIdle = "Idle";
		private const string activityTypeNotReady = "NotReady";
		private const string activityTypeNotAvail = "NotAvail";
		private const string activityTypeHeld = "Hold";
		private const string activityTypeOnCCCall = "CCCall";
		private const string activityTypeNonCCCall = "NonCCCall";
		private const string activityTypeRing = "Ring";
		private const string activityTypeOutCall = "OutCall";
		private const string activityTypeCCConf = "CCConf";
		private const string activityTypeNonCCConf = "NonCCConf";

		/// <summary>
		/// One decoded agent record in the order the stream supplies it, plus xml, the cached
		/// rendering built by GetRealTimeXml.
		/// </summary>
		private struct BinaryAgtData	
		{						
	    	public UInt16 agentId;
			public string agentName;
	    	public GlobalData.rtAgentType agentType;
	    	public AgentActivity agentActivity;
			public DateTime activityStartTime;

	    	public ObservedStatus observedStatus;
	    	public HelpReqActivity helpReqActivity;
	    	public SupervisorActivity supervisorActivity;
	    	public AgentCallStats agentCallStats;
			public RealTimeAgentCalls calls;

	    	public RealTimeAgentSkillsetLogins setLogins;
	    	public RealTimeAgentSkillsetLogins pcLogins;

			/// <summary>
			/// Emptied by ReadFromStream and filled lazily by GetRealTimeXml; zero length means the
			/// cache must be rebuilt.
			/// </summary>
			public UnmanagedMemoryStream xml;
		}	

		/// <summary>
		/// Read as a raw Int32 and cast, so a value outside the named members falls to the default
		/// branch of GetAgentActivityXml.
		/// </summary>
		private enum AgentActivity 
		{
			eAgentActIdle,
			eAgentActNotReady,
			eAgentActWrap,
			eAgentActRinging,
			eAgentActOnCCCall,
			eAgentActNonCCCall,
			eAgentNotAvailable,
			eAgentOutgoingCall,
			eAgentActCallHeld,
			eAgentActCCConference,
			eAgentActNonCCConference,
			eAgentActMAX=0xfffffff
		}

		/// <summary>
		/// beingObserved comes from one byte, where any nonzero value means true.
		/// </summary>
		private struct ObservedStatus 
		{
			public bool beingObserved;
			public DateTime startTime;
			public UInt16 supervisorId;
		}

		private struct HelpReqActivity 
		{
			public HelpReqState state;
			public DateTime    startTime; // startTime is meaningless when state == enHelpReqStateNoRequest
		}

		/// <summary>
		/// Decoded from a raw Int32; GetHelpReqXml treats every state other than NoRequest and
		/// BeingHelp as Requesting.
		/// </summary>
		private enum HelpReqState 
		{
			enHelpReqStateNoRequest,
			enHelpReqStateRequesting,
			enHelpReqStateBeingHelp,
			enHelpReqStateMAX=0xfffffff // Force 32-bit int
		}

		/// <summary>
		/// Decoded as one capability byte followed by the F905 and F906 state and time pairs, in
		/// that order.
		/// </summary>
		private struct SupervisorActivity 
		{
			public Boolean 		hasSupervisorCapability;
			public F905Status	f905Status;
			public F906Status	f906Status;
		}

		private struct F905Status 
		{
			public F905SupervisorState 	state;
			public DateTime				startTime; // startTime is meaningless when state == enF905StateUnused
		}

		/// <summary>
		/// Any value outside the named members is written as Helping by GetF905StatusXml.
		/// </summary>
		private enum F905SupervisorState 
		{
			enF905StateUnused,
			enF905StateSupervising,
			enF905StateViewingAgent,
			enF905StateObservingAgent,
			enF905StateMonitoringCall,
			enF905StateHelping,
			enF905StateMAX=0xfffffff
		}

		private struct F906Status 
		{
			public F906SupervisorState 	state;
			public DateTime			   	startTime; // startTime is meaningless when state == enF906StateNoHelp
		}

		/// <summary>
		/// Any value outside the named members is written as Helping by GetF906StatusXml; NoHelp
		/// suppresses the F906Status element.
		/// </summary>
		private enum F906SupervisorState 
		{
			enF906StateNoHelp,
			enF906StateViewing,
			enF906StateHelping,
			enF906StateAsked,
			enF906StateAlerted,
			enF906StateNotified,
			enF906StateMAX=0xfffffff
		}

		/// <summary>
		/// Eight UInt16 counters decoded in field order; the MMCC pair is written under its own
		/// element, apart from the others.
		/// </summary>
		private struct AgentCallStats 
		{
			public UInt16 usNumOutgoingCallsPerDay;
			public UInt16 usNumOutgoingCallsPerHour;
			public UInt16 usNumAnsPSTNCCCallsPerDay;
			public UInt16 usNumAnsPSTNCCCallsPerHour;
			public UInt16 usNumAnsMMCCCallsPerDay;
			public UInt16 usNumAnsMMCCCallsPerHour;
			public UInt16 usNumAnsNonCCCallsPerDay;
			public UInt16 usNumAnsNonCCCallsPerHour;
		}

		#endregion

		/// <summary>
		/// Starts with room for 250 records and grows by 10 whenever a read needs more; slots past
		/// Count keep data from earlier reads.
		/// </summary>
		BinaryAgtData [] agentData = new BinaryAgtData[250]; // Initial data
		/// <summary>
		/// Number of valid leading slots in agentData; reset to zero at the start of every read.
		/// </summary>
		private int agentDataCount = 0;

		/// <summary>
		/// Returns false when a sub-read fails or when the bytes consumed differ from the length
		/// prefix. Either way agentDataCount holds the records counted so far.
		/// </summary>
		public bool ReadFromStream(ref EndianMemoryStream stream)
		{
			byte [] buffer = new byte[256];
			int intSize;

			// The Int32 length prefix gives the byte count of the records that follow; the prefix
			// itself is not counted in intRead.
			int dataLen = stream.ReadInt32(buffer, 0, out intSize), intRead = 0;

			agentDataCount = 0;
			// An empty block is a successful read with Count zero; earlier slots and their cached
			// XML are left in place.
			if (dataLen == 0)
				return true;

			// Loop ends when the byte count in the length prefix is reached or the stream has no
			// bytes left. A short stream leaves intRead below dataLen, and the check after the
			// loop then fails the read.
			while (intRead < dataLen && stream.Position < stream.Length) // less than the total byte count
			{
				// Resize agent array if necessary
				if (agentDataCount >= agentData.Length)
				{
					log.Info("[20051121143000] Increasing agent array size");
					// Growing by 10 means the 251st record expands the array to 260 slots and the
					// 261st to 270; existing entries are copied across.
					BinaryAgtData[] resize = new BinaryAgtData[agentData.Length + 10];
					agentData.CopyTo(resize, 0);
					agentData = resize;
				}

		 		// Only read if there is more available - assuming that we cannot negotiate serial data transmission or EOF.
		 		byte available = (byte) stream.ReadByte(); intRead++;
				// A zero flag byte means no record body follows, so only that one byte is consumed
				// for this slot.
				if (available > 0)
				{
					// Fixed field order: id, name, type, activity, activity start time. Each read
					// reports its byte count through intSize, which is added to intRead for the
					// length check.
					agentData[agentDataCount].agentId = stream.ReadUInt16(buffer, 0, out intSize); intRead += intSize;
					agentData[agentDataCount].agentName = stream.ReadString(buffer, 0, out intSize); intRead += intSize;
					agentData[agentDataCount].agentType = (GlobalData.rtAgentType)stream.ReadInt32(buffer, 0, out intSize); intRead += intSize;
					agentData[agentDataCount].agentActivity = (AgentActivity)stream.ReadInt32(buffer, 0, out intSize); intRead += intSize;
					agentData[agentDataCount].activityStartTime = stream.ReadTimeT(buffer, 0, out intSize); intRead += intSize;
					
					// Each sub-reader reports its own byte count. The count is added only after
					// success, so a failure logs the running total as it would have stood.
					if (! ReadObservedStatus(ref stream, out agentData[agentDataCount].observedStatus, out intSize))
					{
						log.Error("[20041202113813] ReadObservedStatus: Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					if (! ReadHelpReqActivity(ref stream, out agentData[agentDataCount].helpReqActivity, out intSize))
					{
						log.Error("[20041202113814] ReadHelpReqActivity: Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					if (! ReadSupervisorActivity(ref stream, out agentData[agentDataCount].supervisorActivity, out intSize))
					{
						log.Error("[20041202113815] ReadSupervisorActivity: Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					if (! ReadAgentCallStats(ref stream, out agentData[agentDataCount].agentCallStats, out intSize))
					{
						log.Error("[20041202113816] ReadAgentCallStats: Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					// A fresh calls object per read, so nothing from the previous read of this
					// slot carries over.
					agentData[agentDataCount].calls = new RealTimeAgentCalls();
					if (! agentData[agentDataCount].calls.ReadFromStream(ref stream, out intSize))
					{
						log.Error("[20041202113817] RealTimeAgentCalls: Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					// Set logins are read before PC logins; GetRealTimeXml renders them with the
					// flags false and true to tell them apart.
					agentData[agentDataCount].setLogins = new RealTimeAgentSkillsetLogins();
					if (! agentData[agentDataCount].setLogins.ReadFromStream(ref stream, out intSize))
					{
						log.Error("[20041202113818] RealTimeAgentSkillsetLogins(Set): Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					agentData[agentDataCount].pcLogins = new RealTimeAgentSkillsetLogins();
					if (! agentData[agentDataCount].pcLogins.ReadFromStream(ref stream, out intSize))
					{
						log.Error("[20041202113819] RealTimeAgentSkillsetLogins(PC): Invalid data read size, " + (intRead+intSize).ToString() + " - should have read " + dataLen.ToString());
						return false;
					}
					intRead += intSize;

					// Reset to save time on allocation of new stream
					if (agentData[agentDataCount].xml != null)
					{
						// Truncating to zero marks the cached XML stale while keeping the stream
						// object for reuse by GetRealTimeXml.
						agentData[agentDataCount].xml.SetLength(0); 
					}
					else
					{
						agentData[agentDataCount].xml = new UnmanagedMemoryStream();
					}
				}
				// The slot is counted whether or not the flag byte was nonzero, so a slot skipped
				// by a zero flag keeps the fields it already held.
				agentDataCount++;
			}

			// A stream that ran out early or a record that ran past the prefix leaves intRead
			// unequal to dataLen, and the whole read is reported as failed.
			if (intRead != dataLen)
			{
				log.Error("[20041202113820] Invalid data read size, " + intRead.ToString() + " - should have read " + dataLen.ToString());
				return false;
			}

			log.Debug("[20041202114101] Agt found " + agentDataCount.ToString() + " agents in " + intRead.ToString() + " bytes");

			return true;		
		}

		/// <summary>
		/// Always returns true; totalBytesRead sums the eight counts reported by ReadUInt16, so the
		/// caller can check it against the length prefix.
		/// </summary>
		private bool ReadAgentCallStats(ref EndianMemoryStream stream, out AgentCallStats callStats, out int totalBytesRead)
		{
			byte [] buffer = new byte[256];
			int intRead = 0; callStats = new AgentCallStats(); totalBytesRead = 0;

			// The read order here is the wire order and must match the field order of the sender:
			// outgoing, PSTN CC, MMCC, non-CC, each as a day then an hour value.
			callStats.usNumOutgoingCallsPerDay = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumOutgoingCallsPerHour = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumAnsPSTNCCCallsPerDay = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumAnsPSTNCCCallsPerHour = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumAnsMMCCCallsPerDay = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumAnsMMCCCallsPerHour = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumAnsNonCCCallsPerDay = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			callStats.usNumAnsNonCCCallsPerHour = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			
			return true;
		}

		/// <summary>
		/// Layout is one capability byte, then an Int32 state and a time for F905, then the same
		/// pair for F906. Always returns true.
		/// </summary>
		private bool ReadSupervisorActivity(ref EndianMemoryStream stream, out SupervisorActivity supervisorActivity, out int totalBytesRead)
		{
			byte [] buffer = new byte[256];
			int intRead = 0; supervisorActivity = new SupervisorActivity(); totalBytesRead = 0;
			supervisorActivity.f905Status = new F905Status();
			supervisorActivity.f906Status = new F906Status();
 
			// ReadByte consumes exactly one byte, so 1 is added by hand rather than taken from an
			// out count.
			supervisorActivity.hasSupervisorCapability = Convert.ToBoolean(stream.ReadByte());
			totalBytesRead += 1;

			supervisorActivity.f905Status.state = (F905SupervisorState)stream.ReadInt32(buffer, 0, out intRead);
			totalBytesRead += intRead;
			supervisorActivity.f905Status.startTime = stream.ReadTimeT(buffer, 0, out intRead);
			totalBytesRead += intRead;

			supervisorActivity.f906Status.state = (F906SupervisorState)stream.ReadInt32(buffer, 0, out intRead);
			totalBytesRead += intRead;
			supervisorActivity.f906Status.startTime = stream.ReadTimeT(buffer, 0, out intRead);
			totalBytesRead += intRead;
			
			return true;
		}

		/// <summary>
		/// Layout is one observed flag byte, a time, then the supervisor's UInt16 id. Always
		/// returns true.
		/// </summary>
		private bool ReadObservedStatus(ref EndianMemoryStream stream, out ObservedStatus observedStatus, out int totalBytesRead)
		{
			byte [] buffer = new byte[256];
			int intRead = 0; observedStatus = new ObservedStatus(); totalBytesRead = 0;
			observedStatus.beingObserved = Convert.ToBoolean(stream.ReadByte());
			totalBytesRead += 1;
			observedStatus.startTime = stream.ReadTimeT(buffer, 0, out intRead);
			totalBytesRead += intRead;
			observedStatus.supervisorId = stream.ReadUInt16(buffer, 0, out intRead);
			totalBytesRead += intRead;
			
			return true;
		}

		/// <summary>
		/// Layout is an Int32 state followed by a time; the time is still consumed when the state
		/// is NoRequest, keeping the stream aligned.
		/// </summary>
		private bool ReadHelpReqActivity(ref EndianMemoryStream stream, out HelpReqActivity helpReqActivity, out int totalBytesRead)
		{
			byte [] buffer = new byte[256];
			int intRead = 0; helpReqActivity = new HelpReqActivity(); totalBytesRead = 0;
			helpReqActivity.state = (HelpReqState)stream.ReadInt32(buffer, 0, out intRead);
			totalBytesRead += intRead;
			helpReqActivity.startTime = stream.ReadTimeT(buffer, 0, out intRead);
			totalBytesRead += intRead;
			
			return true;
		}

		/// <summary>
		/// Valid records after the last ReadFromStream; callers index GetRealTimeXml with values
		/// below this.
		/// </summary>
		public int Count
		{
			get { return agentDataCount; }
		}

		/// <summary>
		/// index must be below Count, since agentData is not checked against it. Returns false as
		/// soon as any section writer fails, leaving the cache partly written and the caller's
		/// writer untouched.
		/// </summary>
		public bool GetRealTimeXml(int index, ref RealTimeSkillset skillsets, ref RealTimeCall calls, XmlTextWriter xmlTextOut)
		{
			// We cache XML data - since skillset XML is always the same between skillset
			// ids, we can cache it here and modify it later.
			if (agentData[index].xml == null || agentData[index].xml.Length == 0)
			{
				if (agentData[index].xml == null)
				{
					agentData[index].xml = new UnmanagedMemoryStream();
				}
				// The cache is encoded as ASCII, and its bytes are later copied unchanged into the
				// output's base stream.
				XmlTextWriter xmlText = new XmlTextWriter(agentData[index].xml, System.Text.Encoding.ASCII);
				// Indented with zero indentation puts each element on its own line without leading
				// spaces.
				xmlText.Formatting = Formatting.Indented;
				xmlText.Indentation = 0;
				xmlText.WriteStartElement(mainAgentTag);
				
				// Writes the agent's id and name in the shared name and id format used for agents
				// and supervisors.
				NameIdData nameId = new NameIdData();
				nameId.Initialize(agentData[index].agentId, agentData[index].agentName, NameIdData._enNameIdType.Agent);
				if (! nameId.OutputData(xmlText))
					return false;

				if (! GetAgentTypeXml(agentData[index].agentType, xmlText))
					return false;

				// IsSuper is written only for agents with supervisor capability; otherwise the
				// element is omitted.
				if (agentData[index].supervisorActivity.hasSupervisorCapability)
					xmlText.WriteElementString("IsSuper", "1");

				// The shared call and skillset tables are passed by reference so the per-agent
				// calls object can resolve its entries against them.
				if (! agentData[index].calls.GetRealTimeXml(ref calls, ref skillsets, xmlText))
					return false;
				
				if (! agentData[index].setLogins.GetRealTimeXml(false, ref skillsets, xmlText))
					return false;
				if (! agentData[index].pcLogins.GetRealTimeXml(true, ref skillsets, xmlText))
					return false;
				
				// Activity depends on both supervisor states, because GetAgentActivityXml hides it
				// during some supervisor activity.
				if (! GetAgentActivityXml(agentData[index].agentActivity, agentData[index].activityStartTime, agentData[index].supervisorActivity.f905Status.state, agentData[index].supervisorActivity.f906Status.state, xmlText))
					return false;

				if (! GetCallStatsXml(agentData[index].agentCallStats, xmlText))
					return false;
				
				if (! GetObservedStatusXml(agentData[index].observedStatus, xmlText))
					return false;
				
				if (! GetHelpReqXml(agentData[index].helpReqActivity, xmlText))
					return false;
				
				// F905 receives the F906 state as well, since the two statuses are never shown
				// together.
				if (! GetF905StatusXml(agentData[index].supervisorActivity.f905Status, agentData[index].supervisorActivity.f906Status.state, xmlText))
					return false;

				if (! GetF906StatusXml(agentData[index].supervisorActivity.f906Status, xmlText))
					return false;

				xmlText.WriteEndElement();

				// Flushing pushes the buffered text into the cache stream so its length is nonzero
				// and the next call reuses it.
				xmlText.Flush();
			}
			
			// The newline goes through the writer and is flushed before the raw copy, because the
			// cached bytes bypass the writer and would otherwise land ahead of its buffered text.
			xmlTextOut.WriteRaw(Environment.NewLine);
			xmlTextOut.Flush();
			// Appends the cached fragment directly to the output writer's underlying stream.
			agentData[index].xml.WriteTo(xmlTextOut.BaseStream, null);
	
			return true;
		}

		/// <summary>
		/// Writes F905Status only when F905 is in use and F906 is NoHelp; for example Observing
		/// with F906 Asked writes nothing.
		/// </summary>
		private bool GetF905StatusXml(F905Status state, F906SupervisorState f906state, XmlTextWriter xmlText)
		{
			// Never show F0905 and F9006 at the same time - can't have both statuses.
			if (state.state != F905SupervisorState.enF905StateUnused && f906state == F906SupervisorState.enF906StateNoHelp)
			{
				xmlText.WriteStartElement(f905StatusTag);
				switch (state.state)
				{
					case F905SupervisorState.enF905StateHelping:
							xmlText.WriteElementString(f905StateTag, helpingValue);
							break;
					case F905SupervisorState.enF905StateMonitoringCall:
							xmlText.WriteElementString(f905StateTag, monitoringValue);
							break;
					case F905SupervisorState.enF905StateObservingAgent:
							xmlText.WriteElementString(f905StateTag, observingValue);
							break;
					case F905SupervisorState.enF905StateSupervising:
							xmlText.WriteElementString(f905StateTag, supervisingValue);
							break;
					case F905SupervisorState.enF905StateViewingAgent:
							xmlText.WriteElementString(f905StateTag, viewingValue);
							break;
					// An unlisted state is written as Helping, so every emitted F905Status carries
					// a state value.
					default: // There was an unknown state we did not check
							xmlText.WriteElementString(f905StateTag, helpingValue);
							break;
				}
				// The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss string, used for every
				// StartTime in this output.
				xmlText.WriteElementString("StartTime", state.startTime.ToString("s"));					
				xmlText.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// Writes F906Status whenever F906 is not NoHelp, regardless of the F905 state.
		/// </summary>
		private bool GetF906StatusXml(F906Status state, XmlTextWriter xmlText)
		{
			if (state.state != F906SupervisorState.enF906StateNoHelp)
			{
				xmlText.WriteStartElement(f906StatusTag);
				switch (state.state)
				{
					case F906SupervisorState.enF906StateAlerted:
							xmlText.WriteElementString(f906StateTag, alertedValue);
							break;
					case F906SupervisorState.enF906StateAsked:
							xmlText.WriteElementString(f906StateTag, askedValue);
							break;
					case F906SupervisorState.enF906StateHelping:
							xmlText.WriteElementString(f906StateTag, helpingValue);
							break;
					case F906SupervisorState.enF906StateNotified:
							xmlText.WriteElementString(f906StateTag, notifiedValue);
							break;
					case F906SupervisorState.enF906StateViewing:
							xmlText.WriteElementString(f906StateTag, viewingValue);
							break;
					default: // There was an unknown state we did not check
							xmlText.WriteElementString(f906StateTag, helpingValue);
							break;
				}
				xmlText.WriteElementString("StartTime", state.startTime.ToString("s"));					
				xmlText.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// HelpReq is omitted for NoRequest; otherwise it carries the state text and its start
		/// time.
		/// </summary>
		private bool GetHelpReqXml(HelpReqActivity activity, XmlTextWriter xmlText)
		{
			if (activity.state != HelpReqState.enHelpReqStateNoRequest) 
			{
				xmlText.WriteStartElement("HelpReq");
				if (activity.state == HelpReqState.enHelpReqStateBeingHelp)
				{
					xmlText.WriteElementString(helpReqStateTag, beingHelpedValue);
				}
				else // must be requesting if not being helped
				{
					xmlText.WriteElementString(helpReqStateTag, requestingValue);
				}
				xmlText.WriteElementString("StartTime", activity.startTime.ToString("s"));					
				xmlText.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// Looks up the observing supervisor's name among the records of this same read, since
		/// supervisors are also listed as agents.
		/// </summary>
		private bool GetObservedStatusXml(ObservedStatus status, XmlTextWriter xmlText)
		{
			if (status.beingObserved)
			{
				xmlText.WriteStartElement(observeStatusTag);

				NameIdData nameId = new NameIdData();
				// If the supervisor id is not among the loaded records, the name written is the
				// UnknownAgent text.
				nameId.Initialize(status.supervisorId, GetAgentNameById(status.supervisorId), NameIdData._enNameIdType.Supervisor);
				if (! nameId.OutputData(xmlText))
					return false;

				xmlText.WriteElementString("StartTime", status.startTime.ToString("s"));					
				xmlText.WriteEndElement();
			}
			return true;
		}
		
		/// <summary>
		/// Writes up to two independent elements, PSTNCallStats and MMCCCallStats, each only when
		/// one of its counters is nonzero. Inside them, each counter appears only when greater than
		/// zero.
		/// </summary>
		private bool GetCallStatsXml(AgentCallStats stats, XmlTextWriter xmlText)
		{
			// Only the six non-MMCC counters decide whether PSTNCallStats appears; for example a
			// lone MMCC count of 3 writes only MMCCCallStats.
			if (stats.usNumOutgoingCallsPerDay !=0 ||
				stats.usNumOutgoingCallsPerHour !=0 ||
				stats.usNumAnsPSTNCCCallsPerDay !=0 ||
				stats.usNumAnsPSTNCCCallsPerHour !=0 ||
				stats.usNumAnsNonCCCallsPerDay !=0 ||
				stats.usNumAnsNonCCCallsPerHour !=0)
			{
				xmlText.WriteStartElement("PSTNCallStats");
				if (stats.usNumOutgoingCallsPerDay  > 0) xmlText.WriteElementString(numOutPerDay, stats.usNumOutgoingCallsPerDay.ToString());
				if (stats.usNumOutgoingCallsPerHour > 0) xmlText.WriteElementString(numOutPerHour, stats.usNumOutgoingCallsPerHour.ToString());
				if (stats.usNumAnsPSTNCCCallsPerDay > 0) xmlText.WriteElementString(numAnsCCPerDay, stats.usNumAnsPSTNCCCallsPerDay.ToString());
				if (stats.usNumAnsPSTNCCCallsPerHour > 0) xmlText.WriteElementString(numAnsCCPerHour, stats.usNumAnsPSTNCCCallsPerHour.ToString());
				if (stats.usNumAnsNonCCCallsPerDay > 0) xmlText.WriteElementString(numAnsNonCCPerDay, stats.usNumAnsNonCCCallsPerDay.ToString());
				if (stats.usNumAnsNonCCCallsPerHour > 0) xmlText.WriteElementString(numAnsNonCCPerHour, stats.usNumAnsNonCCCallsPerHour.ToString());
				xmlText.WriteEndElement();
			}

			if (stats.usNumAnsMMCCCallsPerDay !=0 ||
				stats.usNumAnsMMCCCallsPerHour !=0)
			{
				xmlText.WriteStartElement("MMCCCallStats");
				// The MMCC counters reuse the answered-CC element names; the parent element tells
				// them apart from the PSTN values.
				if (stats.usNumAnsMMCCCallsPerDay > 0) xmlText.WriteElementString(numAnsCCPerDay, stats.usNumAnsMMCCCallsPerDay.ToString());
				if (stats.usNumAnsMMCCCallsPerHour > 0) xmlText.WriteElementString(numAnsCCPerHour, stats.usNumAnsMMCCCallsPerHour.ToString());
				xmlText.WriteEndElement();
			}
			return true;
		}
		
		/// <summary>
		/// Activity is written only when F905 is unused and F906 is NoHelp, Notified or Alerted.
		/// For example F906 Viewing suppresses it even while the agent rings.
		/// </summary>
		private bool GetAgentActivityXml(AgentActivity activity, DateTime activityStartTime, F905SupervisorState f905State, F906SupervisorState f906State, XmlTextWriter xmlText)
		{
			// Don't show agent activity if supervisor is observing/viewing agent (f905) or the agent is
			// being observed by some supervisor (f906), only if agent is alone in a call or ringing.
			//
			// In other words, never show both statuses at the same time - they are inecessary.
			if (f905State == F905SupervisorState.enF905StateUnused &&
				(f906State == F906SupervisorState.enF906StateNoHelp ||
				 f906State == F906SupervisorState.enF906StateNotified ||
				 f906State == F906SupervisorState.enF906StateAlerted))
			{
				xmlText.WriteStartElement("Activity");
				// StartTime is written before Type inside Activity, unlike the status elements,
				// which write their state first.
				xmlText.WriteElementString("StartTime", activityStartTime.ToString("s"));					
				switch (activity)
				{
					case AgentActivity.eAgentActCallHeld:
						xmlText.WriteElementString("Type", activityTypeHeld);		
						break;
					case AgentActivity.eAgentActCCConference:
						xmlText.WriteElementString("Type", activityTypeCCConf);		
						break;
					case AgentActivity.eAgentActIdle:
						xmlText.WriteElementString("Type", activityTypeIdle);		
						break;
					case AgentActivity.eAgentActNonCCCall:
						xmlText.WriteElementString("Type", activityTypeNonCCCall);		
						break;
					case AgentActivity.eAgentActNonCCConference:
						xmlText.WriteElementString("Type", activityTypeNonCCConf);		
						break;
					case AgentActivity.eAgentActNotReady:
						xmlText.WriteElementString("Type", activityTypeNotReady);		
						break;
					case AgentActivity.eAgentActOnCCCall:
						xmlText.WriteElementString("Type", activityTypeOnCCCall);		
						break;
					case AgentActivity.eAgentActRinging:
						xmlText.WriteElementString("Type", activityTypeRing);		
						break;
					case AgentActivity.eAgentActWrap:
						xmlText.WriteElementString("Type", activityTypeWrap);		
						break;
					case AgentActivity.eAgentNotAvailable:
						xmlText.WriteElementString("Type", activityTypeNotAvail);		
						break;
					case AgentActivity.eAgentOutgoingCall:
						xmlText.WriteElementString("Type", activityTypeOutCall);		
						break;
					// An unlisted activity is logged as a warning and reported as Idle, so the
					// element always has a Type.
					default:
						log.Warn("[20041202113628] GetAgentActivityXml found an invalid activity type (" + activity.ToString() + ")");
						xmlText.WriteElementString("Type", activityTypeIdle);		
						break;
				}
				xmlText.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// Always returns true; unknown agent types fall back to Voice.
		/// </summary>
		private bool GetAgentTypeXml(GlobalData.rtAgentType type, XmlTextWriter xmlText)
		{
			switch (type)
			{
				case GlobalData.rtAgentType.enAgentTypeBoth:
							xmlText.WriteElementString("Type", "Both");
							break;
				case GlobalData.rtAgentType.enAgentTypeMMCC:
							xmlText.WriteElementString("Type", "MMCC");
							break;
				case GlobalData.rtAgentType.enAgentTypeVoice:
							xmlText.WriteElementString("Type", "Voice");
							break;
				// Unrecognised types are written as Voice and then logged with their raw value.
				default:
							xmlText.WriteElementString("Type", "Voice");	
							log.Warn("[20041202113629] GetAgentTypeXml received invalid agent type (" + type.ToString() + ")");
							break;
			}
			return true;
		}

		/// <summary>
		/// Linear search over the first Count records; the first match wins if an id appears twice.
		/// </summary>
		public string GetAgentNameById(UInt16 agentId)
		{
			for (int i=0; i < agentDataCount; i++)
			{
				if (agentData[i].agentId == agentId)
				{
					return agentData[i].agentName;
				}
			}
			// Returned for ids missing from the current records, including when Count is zero.
			return "UnknownAgent";
		}

	}
	#endregion
}
