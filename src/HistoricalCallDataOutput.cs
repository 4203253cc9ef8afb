using System;
using System.Data;
using System.Xml;

namespace CCRSAppSvr
{
	public partial class HistoricalCallData
	{
		// Result columns of ClientSQLCommands.GET_CALL_DATA
		private const int		c_colCallGuid				= 0;
		private const int		c_colCallStart				= 1;
		private const int		c_colCallEnd				= 2;
		private const int		c_colCallDone				= 3;
		private const int		c_colCallFinalDiscReason	= 4;
		private const int		c_colCallLine				= 5;
		private const int		c_colCallTargetLine			= 6;
		private const int		c_colCallCLID				= 7;
		private const int		c_colCallDNIS				= 8;
		private const int		c_colCallRuleLine			= 9;
		private const int		c_colCallRuleCLID			= 10;
		private const int		c_colCallRuleDNIS			= 11;
		private const int		c_colConnGuid				= 12;
		private const int		c_colConnDn					= 13;
		private const int		c_colConnDnType				= 14;
		private const int		c_colConnStart				= 15;
		private const int		c_colConnEnd				= 16;
		private const int		c_colConnCallType			= 17;
		private const int		c_colConnDevType			= 18;
		private const int		c_colConnReason				= 19;
		private const int		c_colConnCount				= 20;
		// The twelve blobs follow in the order of the fields they fill
		private const int		c_colConnFirstBlob			= 21;

		// Connection start as read, local time; MinValue when not set
		private DateTime		m_timeConnStart;

		/// <summary>
		/// Writes one RptCallData element per call in the query range: Id, Time, PhysicalLine,
		/// TargetLine (when set and not the physical line), CLID and DNIS (when not blank), one
		/// Connection element per connection, then CLIDDNISRule and FinalDiscReason through
		/// EndCall. The only caller passes false, and nothing in this class, its callers or its
		/// data gives the flag a meaning, so it selects nothing. A failed query is logged and
		/// leaves the section empty; false is returned only when a writer step fails, with
		/// elements left open.
		/// </summary>
		public bool OutputData(bool bReserved)
		{
			IDataReader		rdrCalls	= null;
			Guid			guidCall;

			_tagOpen	= false;
			try
			{
				if (ClientSQLCommands.GET_CALL_DATA(m_dbConnection, out rdrCalls, m_queryStart, m_queryEnd) < 0)
				{
					log.Error("[20261213140200] HistoricalCallData.OutputData GetCallData");
					return true;
				}

				// Rows of one call are adjacent: a new call guid finishes the open call first
				while (rdrCalls.Read())
				{
					guidCall	= new Guid((byte[])rdrCalls[c_colCallGuid]);
					if (!_tagOpen || guidCall != m_guidId)
					{
						if (_tagOpen)
						{
							if (!EndCall(xmlText))
								return false;
							_tagOpen	= false;
						}
						m_guidId	= guidCall;
						ReadCall(rdrCalls);
						if (!StartCall())
							return false;
					}

					// A call without connections in the range has null connection columns
					if (!rdrCalls.IsDBNull(c_colConnGuid))
					{
						ReadConnection(rdrCalls);
						if (!OutputConnection())
							return false;
					}
				}

				if (_tagOpen)
				{
					if (!EndCall(xmlText))
						return false;
					_tagOpen	= false;
				}
			}
			finally
			{
				if (rdrCalls != null && !rdrCalls.IsClosed)
				{
					rdrCalls.Close();
				}
			}
			return true;
		}

		private void ReadCall(IDataReader rdr)
		{
			m_startTime				= GetTimeString(rdr, c_colCallStart);
			m_endTime				= GetTimeString(rdr, c_colCallEnd);
			m_bCallEnded			= !rdr.IsDBNull(c_colCallDone);
			m_finalDisconnectReason	= rdr.IsDBNull(c_colCallFinalDiscReason) ? (byte?)null : (byte)rdr.GetInt16(c_colCallFinalDiscReason);
			m_line					= rdr.IsDBNull(c_colCallLine) ? (Int16)0 : rdr.GetInt16(c_colCallLine);
			m_targetLine			= rdr.IsDBNull(c_colCallTargetLine) ? (Int16)0 : rdr.GetInt16(c_colCallTargetLine);
			m_clid					= GetTrimmedString(rdr, c_colCallCLID);
			m_dnis					= GetTrimmedString(rdr, c_colCallDNIS);
			m_clidRuleLine			= rdr.IsDBNull(c_colCallRuleLine) ? (Int16)0 : rdr.GetInt16(c_colCallRuleLine);
			m_clidRuleClid			= GetTrimmedString(rdr, c_colCallRuleCLID);
			m_clidRuleDnis			= GetTrimmedString(rdr, c_colCallRuleDNIS);
		}

		private bool StartCall()
		{
			xmlText.WriteStartElement(c_strRptCallTag);
			_tagOpen	= true;

			xmlText.WriteElementString(GlobalData.g_strIdTag, "{" + m_guidId.ToString() + "}");
			if (!XMLTimeSpanElement.OutputXML(xmlText, GlobalData.g_strTimeTag, m_startTime, m_endTime))
				return false;
			xmlText.WriteElementString(GlobalData.g_strPhysicalLineTag, m_line.ToString());
			if (m_targetLine > 0 && m_targetLine != m_line)
				xmlText.WriteElementString(GlobalData.g_strTargetLineTag, m_targetLine.ToString());
			if (m_clid.Length > 0)
				xmlText.WriteElementString(GlobalData.g_strCLIDTag, m_clid);
			if (m_dnis.Length > 0)
				xmlText.WriteElementString(GlobalData.g_strDNISTag, m_dnis);
			return true;
		}

		private void ReadConnection(IDataReader rdr)
		{
			m_connGuid		= new Guid((byte[])rdr[c_colConnGuid]);
			m_connDn		= GetTrimmedString(rdr, c_colConnDn);
			m_connDnType	= rdr.IsDBNull(c_colConnDnType) ? (byte)0 : (byte)rdr.GetInt16(c_colConnDnType);
			m_timeConnStart	= rdr.IsDBNull(c_colConnStart) ? DateTime.MinValue : rdr.GetDateTime(c_colConnStart).ToLocalTime();
			m_connStart		= GetTimeString(rdr, c_colConnStart);
			m_connEnd		= GetTimeString(rdr, c_colConnEnd);
			m_connCallType	= rdr.IsDBNull(c_colConnCallType) ? (byte)0 : (byte)rdr.GetInt16(c_colConnCallType);
			m_connDevType	= rdr.IsDBNull(c_colConnDevType) ? (byte)0 : (byte)rdr.GetInt16(c_colConnDevType);
			m_connReason	= rdr.IsDBNull(c_colConnReason) ? (byte)0 : (byte)rdr.GetInt16(c_colConnReason);
			m_connCount		= rdr.IsDBNull(c_colConnCount) ? (Int16)0 : rdr.GetInt16(c_colConnCount);

			agtInfo				= GetBlob(rdr, c_colConnFirstBlob);
			acInfo				= GetBlob(rdr, c_colConnFirstBlob + 1);
			helpReqInfo			= GetBlob(rdr, c_colConnFirstBlob + 2);
			helpReqRespInfo		= GetBlob(rdr, c_colConnFirstBlob + 3);
			ssInfo				= GetBlob(rdr, c_colConnFirstBlob + 4);
			ssPriInfo			= GetBlob(rdr, c_colConnFirstBlob + 5);
			callerInputRuleInfo	= GetBlob(rdr, c_colConnFirstBlob + 6);
			supervisedInfo		= GetBlob(rdr, c_colConnFirstBlob + 7);
			confInfo			= GetBlob(rdr, c_colConnFirstBlob + 8);
			holdInfo			= GetBlob(rdr, c_colConnFirstBlob + 9);
			textchatInfo		= GetBlob(rdr, c_colConnFirstBlob + 10);
			browserInfo			= GetBlob(rdr, c_colConnFirstBlob + 11);
		}

		/// <summary>
		/// One Connection element: the core fields, then the blobs in database order (agents with
		/// their activity codes and help requests, skill sets with their priority changes and
		/// applied caller input rules, supervision, conferences, hold, text chat and browser
		/// spans). An empty or null blob writes nothing.
		/// </summary>
		private bool OutputConnection()
		{
			string		strConnGuid	= m_connGuid.ToString();
			int			nAgt		= NumEntries(agtInfo, GlobalData.nBlobAgtInfoBytesPerEntry);
			int			nAC			= NumEntries(acInfo, GlobalData.nBlobACInfoBytesPerEntry);
			int			nHelpReq	= NumEntries(helpReqInfo, GlobalData.nBlobHelpReqInfoBytesPerEntry);
			int			nHelpResp	= NumEntries(helpReqRespInfo, GlobalData.nBlobHelpReqRespInfoBytesPerEntry);
			int			nSS			= NumEntries(ssInfo, GlobalData.nBlobSSInfoBytesPerEntry);
			int			nSSPri		= NumEntries(ssPriInfo, GlobalData.nBlobSSPriorityInfoBytesPerEntry);
			int			nRule		= NumEntries(callerInputRuleInfo, GlobalData.nBlobCallerInputRuleInfoBytesPerEntry);
			int			nSuper		= NumEntries(supervisedInfo, GlobalData.nBlobSupervisedInfoBytesPerEntry);
			int			nConf		= NumEntries(confInfo, GlobalData.nBlobConfInfoBytesPerEntry);

			xmlText.WriteStartElement(GlobalData.g_strRptCallConnectionTag);

			HistoricalCallConnData connData = new HistoricalCallConnData();
			connData.Initialize(m_guidId.ToString());
			if (!connData.OutputData(xmlText, strConnGuid, m_connDn, m_connDnType, m_connStart, m_connEnd,
					m_connCallType, m_connDevType, m_connReason))
				return false;

			if (nAgt > 0)
			{
				HistoricalCallConnAgent agent = new HistoricalCallConnAgent();
				agent.Initialize(strConnGuid);
				if (nAC > 0)
					agent.InitializeAC(ref acInfo, ref nAC);
				if (nHelpReq > 0)
					agent.InitializeHelpReq(ref helpReqInfo, ref nHelpReq);
				if (nHelpResp > 0)
					agent.InitializeHelpReqResp(ref helpReqRespInfo, ref nHelpResp);
				if (!agent.OutputData(xmlText, ref agtInfo, ref nAgt))
					return false;
			}

			if (nSS > 0)
			{
				HistoricalCallConnSkillSet ss = new HistoricalCallConnSkillSet();
				// EnterSSTime is written when it equals the connection start, both in local time
				ss.Initialize(strConnGuid, m_timeConnStart);
				if (nSSPri > 0)
					ss.InitializePriorityChange(ref ssPriInfo, ref nSSPri);
				if (nRule > 0)
					ss.InitializeAppliedCallerInputRule(ref callerInputRuleInfo, ref nRule);
				if (!ss.OutputData(xmlText, ref ssInfo, ref nSS))
					return false;
			}

			if (nSuper > 0)
			{
				HistoricalCallConnSupervisedInfo super = new HistoricalCallConnSupervisedInfo();
				super.Initialize(strConnGuid);
				if (!super.OutputData(xmlText, ref supervisedInfo, ref nSuper))
					return false;
			}

			if (nConf > 0)
			{
				HistoricalCallConnConferenceInfo conf = new HistoricalCallConnConferenceInfo();
				conf.Initialize(strConnGuid);
				if (!conf.OutputData(xmlText, ref confInfo, ref nConf))
					return false;
			}

			if (!OutputTimeSpans(xmlText, GlobalData.g_strHoldTimeTag, holdInfo, GlobalData.nBlobHoldInfoBytesPerEntry,
					c_indexHoldTimeStart, c_indexHoldTimeEnd))
				return false;
			if (!OutputTimeSpans(xmlText, GlobalData.g_strTextChatTimeTag, textchatInfo, GlobalData.nBlobTextChatInfoBytesPerEntry,
					c_indexTextChatTimeStart, c_indexTextChatTimeEnd))
				return false;
			if (!OutputTimeSpans(xmlText, GlobalData.g_strBrowserTimeTag, browserInfo, GlobalData.nBlobBrowserInfoBytesPerEntry,
					c_indexBrowserTimeStart, c_indexBrowserTimeEnd))
				return false;

			xmlText.WriteEndElement();
			return true;
		}

		/// <summary>
		/// One span element per blob entry, times as 4-byte big-endian seconds since 1970 UTC,
		/// written in local time. An end of 0 (span still running) leaves End out.
		/// </summary>
		internal static bool OutputTimeSpans(XmlTextWriter xmlText, string strTag, byte[] blob, int bytesPerEntry,
			int indexStart, int indexEnd)
		{
			int			nEntries	= NumEntries(blob, bytesPerEntry);
			DateTime	timeStart;
			DateTime	timeEnd;

			for (int index = 0; index < nEntries * bytesPerEntry; index += bytesPerEntry)
			{
				timeStart	= GlobalData.SecInBytesToDateTime(ref blob, index + indexStart);
				timeEnd		= GlobalData.SecInBytesToDateTime(ref blob, index + indexEnd);
				if (!XMLTimeSpanElement.OutputXML(xmlText, strTag, timeStart.ToString("s"),
						timeEnd == DateTime.MinValue ? "" : timeEnd.ToString("s")))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Whole entries in a blob; a trailing partial entry is logged and skipped.
		/// </summary>
		private static int NumEntries(byte[] blob, int bytesPerEntry)
		{
			if (blob == null || bytesPerEntry <= 0)
				return 0;
			if (blob.Length % bytesPerEntry != 0)
				log.Error("[20261213140300] Blob of " + blob.Length + " bytes is not a multiple of " + bytesPerEntry);
			return blob.Length / bytesPerEntry;
		}

		private static byte[] GetBlob(IDataReader rdr, int col)
		{
			return rdr.IsDBNull(col) ? null : (byte[])rdr[col];
		}

		private static string GetTrimmedString(IDataReader rdr, int col)
		{
			return rdr.IsDBNull(col) ? "" : rdr.GetString(col).Trim();
		}

		// Stored UTC, written local in sortable format; "" when not set
		private static string GetTimeString(IDataReader rdr, int col)
		{
			return rdr.IsDBNull(col) ? "" : rdr.GetDateTime(col).ToLocalTime().ToString("s");
		}
	}
}
