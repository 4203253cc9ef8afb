/*
 * Parses a binary real-time snapshot into per-section objects and renders the snapshot as one XML
 * document. RealTimeXMLGenerator.GenerateXml reads a leading time value and then five sections in
 * a fixed order from the same stream, so each section's reader must consume exactly its own bytes.
 * GenerateRealTimeXml then writes calls, logged-in agents, configured agents, skillsets and system
 * data under a single root element. RealTimeSkillsetCalls keeps call records read from a
 * count-prefixed block and writes each one as a Call element, asking a RealTimeCall to add its
 * call-type data. RealTimeSystem reads a size-checked block of flags and counters and writes an
 * RTSystem element only when something is set. Any read or write failure makes GenerateXml return
 * null.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;

namespace CCRSAppSvr
{
	//*************** RealTimeSkillsetCalls Class **************
	public class RealTimeSkillsetCalls
	{
		#region Members

		/// <summary>
		/// One call record; ReadFromStream fills the fields in the order they appear on the wire:
		/// line, arrive time, answer time, expected wait, routing step, access id, then vbId.
		/// </summary>
		private struct CallData
		{
			public UInt16	line;
			public System.DateTime arriveTime, answerTime;
			public UInt32	expectedWaitTime;
			public UInt16	routingStep;
			public UInt16	accessId;
			public Int32	vbId;
		}//CallData


		private const string	callEwtTag = "EWT";
		private const string	callArriveTimeTag = "ArriveTime";
		private const string	callSSAnsTimeTag = "SSAnsTime";
        /// <summary>
        /// A wait time equal to this value is mapped to Int32.MaxValue before the positive test in
        /// GetRealTimeXml.
        /// </summary>
        private const UInt32 maxExpectedWaitTime = 268435455;
		private static readonly CCRSLogger	log = CCRSLogManager.GetLogger(typeof(RealTimeSkillsetCalls));

		// member variables:
		private ArrayList				skillsetCalls = new ArrayList();
		#endregion Members


		public RealTimeSkillsetCalls() {}

		//***************************************
		public bool ReadFromStream(ref EndianMemoryStream stream, out int totalBytesRead)
		{
			// Scratch buffer shared by every primitive read below.
			byte[] buffer = new byte[256];
			int bytesRead = 0;
			// The record count comes first; a zero count returns true after only the count's bytes
			// have been read.
			Int32 numCalls = stream.ReadInt32(buffer, 0, out bytesRead);
			totalBytesRead = bytesRead;
			if (numCalls == 0) 
				{ return true; }

			int i;
			// Reading also stops when fewer than two bytes remain, so a short stream leaves i
			// below numCalls. Records read before the stop stay in skillsetCalls, because nothing
			// in this class ever clears the list.
			for (i = 0; (i < numCalls) && (stream.Position < (stream.Length - 1)); i ++) 
			{
				CallData	cd = new CallData();
				cd.line               = stream.ReadUInt16(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				cd.arriveTime         = stream.ReadTimeT(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				cd.answerTime         = stream.ReadTimeT(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				cd.expectedWaitTime   = stream.ReadUInt32(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				cd.routingStep        = stream.ReadUInt16(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				cd.accessId           = stream.ReadUInt16(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				cd.vbId               = stream.ReadInt32(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;

				skillsetCalls.Add(cd);
			}

			// A truncated block fails here, and so does a negative count. With numCalls = -1 the
			// loop never runs, i stays 0, and 0 != -1 makes the method return false.
			if (i != numCalls) 
			{
				log.Error("[20041202113829] Read " + i.ToString() + " calls - expecting " + numCalls.ToString() );
				return false;
			}

			return true;
		}//ReadFromStream

		//***************************************
		public int Count
		{
			get { return skillsetCalls.Count; }
		}//Count

		//***************************************
		public bool GetRealTimeXml(ref RealTimeCall calls, XmlTextWriter xmlText)
		{
			// Writes one Call element per stored record, in read order; the "s" format gives
			// sortable times such as 2000-01-31T08:05:00.
			CallData	cd;
			for (int i=0; i < skillsetCalls.Count; i ++)
			{
				cd = (CallData)skillsetCalls[i];
				xmlText.WriteStartElement("Call");
				xmlText.WriteElementString("Line", cd.line.ToString());

				xmlText.WriteElementString(callArriveTimeTag,cd.arriveTime.ToString("s"));

				// The answer time is omitted when its year is 1970 or earlier, which covers a zero
				// time value, or when it equals the arrive time.
				if (cd.answerTime.Year > 1970  && cd.arriveTime != cd.answerTime)
					{
					xmlText.WriteElementString(callSSAnsTimeTag, cd.answerTime.ToString("s"));
				}

				// The call-type elements go inside the open Call element; a failure here stops the
				// whole list.
				if (!calls.GetCallTypeByIdXml(
					cd.accessId, 
					cd.vbId, 
					xmlText))

				{
					log.Error("[20041202113830] calls.GetCallTypeByIdXml Could not get a valid call type");
					return false;
				}


				// The test uses a signed copy, but the element is written from the unsigned field.
				// A zero wait is omitted, and in the default unchecked context a value above
				// Int32.MaxValue becomes negative and is omitted too.
				Int32	iEWT = (Int32)cd.expectedWaitTime;
				if (iEWT == maxExpectedWaitTime)
				{
					iEWT = Int32.MaxValue;
				}
				if (iEWT > 0)
				{
					xmlText.WriteElementString(callEwtTag, cd.expectedWaitTime.ToString());
				}
				// A routing step of zero is left out.
				if (cd.routingStep > 0)
				{
					xmlText.WriteElementString("RtgStep", cd.routingStep.ToString());
				}
					
				xmlText.WriteEndElement();
			}

			return true;
		}//RealTimeXml
	}//RealTimeSkillsetCalls

	//*************** RealTimeSystem Class **************
	public class RealTimeSystem
	{
		#region member variables
		/// <summary>
		/// Fourteen UInt16 counters, 28 bytes in all, read by ReadStats in declaration order.
		/// </summary>
		private struct CallStats
		{
			public UInt16 		NumIncomingCCCallsPerDay;
			public UInt16 		NumIncomingCCCallsPerHour;
			public UInt16 		NumAnsweredCCCallsPerDay;
			public UInt16 		NumAnsweredCCCallsPerHour;
			public UInt16 		NumAbandonedCallsPerDay;
			public UInt16 		NumAbandonedCallsPerHour;
			public UInt16 		NumOutgoingCallsPerDay;
			public UInt16 		NumOutgoingCallsPerHour;
			public UInt16 		NumPrimaryAlertCallsAnsweredPerDay;
			public UInt16 		NumPrimaryAlertCallsAnsweredPerHour;
			public UInt16 		NumSecondaryAlertCallsAnsweredPerDay;
			public UInt16 		NumSecondaryAlertCallsAnsweredPerHour;
			public UInt16 		NumDisconnectedCallsPerDay;
			public UInt16 		NumDisconnectedCallsPerHour;
		}//CallStats

		private const string	mainRTSystemTag = "RTSystem";

		private const string	sysMsgTag = "SysMsg";
		private const string	msgTimeTag = "MsgTime";

		private const string	CallStatsTag = "SystemCallStats";
		private const string	numIncCCPerDayTag = "NumIncomingCallsPerDay";
		private const string	numIncCCPerHourTag = "NumIncomingCallsPerHour";
		private const string	numAnsCCPerDayTag = "NumAnsCCCallsPerDay";
		private const string	numAnsCCPerHourTag = "NumAnsCCCallsPerHour";
		private const string	numAbdPerDayTag = "NumAbandonedCallsPerDay";
		private const string	numAbdPerHourTag = "NumAbandonedCallsPerHour";
		private const string	numOutPerDayTag ="NumOutgoingCallsPerDay";
		private const string	numOutPerHourTag = "NumOutgoingCallsPerHour";
		private const string	numPriAlertPerDayTag = "NumPrimaryAlertCallsAnsweredPerDay";
		private const string	numPriAlertPerHourTag = "NumPrimaryAlertCallsAnsweredPerHour";
		private const string	numSecAlertPerDayTag = "NumSecondaryAlertCallsAnsweredPerDay";
		private const string	numSecAlertPerHourTag = "NumSecondaryAlertCallsAnsweredPerHour";
		private const string	numDiscPerDayTag = "NumDisconnectedCallsPerDay";
		private const string	numDiscPerHourTag ="NumDisconnectedCallsPerHour";
		
		/// <summary>
		/// Message value written when the notify flag is set.
		/// </summary>
		private const string prepareDeleteValue = "PrepareForDelete";
		
		//DBProblem conditions constants:
		private const Int32	dbQueueSize = 49060;
		/// <summary>
		/// With a queue size of 49060, the thresholds work out to Info above 24530, Alert at 34342
		/// or more, Warning at 44154 or more, and Errors at 49060 or more.
		/// </summary>
		private const Int32	dbProblemInfoThreashold = dbQueueSize / 2;
		private const Int32	dbProblemAlertThreashold = dbQueueSize / 10 * 7;
		private const Int32	dbProblemWarningThreashold = dbQueueSize / 10 * 9;
		private const Int32	dbProblemErrorThreashold = dbQueueSize;
		private const string systemDBProblemInfo = "DBProblemInfo";
		private const string systemDBProblemAlert = "DBProblemAlert";
		private const string systemDBProblemWarning = "DBProblemWarning";
		private const string systemDBProblemErrors = "DBProblemErrors";
			
		private static readonly CCRSLogger	log = CCRSLogManager.GetLogger(typeof(RealTimeSystem));

		// member variables:

		// system data:
		private DateTime			notifyTime, // the time of delete
									errTime;    // the time of degtadtion problem
		/// <summary>
		/// Set from the first byte of the block; when true, GetRealTimeXml writes a
		/// PrepareForDelete message stamped with notifyTime.
		/// </summary>
		private bool				notify;
		/// <summary>
		/// Count compared against the DB thresholds above.
		/// </summary>
		private Int32				numDBCmdInQ;

		private	CallStats			stats = new CallStats();
		/// <summary>
		/// Expected block size: one flag byte, three 4-byte fields and the 28-byte stats, 41 in
		/// total.
		/// </summary>
		private readonly int		sizeOfBinarySystemData =
			1 + 4 + 4 + 4 + Marshal.SizeOf(new CallStats());
		#endregion member variables

		public RealTimeSystem() {}

		//***************************************
		public bool ReadFromStream(ref EndianMemoryStream stream)
		{
			byte[] buffer = new byte[256];
			int bytesRead;

			// A size prefix of zero means the section is absent. It returns true and leaves every
			// field at its default, so GetRealTimeXml writes nothing.
			Int32	structSize = stream.ReadInt32(buffer, 0, out bytesRead);
			if (structSize == 0) 
				{ return true; } // nothing to read

			// Any other size must match sizeOfBinarySystemData exactly, or the whole snapshot is
			// rejected.
			if (structSize != sizeOfBinarySystemData)
			{
                log.Error("[20041202113831] ReadFromStream invalid stream length");
				return false;
			}

			notify         = Convert.ToBoolean(stream.ReadByte());
			notifyTime     = stream.ReadTimeT(buffer, 0, out bytesRead);
			numDBCmdInQ    = stream.ReadInt32(buffer, 0, out bytesRead);
			errTime		   = stream.ReadTimeT(buffer, 0, out bytesRead);
			// The counters follow the four header fields directly.
			if (!ReadStats(stream, out bytesRead))
			{
				log.Error("[20051503111223] ReadStats(system):");
				return false;
			}
			
			return true;
		}//ReadFromStream

		//***************************************
		private bool ReadStats(EndianMemoryStream stream, out int totalBytesRead)
		{
			// Reads the fourteen counters in the same order as the CallStats declaration and sums
			// the bytes consumed; it has no failure path.
			byte[] buffer = new byte[256];
			int bytesRead = 0;
			totalBytesRead = 0;

			stats.NumIncomingCCCallsPerDay = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumIncomingCCCallsPerHour = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumAnsweredCCCallsPerDay = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumAnsweredCCCallsPerHour = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumAbandonedCallsPerDay = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumAbandonedCallsPerHour = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumOutgoingCallsPerDay = 					stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumOutgoingCallsPerHour = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumPrimaryAlertCallsAnsweredPerDay = 		stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumPrimaryAlertCallsAnsweredPerHour = 	stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumSecondaryAlertCallsAnsweredPerDay = 	stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumSecondaryAlertCallsAnsweredPerHour = 	stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumDisconnectedCallsPerDay = 				stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			stats.NumDisconnectedCallsPerHour = 			stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;

			return true;
		}//ReadStats



		//***************************************
		private bool GetCallStatsXml(XmlTextWriter xmlText)
		{
			// Writes only the counters that are nonzero; the caller first checks
			// HaveSystemCallStats, so the element is never empty.
			xmlText.WriteStartElement(CallStatsTag);

			if (stats.NumIncomingCCCallsPerDay > 0)
			{xmlText.WriteElementString(numIncCCPerDayTag, stats.NumIncomingCCCallsPerDay.ToString());}
			if (stats.NumIncomingCCCallsPerHour > 0)
			{xmlText.WriteElementString(numIncCCPerHourTag, stats.NumIncomingCCCallsPerHour.ToString());}
			if (stats.NumAnsweredCCCallsPerDay > 0)
			{xmlText.WriteElementString(numAnsCCPerDayTag, stats.NumAnsweredCCCallsPerDay.ToString());}
			if (stats.NumAnsweredCCCallsPerHour > 0)
			{xmlText.WriteElementString(numAnsCCPerHourTag, stats.NumAnsweredCCCallsPerHour.ToString());}
			if (stats.NumAbandonedCallsPerDay > 0)
			{xmlText.WriteElementString(numAbdPerDayTag, stats.NumAbandonedCallsPerDay.ToString());}
			if (stats.NumAbandonedCallsPerHour > 0)
			{xmlText.WriteElementString(numAbdPerHourTag, stats.NumAbandonedCallsPerHour.ToString());}
			if (stats.NumOutgoingCallsPerDay > 0)
			{xmlText.WriteElementString(numOutPerDayTag, stats.NumOutgoingCallsPerDay.ToString());}
			if (stats.NumOutgoingCallsPerHour > 0)
			{xmlText.WriteElementString(numOutPerHourTag, stats.NumOutgoingCallsPerHour.ToString());}
			if (stats.NumPrimaryAlertCallsAnsweredPerDay > 0)
			{xmlText.WriteElementString(numPriAlertPerDayTag, stats.NumPrimaryAlertCallsAnsweredPerDay.ToString());}
			if (stats.NumPrimaryAlertCallsAnsweredPerHour > 0)
			{xmlText.WriteElementString(numPriAlertPerHourTag, stats.NumPrimaryAlertCallsAnsweredPerHour.ToString());}
			if (stats.NumSecondaryAlertCallsAnsweredPerDay > 0)
			{xmlText.WriteElementString(numSecAlertPerDayTag, stats.NumSecondaryAlertCallsAnsweredPerDay.ToString());}
			if (stats.NumSecondaryAlertCallsAnsweredPerHour > 0)
			{xmlText.WriteElementString(numSecAlertPerHourTag, stats.NumSecondaryAlertCallsAnsweredPerHour.ToString());}
			if (stats.NumDisconnectedCallsPerDay > 0)
			{xmlText.WriteElementString(numDiscPerDayTag, stats.NumDisconnectedCallsPerDay.ToString());}
			if (stats.NumDisconnectedCallsPerHour > 0)
			{xmlText.WriteElementString(numDiscPerHourTag, stats.NumDisconnectedCallsPerHour.ToString());}

			xmlText.WriteEndElement();
			return true;
		}//GetCallStatsXml

		//***************************************
		private bool HaveSystemCallStats()
		{
			// True when at least one counter is nonzero; used to decide whether any system output
			// is needed.
			return (stats.NumIncomingCCCallsPerDay != 0 
				|| stats.NumIncomingCCCallsPerHour != 0 
				|| stats.NumAnsweredCCCallsPerDay != 0 
				|| stats.NumAnsweredCCCallsPerHour != 0 
				|| stats.NumAbandonedCallsPerDay != 0 
				|| stats.NumAbandonedCallsPerHour != 0 
				|| stats.NumOutgoingCallsPerDay != 0 
				|| stats.NumOutgoingCallsPerHour != 0 
				|| stats.NumPrimaryAlertCallsAnsweredPerDay != 0 
				|| stats.NumPrimaryAlertCallsAnsweredPerHour != 0 
				|| stats.NumSecondaryAlertCallsAnsweredPerDay != 0
				|| stats.NumSecondaryAlertCallsAnsweredPerHour != 0
				|| stats.NumDisconnectedCallsPerDay != 0
				|| stats.NumDisconnectedCallsPerHour != 0);
		}//HaveSystemCallStats

		//***************************************
		public bool GetRealTimeXml(XmlTextWriter xmlText)
		{
			// With nothing to report, no RTSystem element is written at all.
			if (!notify && numDBCmdInQ == 0 && !HaveSystemCallStats()) 
			{ 
				return true; 
			}

			xmlText.WriteStartElement(mainRTSystemTag);

			// The notify message and the DB message share the SysMsg tag, so both pairs can appear
			// in one element.
			if (notify) 
			{
				xmlText.WriteElementString(sysMsgTag, prepareDeleteValue);
				xmlText.WriteElementString(msgTimeTag,notifyTime.ToString("s"));
			}		

			// DB problem conditions displayed in order from Info to Error. The higher level one 
			// supersides the lower one
			if (numDBCmdInQ > dbProblemInfoThreashold)
			{
				string dbProblemCondition;
				// The highest matching level wins: for example, 40000 queued commands is above
				// 24530 and 34342 but below 44154, so it reports DBProblemAlert. A queue of
				// exactly 24530 fails the strict test above and reports nothing.
				if (numDBCmdInQ >= dbQueueSize)
				{
					dbProblemCondition = systemDBProblemErrors;
				}
				else if (numDBCmdInQ >= dbProblemWarningThreashold)
				{
					dbProblemCondition = systemDBProblemWarning;
				}
				else if (numDBCmdInQ >= dbProblemAlertThreashold)
				{
					dbProblemCondition = systemDBProblemAlert;
				}
				else
				{
					dbProblemCondition = systemDBProblemInfo;
				}

				xmlText.WriteElementString(sysMsgTag, dbProblemCondition);
				// The DB message is stamped with errTime, not notifyTime.
				xmlText.WriteElementString(msgTimeTag, errTime.ToString("s"));
			}

			// Call statistics come last inside RTSystem.
			if (HaveSystemCallStats() && !GetCallStatsXml(xmlText)) 
				{ return false; }

			xmlText.WriteEndElement();

			return true;
		}//GetRealTimeXml

	}//RealTimeSystem

	//*************** RealTimeXMLGenerator Class **************
	public class RealTimeXMLGenerator
	{
		#region member variables
		private const string c_strRtTag = "RTData";
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(RealTimeXMLGenerator));

		//realtime data:
		private	RealTimeSkillset		rtSS = new RealTimeSkillset();
		/// <summary>
		/// These section objects are fields kept across calls, while calls and systemInfo are
		/// created fresh on each GenerateXml.
		/// </summary>
		private RealTimeNonLoggedInAgent	rtCfgAgent = new RealTimeNonLoggedInAgent();
		private RealTimeLoggedInAgent		rtAgt = new RealTimeLoggedInAgent();

		private const string cXmlThreadName = "CCRS_XML";
		#endregion member variables

		public RealTimeXMLGenerator()
		{
		}//ctor


		//***************************************
		public UnmanagedMemoryStream GenerateXml(EndianMemoryStream realTimeRawDataStream, 
			UnmanagedMemoryStream xmlStream, ref DateTime ccTime)
		{
			// Serialises concurrent GenerateXml calls on one instance, since they share the
			// section fields.
			lock (this)
			{

				try
				{
					RealTimeCall			calls = new RealTimeCall();
					RealTimeSystem			systemInfo = new RealTimeSystem();

					if (realTimeRawDataStream != null && realTimeRawDataStream.Length > 0)
					{
						realTimeRawDataStream.Position = 0;
						// ccTime is updated here even if a later section fails to read.
						ccTime = realTimeRawDataStream.ReadTimeT();
						// A failed section leaves the stream misaligned for the sections after it,
						// so it returns null like an exception or an XML generation failure.
						if (!rtSS.ReadFromStream(ref realTimeRawDataStream) ||
							!rtAgt.ReadFromStream(ref realTimeRawDataStream) ||
							!calls.ReadFromStream(ref realTimeRawDataStream) ||
							!rtCfgAgent.ReadFromStream(ref realTimeRawDataStream) ||
							!systemInfo.ReadFromStream(ref realTimeRawDataStream))
						{
							return null;
						}
					}
					else
					{
						// Null or empty input yields null, and xmlStream is not touched.
						return null;
					}

					// On success the caller gets back the same stream it passed in.
					if (GenerateRealTimeXml(ccTime, ref rtCfgAgent, 
						ref rtAgt, rtSS, ref calls, ref systemInfo, xmlStream)) 
					{ 
						return xmlStream; 
					}
					else 
					{
						log.Error("[20041202113833] GenerateRealTimeXml failed!!!");
						return null;
					}
				}
				catch (Exception e)
				{
					log.Error("[20041202113832] Unexpected Exception Caught!!!", e);
					return null;
				}
			} // lock
		}//GenerateXml

		//***************************************
		private bool GenerateRealTimeXml(DateTime callCenterTime,
			ref RealTimeNonLoggedInAgent configuredAgents, 
			ref RealTimeLoggedInAgent agents, RealTimeSkillset skillsets,
			ref RealTimeCall calls, ref RealTimeSystem systemInfo, 
			UnmanagedMemoryStream xml)
		{
			// The stream is set to zero length before the writer is attached, so the document is
			// written into an empty stream.
			xml.SetLength(0);
			// ASCII encoding turns any non-ASCII character into '?'.
			XmlTextWriter xmlText = new XmlTextWriter(xml, Encoding.ASCII);
			// Indented with zero indentation puts each element on its own line with no leading
			// spaces.
			xmlText.Formatting = Formatting.Indented;
			xmlText.Indentation = 0;

			xmlText.WriteStartDocument();
			xmlText.WriteStartElement(c_strRtTag);
			xmlText.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			xmlText.WriteAttributeString("xsi:noNamespaceSchemaLocation", "/RealTimeData.xsd");
			// Both request and response times carry the call-centre time read from the stream.
			xmlText.WriteAttributeString("ReqTime", callCenterTime.ToString("s"));
			xmlText.WriteAttributeString("RespTime", callCenterTime.ToString("s"));

			try
			{
				// calls
				for (int i = 0; i < calls.Count; i ++)
				{
					// Calls are written first, then logged-in agents, configured agents, skillsets
					// and system data. A false result or exception in any item abandons the whole
					// document.
					try { if (!calls.GetRealTimeXml(i, ref agents, skillsets, xmlText)) 
							{
								log.Error("[20041202113835] Error calling calls.GetRealTimeXml for call #"
									+ i.ToString() + " Id: ");
								return false;
							}
					}// try
					catch (ArgumentOutOfRangeException e)
					{
						log.Error("[20041202113836] calls.GetRealTimeXml threw ArgumentOutOfRangeException",
							e);
						return false;
					}
					catch (ThreadAbortException)
					{
						// A thread abort is rethrown rather than logged as an ordinary failure.
						throw;
					}
					catch (Exception e)
					{
						log.Error("[20041202113837] calls.GetRealTimeXml threw Unknown Exception", e);
						return false;
					}
				}//for i...calls


				// standard agents
				for (int i = 0; i < agents.Count; i ++)
				{
					// Agents get the skillset and call collections so they can resolve
					// cross-references.
					try { if (!agents.GetRealTimeXml(i, ref skillsets, ref calls, xmlText)) 
						{
							log.Error("[20041202113838] Error calling agents.GetRealTimeXml for agent #" 
								+ i.ToString());
							return false;
						}
					}// try
					catch (ArgumentOutOfRangeException e)
					{
						log.Error("[20041202113839] agents.GetRealTimeXml threw ArgumentOutOfRangeException",
							e);
						return false;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception e)
					{
						log.Error("[20041202113840] agents.GetRealTimeXml threw Unknown Exception", e);
						return false;
					}
				}//for i...agents


				// configured agents
				for (int i = 0; i < configuredAgents.Count; i ++)
				{
					// Configured agents need no other section.
					try { if (!configuredAgents.GetRealTimeXml(i, xmlText)) 
						{
							log.Error("[20041202113841] Error calling configuredAgents.GetRealTimeXml for agent #" 
								+ i.ToString());
							return false;
						}
					}// try
					catch (ArgumentOutOfRangeException e)
					{
						log.Error("[20041202113842] configuredAgents.GetRealTimeXml threw ArgumentOutOfRangeException",
							e);
						return false;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception e)
					{
						log.Error("[20041202113843] configuredAgents.GetRealTimeXml threw Unknown Exception", e);
						return false;
					}
				}//for configured agents


				// skillsets 
				for (int i = 0; i < skillsets.Count; i ++)
				{
					// Skillsets get the agent and call collections for their own cross-references.
					try { if (!skillsets.GetRealTimeXml(i, ref agents, ref calls, xmlText)) 
						{
							log.Error("[20041202113844] Error calling skillsets.GetRealTimeXml for skillset #" 
								+ i.ToString());
							return false;
						}
					}// try
					catch (ArgumentOutOfRangeException e)
					{
						log.Error("[20041202113845] skillsets.GetRealTimeXml threw ArgumentOutOfRangeException",
							e);
						return false;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception e)
					{
						log.Error("[20041202113846] skillsets.GetRealTimeXml threw Unknown Exception", e);
						return false;
					}
				}// for i...skillset


				// system
				try { if (!systemInfo.GetRealTimeXml(xmlText)) 
					{
						// The system section may write nothing; see RealTimeSystem.GetRealTimeXml.
						log.Error("[20041202113847] Error calling systemInfo.GetRealTimeXml");
						return false;
					}
				}// try
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception e)
				{
					log.Error("[20041202113848] systemInfo.GetRealTimeXml threw Unknown Exception", e);
					return false;
				}

				// The end elements are reached only when every section succeeded.
				xmlText.WriteEndElement();
				xmlText.WriteEndDocument();
			}
			finally
			{
				// Flush runs on both success and failure, so a failed run can leave partial XML in
				// the stream, even though GenerateXml then returns null.
				xmlText.Flush();
			}
			return true;
		}//GenerateRealTimeXml
	}//RealTimeXMLGenerator
}
