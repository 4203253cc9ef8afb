/*
 * Reads one skillset's agent list from the stream into an ArrayList: a 32-bit entry count, then a
 * ushort id and a busy byte for each agent.
 */
using System;

namespace CCRSAppSvr
{
	/// <summary>
	/// Summary description for RealTimeSkillsetAgents.
	/// </summary>

	public class RealTimeSkillsetAgents
	{
		private static readonly CCRSLogger	log = CCRSLogManager.GetLogger(typeof(RealTimeSkillsetAgents));

		private System.Collections.ArrayList	skillsetAgents = new System.Collections.ArrayList();

		private struct AgentData
		{
			public ushort	id;
			public bool		isBusy;
		}

		public RealTimeSkillsetAgents()
		{
		}

		/// <summary>
		/// totalBytesRead includes the count prefix, so the caller can add it whole. The loop also
		/// stops when fewer than two bytes remain, and any shortfall leaves index below loadLength,
		/// which returns false.
		/// </summary>
		public bool ReadFromStream(ref EndianMemoryStream stream, out int totalBytesRead)
		{
			// allocate space for a string
			byte[] buffer = new byte[256];
			int bytesRead = 0;
			// get the real-time data
			int loadLength = stream.ReadInt32(buffer, 0, out bytesRead);
			totalBytesRead = bytesRead;

			if (loadLength == 0)
			{
				// no data
				return true;
			}

			int index = 0;
			for (; index < loadLength && stream.Position < stream.Length-1; index++)
			{
				AgentData	agent = new AgentData();

				agent.id		= stream.ReadUInt16(buffer, 0, out bytesRead);
				totalBytesRead += bytesRead;
				agent.isBusy	= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;

				// Entries are only appended, never cleared, so a reused instance would collect
				// agents across reads.
				skillsetAgents.Add(agent);
			}
			if (index != loadLength)
			{
				log.Error("[20041202113828] Read " + index + " calls - expecting " + loadLength);
				return false;
			}
			return true;
		}
		public int Count
		{
			get {return skillsetAgents.Count;}
		}
	} // end class RealTimeSkillsetAgents
}
