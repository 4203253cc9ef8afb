/*
 * Decodes a length-prefixed block of skillset records from an EndianMemoryStream into a reusable
 * array, and later renders any one record as an RTSS XML element on request. ReadFromStream must
 * run first. It fills the array, runs a nested call reader and a nested agent reader for each
 * record, and empties each record's cached XML so the next render rebuilds it. GetRealTimeXml
 * reuses the cached bytes until a new read clears them, or until the agents object reports a
 * different name for the next agent to get a call. The bytes are then copied to the caller's
 * writer's base stream after a newline.
 */
using System;
using System.IO;
using System.Xml;

namespace CCRSAppSvr
{
	/// <summary>
	/// Summary description for RealTimeSkillset.
	/// </summary>
	public class RealTimeSkillset
	{
		// xml tags
		private const string realTimeMainTag = "RTSS";
		/// <summary>
		/// Enabled and AllAgentsBusy become attributes of the root element; the other tags become
		/// child elements.
		/// </summary>
		private const string enabledTag = "Enabled";
		private const string CDNConflictTag = "CDNConflict";
		private const string allAgentsBusyTag = "AllAgentsBusy";
		private const string numNewMessagesWaitingTag = "NumNewMsgWaiting";
		private const string numOldMessagesWaitingTag = "NumOldMsgWaiting";
		private const string routingTableTag = "RtgTbl";
		private const string numInPerDayTag = "NumIncomingCallsPerDay";
		private const string numInPerHourTag = "NumIncomingCallsPerHour";
		private const string numAnsPerDayTag = "NumAnsweredCallsPerDay";
		private const string numAnsPerHourTag = "NumAnsweredCallsPerHour";
		private const string numAbdPerDayTag = "NumAbandonedCallsPerDay";
		private const string numAbdPerHourTag = "NumAbandonedCallsPerHour";
		private const string avgTimeToAnsPerDayTag = "AverageTimeToAnswerPerDay";
		private const string avgTimeToAnsPerHourTag = "AverageTimeToAnswerPerHour";
		private const string avgTimeToAbdPerDayTag = "AverageTimeToAbandonPerDay";
		private const string avgTimeToAbdPerHourTag = "AverageTimeToAbandonPerHour";
		private const string numPriAlertPerDayTag = "NumPrimaryAlertCallsAnsweredPerDay";
		private const string numPriAlertPerHourTag = "NumPrimaryAlertCallsAnsweredPerHour";
		private const string numSecAlertPerDayTag = "NumSecondaryAlertCallsAnsweredPerDay";
		private const string numSecAlertPerHourTag = "NumSecondaryAlertCallsAnsweredPerHour";
		private const string numOutgoingPerDayTag = "NumOutgoingCallsPerDay";
		private const string numOutgoingPerHourTag = "NumOutgoingCallsPerHour";
		private const string numDisconnectedPerDayTag = "NumDisconnectedCallsPerDay";
		private const string numDisconnectedPerHourTag = "NumDisconnectedCallsPerHour";

		private const int maxNumAttributes = 2;

		private static readonly CCRSLogger	log = CCRSLogManager.GetLogger(typeof(RealTimeSkillset));

		/// <summary>
		/// Starts with 60 slots and grows by 5 whenever a record would not fit; slots are reused
		/// across reads, so their cached XML streams are kept.
		/// </summary>
		private BinarySkillsetData[]	skillsetData = new BinarySkillsetData[60];

		/// <summary>
		/// Number of leading slots filled by the last ReadFromStream; slots beyond it may still
		/// hold records from an earlier, longer read.
		/// </summary>
		private int skillsetDataCount = 0;

		/// <summary>
		/// A struct, so every update goes through skillsetData[index] in place; copying a record
		/// into a local and changing that copy would leave the array untouched.
		/// </summary>
		private struct BinarySkillsetData
		{
			public ushort id;
			public bool allAgentsBusy;
			public bool enabled;
			public string cdn;
			public string name;
			public bool bCDNConflict;
			public ushort numNewMessagesWaiting;
			public ushort numOldMessagesWaiting;
			public GlobalData.rtRoutingTable routingTable;
			public CallStats mmccCallStats;
			public CallStats pstnCallStats;
			public ushort nextAgentToGetCall;

			public RealTimeSkillsetCalls calls;
			public RealTimeSkillsetAgents agents;

			/// <summary>
			/// Cached rendering of this record: null until the first render, and length 0 once a
			/// new read has invalidated it.
			/// </summary>
			public UnmanagedMemoryStream xml;

			/// <summary>
			/// The name used in the last rendering; GetRealTimeXml compares it with a fresh lookup
			/// to decide whether the cache is stale, so ReadFromStream resets it to an empty string
			/// rather than leaving it null.
			/// </summary>
			public string nextAgentToGetCallName;
		}

		/// <summary>
		/// Counters for one channel; the wire order differs from this declaration order, so only
		/// ReadStats defines the layout.
		/// </summary>
		private struct CallStats
		{
			public ushort NumAnsweredCallsPerDay;
			public ushort NumAnsweredCallsPerHour;
			public ushort NumIncomingCallsPerDay;
			public ushort NumIncomingCallsPerHour;
			public ushort NumAbandonedCallsPerDay;
			public ushort NumAbandonedCallsPerHour;
			public uint AverageTimeToAnswerPerHour;
			public uint AverageTimeToAnswerPerDay;
			public uint AverageTimeToAbandonPerHour;
			public uint AverageTimeToAbandonPerDay;
			public ushort NumPrimaryAlertCallsAnsweredPerHour;
			public ushort NumPrimaryAlertCallsAnsweredPerDay;
			public ushort NumSecondaryAlertCallsAnsweredPerHour;
			public ushort NumSecondaryAlertCallsAnsweredPerDay;
			public ushort NumOutgoingCallsPerDay;
			public ushort NumOutgoingCallsPerHour;
			public ushort NumDisconnectedCallsPerDay;
			public ushort NumDisconnectedCallsPerHour;
		}

		public RealTimeSkillset()
		{
		}

		/// <summary>
		/// Only resets the count; slots and their cached streams stay allocated for reuse.
		/// </summary>
		private void Clear()
		{
			skillsetDataCount = 0;
		}
		
		/// <summary>
		/// Returns false when a nested reader fails or when the bytes consumed after the length
		/// prefix differ from that prefix. Each entry starts with a flag byte; a zero flag consumes
		/// only that byte but still takes a slot and advances the count, and the slot's fields keep
		/// whatever they held before.
		/// </summary>
		public bool ReadFromStream(ref EndianMemoryStream stream)
		{
			// allocate space for a string
			byte[] buffer = new byte[256];
			int bytesRead;
			// get the real-time data
			int loadLength = stream.ReadInt32(buffer, 0, out bytesRead);
			byte isValid;

			int totalRead = 0;

			skillsetDataCount = 0;
			if (loadLength == 0)
			{
				// there are no registrations
				return true;
			}
			// Bounded both by the declared length and by the stream end.
			while (totalRead < loadLength && stream.Position < stream.Length)
			{
				// Growth example: the 61st record turns a 60-slot array into 65 slots, and the
				// existing structs are copied along with their stream references.
				if (skillsetDataCount >= skillsetData.Length)
				{
					log.Info("[20051118112500] Increasing skillset array size");
					BinarySkillsetData[] newData = new BinarySkillsetData[skillsetData.Length + 5];
					skillsetData.CopyTo(newData,0);
					skillsetData = newData;
				}

				isValid = (byte)stream.ReadByte();
				totalRead++;
				if (isValid > 0)
				{
					// The order of these reads is the wire layout; each adds its reported byte
					// count to totalRead, so the final comparison with loadLength catches a
					// misaligned record.
					skillsetData[skillsetDataCount].id	= stream.ReadUInt16(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].allAgentsBusy	= Convert.ToBoolean(stream.ReadByte());
					totalRead++;
					skillsetData[skillsetDataCount].enabled	= Convert.ToBoolean(stream.ReadByte());
					totalRead++;
					skillsetData[skillsetDataCount].cdn = stream.ReadString(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].name = stream.ReadString(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].bCDNConflict = Convert.ToBoolean(stream.ReadByte());
					totalRead++;
					skillsetData[skillsetDataCount].numNewMessagesWaiting = stream.ReadUInt16(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].numOldMessagesWaiting = stream.ReadUInt16(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].routingTable = (GlobalData.rtRoutingTable)stream.ReadInt32(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					// The MMCC block is read before the PSTN block, matching the stream; rendering
					// writes them in the opposite order.
					if (!ReadStats(ref stream, out skillsetData[skillsetDataCount].mmccCallStats, out bytesRead))
					{
						log.Error("[20041202113822] ReadStats(mmcc): Invalid data read size, " + (totalRead + bytesRead) + " - should have read " + loadLength);
						return false;
					}
					totalRead += bytesRead;
					if (!ReadStats(ref stream, out skillsetData[skillsetDataCount].pstnCallStats, out bytesRead))
					{
						log.Error("[20041202113823] ReadStats(pstn): Invalid data read size, " + (totalRead + bytesRead) + " - should have read " + loadLength);
						return false;
					}
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].nextAgentToGetCall = stream.ReadUInt16(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					// Fresh reader objects are created on each pass, so call and agent lists from
					// an earlier read are not carried over.
					skillsetData[skillsetDataCount].calls = new RealTimeSkillsetCalls();
					if (!skillsetData[skillsetDataCount].calls.ReadFromStream(ref stream, out bytesRead))
					{
						log.Error("[20041202113824] RealTimeSkillsetCalls: Invalid data read size, " + (totalRead + bytesRead) + " - should have read " + loadLength);
						return false;
					}
					totalRead += bytesRead;
					skillsetData[skillsetDataCount].agents = new RealTimeSkillsetAgents();
					// RealTimeSkillsetAgents counts its own count prefix in bytesRead, so the
					// whole figure is added to totalRead.
					if (!skillsetData[skillsetDataCount].agents.ReadFromStream(ref stream, out bytesRead))
					{
						log.Error("[20041202113825] RealTimeSkillsetAgents: Invalid data read size, " + (totalRead + bytesRead) + " - should have read " + loadLength);
						return false;
					}
					totalRead += bytesRead;
					// clear out any cached xml data
					if (skillsetData[skillsetDataCount].xml != null)
					{
						// Truncating instead of discarding keeps the stream for reuse, and makes
						// GetRealTimeXml see length 0 and rebuild.
						skillsetData[skillsetDataCount].xml.SetLength(0);
					}
					skillsetData[skillsetDataCount].nextAgentToGetCallName = "";
				}
				skillsetDataCount++;
			}
			// A stream that ends early leaves totalRead short, and a record that runs past the
			// declared boundary leaves it long; both cases fail here.
			if (totalRead != loadLength)
			{
				log.Error("[20041202113826] Invalid data read size, " + totalRead + " - should have read " + loadLength);
				return false;
			}
			log.Debug("[20041202114105] SS found " + skillsetDataCount + " skillsets in " + totalRead + " bytes");
			return true;
		}

		/// <summary>
		/// Reads 14 ushort and 4 uint counters; if each read reports its type's size,
		/// totalBytesRead ends at 14×2 + 4×4 = 44, which the caller adds to its running total.
		/// </summary>
		private bool ReadStats(ref EndianMemoryStream stream, out CallStats callStats, out int totalBytesRead)
		{
			// allocate space for a string
			byte[] buffer = new byte[256];
			int bytesRead = 0;

			callStats = new CallStats();
			totalBytesRead = 0;

			callStats.NumAnsweredCallsPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumAnsweredCallsPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumIncomingCallsPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumIncomingCallsPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;

			callStats.NumAbandonedCallsPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumAbandonedCallsPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			// Here the per-hour averages come before the per-day ones, unlike the counts above;
			// this order must match the sender's.
			callStats.AverageTimeToAnswerPerHour = stream.ReadUInt32(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.AverageTimeToAnswerPerDay = stream.ReadUInt32(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;

			callStats.AverageTimeToAbandonPerHour = stream.ReadUInt32(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.AverageTimeToAbandonPerDay = stream.ReadUInt32(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			// Alert counts are read hour first, while outgoing and disconnected counts are read
			// day first.
			callStats.NumPrimaryAlertCallsAnsweredPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumPrimaryAlertCallsAnsweredPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;

			callStats.NumSecondaryAlertCallsAnsweredPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumSecondaryAlertCallsAnsweredPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumOutgoingCallsPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumOutgoingCallsPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;

			callStats.NumDisconnectedCallsPerDay = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			callStats.NumDisconnectedCallsPerHour = stream.ReadUInt16(buffer, 0, out bytesRead);
			totalBytesRead += bytesRead;
			return true;
		}
		// count of the number of skillsets
		public int Count
		{
			// Includes entries whose flag byte was zero, so an index below Count may name a slot
			// the last read did not fill.
			get { return skillsetDataCount; }
		}

		/// <summary>
		/// Builds or reuses the cached RTSS element for slot index, then appends a newline and the
		/// cached bytes to xmlTextOut; index is not checked against Count. The next-agent name
		/// lookup in the cache test runs only when nextAgentToGetCall is above zero. calls is
		/// passed on to the skillset's call list renderer.
		/// </summary>
		public bool GetRealTimeXml(int index, ref RealTimeLoggedInAgent agents, ref RealTimeCall calls, XmlTextWriter xmlTextOut)
		{
			// see if we've cached the xml from a previous call, or the next agent to get a call has changed
			if (skillsetData[index].xml == null || 
				skillsetData[index].xml.Length == 0 ||
				(skillsetData[index].nextAgentToGetCall > 0 &&
				skillsetData[index].nextAgentToGetCallName.CompareTo(agents.GetAgentNameById(skillsetData[index].nextAgentToGetCall)) != 0))
			{
				// no cached xml, build the xml now
				if (skillsetData[index].xml == null)
				{
					// first time - no data, allocate space now
					skillsetData[index].xml = new UnmanagedMemoryStream();
				}
				else if (skillsetData[index].xml.Length != 0)
				{
					// clear out the info if reusing
					skillsetData[index].xml.SetLength(0);
				}
				// Writes ASCII into the record's own stream rather than the caller's, so the
				// result can be replayed on later calls.
				XmlTextWriter xmlText = new XmlTextWriter(skillsetData[index].xml, System.Text.Encoding.ASCII);
				
				int allAgentsBusyCount = maxNumAttributes;
				xmlText.Formatting = Formatting.None;
				xmlText.Indentation = 0;

				if (!skillsetData[index].allAgentsBusy)
				{
					allAgentsBusyCount--;
				}

				// Attributes must follow the start tag before any child element is written, which
				// is why Enabled and AllAgentsBusy are written before the name and id output.
				xmlText.WriteStartElement(realTimeMainTag);
				// Enabled is always present as 1 or 0, while AllAgentsBusy appears only when it is
				// set.
				if (skillsetData[index].enabled)
				{
					xmlText.WriteAttributeString(enabledTag, "1");
				}
				else
				{
					xmlText.WriteAttributeString(enabledTag, "0");
				}
				if (skillsetData[index].allAgentsBusy)
				{
					xmlText.WriteAttributeString(allAgentsBusyTag, "1");
				}

				NameIdData	nameId = new NameIdData();
				nameId.Initialize(skillsetData[index].id, skillsetData[index].name, NameIdData._enNameIdType.SkillSet);
				if (!nameId.OutputData(xmlText))
				{
					return false;
				}

				// cdn tag is required - if it's not there put in an impossible CDN
				if (skillsetData[index].cdn.Trim().Length == 0)
				{
					// Because of Trim, a CDN made only of spaces also gets the placeholder; a real
					// CDN is written untrimmed.
					xmlText.WriteElementString("CDN", "0000000");
				}
				else
				{
					xmlText.WriteElementString("CDN", skillsetData[index].cdn);
				}
				if (skillsetData[index].bCDNConflict)
				{
					xmlText.WriteElementString(CDNConflictTag, "1");
				}
				// Message counts are left out when zero rather than written as 0.
				if (skillsetData[index].numNewMessagesWaiting > 0)
				{
					xmlText.WriteElementString(numNewMessagesWaitingTag, skillsetData[index].numNewMessagesWaiting.ToString());
				}
				if (skillsetData[index].numOldMessagesWaiting > 0)
				{
					xmlText.WriteElementString(numOldMessagesWaitingTag, skillsetData[index].numOldMessagesWaiting.ToString());
				}
				if (!GetRoutingTableXml(skillsetData[index].routingTable, xmlText) )
				{
					return false;
				}
				// An id of 0 means there is no next agent, and no element is written.
				if (skillsetData[index].nextAgentToGetCall > 0)
				{
					// Storing the looked-up name lets the next call detect a changed name and
					// rebuild the cache.
					skillsetData[index].nextAgentToGetCallName = agents.GetAgentNameById(skillsetData[index].nextAgentToGetCall);
					if (!GetNextAgentToGetCallXml(skillsetData[index].nextAgentToGetCall, skillsetData[index].nextAgentToGetCallName, xmlText) )
					{
						return false;
					}
				}
				if (!skillsetData[index].calls.GetRealTimeXml(ref calls, xmlText) )
				{
					return false;
				}
				// PSTN statistics are written before MMCC, the reverse of the read order.
				if (!GetCallStatsXml(true, ref skillsetData[index].pstnCallStats, xmlText) )
				{
					return false;
				}
				if (!GetCallStatsXml(false, ref skillsetData[index].mmccCallStats, xmlText) )
				{
					return false;
				}

				xmlText.WriteEndElement();
				xmlText.Flush();
			}
			
			// Flushing pushes the writer's buffered newline into BaseStream before the cached
			// bytes are copied there directly, so the two stay in order.
			xmlTextOut.WriteRaw(Environment.NewLine);
			xmlTextOut.Flush();
			skillsetData[index].xml.WriteTo(xmlTextOut.BaseStream, null);
			return true;
		}
		/// <summary>
		/// Linear scan of the filled slots; the first matching id wins, and an id with no match
		/// returns UnknownSkillset.
		/// </summary>
		public string GetSkillsetNameById(ushort skillsetId)
		{
			for (int index=0; index < skillsetDataCount; index++)
			{
				if (skillsetData[index].id == skillsetId)
				{
					return skillsetData[index].name;
				}
			}
			return "UnknownSkillset";
		}

		/// <summary>
		/// The 24-hour table and unrecognised values both map to Day with a warning, and the
		/// special table is labelled Holiday.
		/// </summary>
		private bool GetRoutingTableXml(GlobalData.rtRoutingTable routingTable, XmlTextWriter xmlText)
		{
			switch (routingTable)
			{
				case GlobalData.rtRoutingTable.enRTable_24_HOUR:
					log.Warn("[20041202113631] GetRoutingTableXml found 24 hour type - setting data to DAY");
					xmlText.WriteElementString(routingTableTag, "Day");
					break;
				case GlobalData.rtRoutingTable.enRTable_DAY:
					xmlText.WriteElementString(routingTableTag, "Day");
					break;
				case GlobalData.rtRoutingTable.enRTable_NIGHT:
					xmlText.WriteElementString(routingTableTag, "Night");
					break;
				case GlobalData.rtRoutingTable.enRTable_SPECIAL:
					xmlText.WriteElementString(routingTableTag, "Holiday");
					break;
				default:
					log.Warn("[20041202113632] GetRoutingTableXml found an unknown type - setting data to DAY");
					xmlText.WriteElementString(routingTableTag, "Day");
					break;
			} // end switch
			return true;
		}

		/// <summary>
		/// A blank name logs an error and returns true, so this element is skipped but the rest of
		/// the skillset still renders.
		/// </summary>
		private bool GetNextAgentToGetCallXml(ushort nextAgentToGetCallId, string nextAgentToGetCallName, XmlTextWriter xmlText)
		{
			NameIdData	nameId = new NameIdData();

			if (nextAgentToGetCallName == "")
			{
				log.Error("[20041202113827] GetNextAgentToGetCallXml got blank name");
				// don't want to abort the refresh
				return true;
			}

			nameId.Initialize(nextAgentToGetCallId, nextAgentToGetCallName, NameIdData._enNameIdType.SSNextAgentToGetACall);
			return nameId.OutputData(xmlText);
		}

		/// <summary>
		/// Picks the wrapper element by channel, always writes the four averages even when they are
		/// zero, and writes each count only when it is above zero.
		/// </summary>
		private bool GetCallStatsXml(bool isPSTN, ref CallStats stats, XmlTextWriter xmlText)
		{
			if (isPSTN)
			{
				xmlText.WriteStartElement("PSTNCallStats");
			}
			else
			{
				xmlText.WriteStartElement("MMCCCallStats");
			}
			xmlText.WriteElementString(avgTimeToAnsPerDayTag, stats.AverageTimeToAnswerPerDay.ToString());
			xmlText.WriteElementString(avgTimeToAnsPerHourTag, stats.AverageTimeToAnswerPerHour.ToString());
			xmlText.WriteElementString(avgTimeToAbdPerDayTag, stats.AverageTimeToAbandonPerDay.ToString());
			xmlText.WriteElementString(avgTimeToAbdPerHourTag, stats.AverageTimeToAbandonPerHour.ToString());
			if (stats.NumIncomingCallsPerDay > 0)
			{
				xmlText.WriteElementString(numInPerDayTag, stats.NumIncomingCallsPerDay.ToString());
			}
			if (stats.NumIncomingCallsPerHour > 0)
			{
				xmlText.WriteElementString(numInPerHourTag, stats.NumIncomingCallsPerHour.ToString());
			}
			if (stats.NumAnsweredCallsPerDay > 0)
			{
				xmlText.WriteElementString(numAnsPerDayTag, stats.NumAnsweredCallsPerDay.ToString());
			}
			if (stats.NumAnsweredCallsPerHour > 0)
			{
				xmlText.WriteElementString(numAnsPerHourTag, stats.NumAnsweredCallsPerHour.ToString());
			}
			if (stats.NumAbandonedCallsPerDay > 0)
			{
				xmlText.WriteElementString(numAbdPerDayTag, stats.NumAbandonedCallsPerDay.ToString());
			}
			if (stats.NumAbandonedCallsPerHour > 0)
			{
				xmlText.WriteElementString(numAbdPerHourTag, stats.NumAbandonedCallsPerHour.ToString());
			}
			if (stats.NumPrimaryAlertCallsAnsweredPerDay > 0)
			{
				xmlText.WriteElementString(numPriAlertPerDayTag, stats.NumPrimaryAlertCallsAnsweredPerDay.ToString());
			}
			if (stats.NumPrimaryAlertCallsAnsweredPerHour > 0)
			{
				xmlText.WriteElementString(numPriAlertPerHourTag, stats.NumPrimaryAlertCallsAnsweredPerHour.ToString());
			}
			if (stats.NumSecondaryAlertCallsAnsweredPerDay > 0)
			{
				xmlText.WriteElementString(numSecAlertPerDayTag, stats.NumSecondaryAlertCallsAnsweredPerDay.ToString());
			}
			if (stats.NumSecondaryAlertCallsAnsweredPerHour > 0)
			{
				xmlText.WriteElementString(numSecAlertPerHourTag, stats.NumSecondaryAlertCallsAnsweredPerHour.ToString());
			}
			if (stats.NumOutgoingCallsPerDay > 0)
			{
				xmlText.WriteElementString(numOutgoingPerDayTag, stats.NumOutgoingCallsPerDay.ToString());
			}
			if (stats.NumOutgoingCallsPerHour > 0)
			{
				xmlText.WriteElementString(numOutgoingPerHourTag, stats.NumOutgoingCallsPerHour.ToString());
			}
			if (stats.NumDisconnectedCallsPerDay > 0)
			{
				xmlText.WriteElementString(numDisconnectedPerDayTag, stats.NumDisconnectedCallsPerDay.ToString());
			}
			if (stats.NumDisconnectedCallsPerHour > 0)
			{
				xmlText.WriteElementString(numDisconnectedPerHourTag, stats.NumDisconnectedCallsPerHour.ToString());
			}

			xmlText.WriteEndElement();
			return true;
		}
	} // end class RealTimeSkillset
}
