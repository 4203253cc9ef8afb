using System;
using System.IO;
using System.Xml;

namespace CCRSAppSvr
{
	/// <summary>
	/// Summary description for RealTimeNonLoggedInAgent.
	/// </summary>
	public class RealTimeNonLoggedInAgent
	{
        private static readonly CCRSLogger	log = CCRSLogManager.GetLogger(typeof(RealTimeNonLoggedInAgent));

		/// <summary>
		/// Starting capacity only; ReadFromStream grows the array by 10 slots whenever a snapshot
		/// holds more agents than fit.
		/// </summary>
		private BinaryAgtData[]	agentData = new BinaryAgtData[250];

		private int agentDataCount = 0;
		/// <summary>
		/// One slot per stream entry. Slots are reused across reads, so fields persist from the
		/// previous snapshot unless overwritten.
		/// </summary>
		private struct BinaryAgtData
		{
			public short agentId;
			public string agentName;
			public GlobalData.rtAgentType agentType;
			public bool autoAnswer;
			public bool autoLogout;
			public bool supervisor;

			/// <summary>
			/// Cached XML fragment for this agent. It is built lazily by GetRealTimeXml and
			/// emptied, not discarded, when the slot is refilled.
			/// </summary>
			public UnmanagedMemoryStream xml;
		}

		public RealTimeNonLoggedInAgent()
		{
		}

		/// <summary>
		/// Replaces the whole list with the snapshot in the stream. Returns false when the byte
		/// count consumed does not match the declared load length.
		/// </summary>
		public bool ReadFromStream(ref EndianMemoryStream stream)
		{
			// allocate space for a string
			byte[] buffer = new byte[256];
			int bytesRead = 0;
			// get the real-time data
			int loadLength = stream.ReadInt32(buffer, 0, out bytesRead);
			byte isValid;

			int totalRead = 0;

			// Resetting the count before the zero-length check makes an empty snapshot leave Count
			// at 0.
			agentDataCount = 0;
			if (loadLength == 0)
			{
				// there weren't any agents - don't log something for this since it's normal
				return true;
			}

			// Stops at the declared length, or at the stream end, whichever comes first. A short
			// stream therefore ends here and fails the length check below.
			while (totalRead < loadLength && stream.Position < stream.Length)
			{
				if (agentDataCount >= agentData.Length)
				{
					log.Info("[20051121113000] Increasing agent array size");
					// Growing copies the old slots, so their cached XML streams move into the new
					// array intact.
					BinaryAgtData[] newData = new BinaryAgtData[agentData.Length + 10];
					agentData.CopyTo(newData,0);
					agentData = newData;
				}

				isValid = (byte)stream.ReadByte();
				totalRead++;
				// An invalid entry still takes a slot and is counted, but its fields keep whatever
				// the slot held before.
				if (isValid > 0)
				{
					agentData[agentDataCount].agentId	= stream.ReadInt16(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					agentData[agentDataCount].agentName = stream.ReadString(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					agentData[agentDataCount].agentType = (GlobalData.rtAgentType)stream.ReadInt32(buffer, 0, out bytesRead);
					totalRead += bytesRead;
					// These single-byte flags add 1 each to totalRead because ReadByte reports no
					// byte count.
					agentData[agentDataCount].autoAnswer	= Convert.ToBoolean(stream.ReadByte());
					totalRead++;
					agentData[agentDataCount].autoLogout	= Convert.ToBoolean(stream.ReadByte());
					totalRead++;
					agentData[agentDataCount].supervisor	= Convert.ToBoolean(stream.ReadByte());
					totalRead++;
					// clear out any cached xml data
					if (agentData[agentDataCount].xml != null)
					{
						// Truncating instead of replacing keeps the allocated stream. The zero
						// length then tells GetRealTimeXml to rebuild the fragment.
						agentData[agentDataCount].xml.SetLength(0);
					}
				}
				agentDataCount++;
			}
			if (totalRead != loadLength)
			{
				log.Error("[20041202113821] Invalid data read size, " + totalRead + " - should have read " + loadLength);
				return false;
			}
			return true;
		}

		// count of the number of agents
		public int Count
		{
			get { return agentDataCount;}
		}

		/// <summary>
		/// Writes a newline and then this agent's RTAgent fragment to xmlTextOut, building it only
		/// when the cache is empty. The index must be below Count.
		/// </summary>
		public bool GetRealTimeXml(int index, XmlTextWriter xmlTextOut)
		{
			// see if we've cached the xml from a previous call
			if (agentData[index].xml == null || agentData[index].xml.Length == 0)
			{
				// no cached xml, build the xml now
				if (agentData[index].xml == null)
				{
					// first time - no data, allocate space now
					agentData[index].xml =  new UnmanagedMemoryStream();
				}
				// ASCII encoding and no formatting keep the cached bytes compact and byte-copyable
				// into the output stream.
				XmlTextWriter xmlText = new XmlTextWriter(agentData[index].xml, System.Text.Encoding.ASCII);
				NameIdData	nameId = new NameIdData();
				xmlText.Formatting = Formatting.None;
				xmlText.Indentation = 0;
				xmlText.WriteStartElement("RTAgent");	
				nameId.Initialize(agentData[index].agentId, agentData[index].agentName, NameIdData._enNameIdType.Agent);
				// On failure the cache is left partially written with a nonzero length, so later
				// calls reuse that fragment as is.
				if (!nameId.OutputData(xmlText))
				{
					return false;
				}
				if (!GetRealTimeAgentTypeXml(agentData[index], xmlText) )
				{
					return false;
				}
				// Flags are emitted only when set. Clients must treat a missing element as false.
				if (agentData[index].supervisor)
				{
					xmlText.WriteElementString("IsSuper","1");
				}
				if (agentData[index].autoLogout)
				{
					xmlText.WriteElementString("AutoLogout","1");
				}
				if (agentData[index].autoAnswer)
				{
					xmlText.WriteElementString("AutoAnswer","1");
				}

				xmlText.WriteEndElement();
				xmlText.Flush();
			}

			xmlTextOut.WriteRaw(Environment.NewLine);
			// The writer is flushed before its base stream is written directly, so the newline
			// lands ahead of the cached bytes.
			xmlTextOut.Flush();
			agentData[index].xml.WriteTo(xmlTextOut.BaseStream, null);

			return true;
		}

		private bool GetRealTimeAgentTypeXml(BinaryAgtData data, XmlTextWriter xmlText)
		{
			switch (data.agentType)
			{
				case GlobalData.rtAgentType.enAgentTypeBoth:
					xmlText.WriteElementString("Type","Both");
					break;
				case GlobalData.rtAgentType.enAgentTypeMMCC:
					xmlText.WriteElementString("Type","MMCC");
					break;
				case GlobalData.rtAgentType.enAgentTypeVoice:
					xmlText.WriteElementString("Type","Voice");
					break;
				default:
					// Unknown agent types are logged and reported as Voice, so the element is
					// always present.
					log.Warn("[20041202113630] GetRealTimeAgentTypeXml could not determine agent type - (" + data.agentType.ToString() + ")");
					xmlText.WriteElementString("Type","Voice");
					break;
			} // end switch(type)
			return true;
		}
	} // end class RealTimeNonLoggedInAgent
}
