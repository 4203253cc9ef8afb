/*
 * Checks the decoders that turn stored binary blobs into report XML. Each test builds a blob of
 * whole entries and divides its length by the entry size from GlobalData to get the count. An
 * OutputData method then writes into a Root element, which Write parses back for the asserts.
 * Expected times go through Local, so they match in any time zone.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CCRSAppSvr;
using Xunit;

// Blob decoding behind the historical call report: fixed-size entries, ids and times
// big-endian, times as seconds since 1970 UTC written in local time.
public class CallReportTests
{
	/// <summary>
	/// Big-endian: 0x01020304 gives the bytes 01 02 03 04, and each cast keeps only the low 8 bits
	/// of its shift.
	/// </summary>
	static byte[] Time(uint seconds)
	{
		return new byte[] { (byte)(seconds >> 24), (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds };
	}

	/// <summary>
	/// Uses the sortable form yyyy-MM-ddTHH:mm:ss, converted to the test host's zone.
	/// </summary>
	static string Local(uint seconds)
	{
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime().ToString("s");
	}

	static byte[] Join(params byte[][] parts)
	{
		return parts.SelectMany(p => p).ToArray();
	}

	/// <summary>
	/// Wraps the output in Root so several sibling elements still parse as one document. Flush must
	/// come before the StringWriter is read.
	/// </summary>
	static XElement Write(Action<XmlTextWriter> write)
	{
		StringWriter sw = new StringWriter();
		XmlTextWriter xml = new XmlTextWriter(sw);
		xml.WriteStartElement("Root");
		write(xml);
		xml.WriteEndElement();
		xml.Flush();
		return XElement.Parse(sw.ToString());
	}

	const uint T1 = 1797156000;	// 2026-12-13 10:00:00 UTC
	const uint T2 = 1797156060;
	const uint T3 = 1797159600;

	[Fact]
	public void SupervisedBlobOfTwoEntriesGivesTwoElementsWithBigEndianIdsAndTimes()
	{
		// Each entry here is a 2-byte id followed by a 4-byte start and end. The id 0x00 0x2a
		// reads as 42 and 0x01 0x00 as 256, which proves the high byte comes first.
		byte[] blob = Join(new byte[] { 0x00, 0x2a }, Time(T1), Time(T2), new byte[] { 0x01, 0x00 }, Time(T2), Time(T3));
		// blob and n go by ref, so OutputData may change them; the test reads neither afterwards.
		int n = blob.Length / GlobalData.nBlobSupervisedInfoBytesPerEntry;

		XElement root = Write(x => new HistoricalCallConnSupervisedInfo().OutputData(x, ref blob, ref n));

		XElement[] infos = root.Elements("SupervisedInfo").ToArray();
		Assert.Equal(2, infos.Length);
		Assert.Equal(new[] { "42", "256" }, infos.Select(i => (string)i.Element("Id")));
		Assert.Equal(new[] { Local(T1), Local(T2) }, infos.Select(i => (string)i.Element("Time").Attribute("Start")));
		Assert.Equal(new[] { Local(T2), Local(T3) }, infos.Select(i => (string)i.Element("Time").Attribute("End")));
	}

	[Fact]
	public void AgentBlobOfTwoEntriesGivesTwoAgentsEachWithItsOwnFields()
	{
		// The first entry, id 0x012c = 300, has the bytes 7, 1, 1 after its id and yields SSId 7
		// and an Answered element. The second, id 42, has zeros there and yields neither.
		byte[] blob = { 0x01, 0x2c, 7, 1, 1, 0x00, 0x2a, 0, 0, 0 };
		int n = blob.Length / GlobalData.nBlobAgtInfoBytesPerEntry;
		HistoricalCallConnAgent agent = new HistoricalCallConnAgent();
		agent.Initialize("conn");

		XElement root = Write(x => agent.OutputData(x, ref blob, ref n));

		XElement[] agents = root.Elements("AgntInfo").ToArray();
		Assert.Equal(new[] { "300", "42" }, agents.Select(a => (string)a.Element("Id")));
		Assert.Equal("7", (string)agents[0].Element("SSId"));
		Assert.NotNull(agents[0].Element("Answered"));
		Assert.Null(agents[1].Element("SSId"));
		Assert.Null(agents[1].Element("Answered"));
	}

	[Fact]
	public void ConferenceCallIdsReadLikeTheGuidsOfTheCallsTheyName()
	{
		Guid a = Guid.NewGuid();
		Guid b = Guid.NewGuid();
		// Each entry is the 16 bytes of Guid.ToByteArray, then a start and an end. The expected
		// text is the Guid's default form in braces, so the decoder must read the bytes in Guid's
		// own byte order.
		byte[] blob = Join(a.ToByteArray(), Time(T1), Time(T2), b.ToByteArray(), Time(T2), Time(T3));
		int n = blob.Length / GlobalData.nBlobConfInfoBytesPerEntry;

		XElement root = Write(x => new HistoricalCallConnConferenceInfo().OutputData(x, ref blob, ref n));

		Assert.Equal(new[] { "{" + a + "}", "{" + b + "}" },
			root.Elements("ConferenceInfo").Select(c => (string)c.Element("CallId")));
		// The last entry's end shows the second entry was read at the right offset.
		Assert.Equal(Local(T3), (string)root.Elements("ConferenceInfo").Last().Element("Time").Attribute("End"));
	}

	[Fact]
	public void CallerInputRuleKeepsAllTwentyMatchStringBytesOfEachEntry()
	{
		// Each entry is a table number byte, 20 ASCII match bytes and a routing step byte. The
		// match strings fill all 20 bytes, so trimming or an early stop shows up as a shortened
		// string.
		byte[] blob = Join(new byte[] { 2 }, System.Text.Encoding.ASCII.GetBytes("12345678901234567890"), new byte[] { 6 },
			new byte[] { 5 }, System.Text.Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRST"), new byte[] { 8 });
		int n = blob.Length / GlobalData.nBlobCallerInputRuleInfoBytesPerEntry;

		XElement root = Write(x => new HistoricalCallConnSkillSetAppliedCallerInputRule().OutputData(x, ref blob, ref n));

		XElement[] rules = root.Elements("AppliedCallerInputRule").ToArray();
		Assert.Equal(new[] { "12345678901234567890", "ABCDEFGHIJKLMNOPQRST" }, rules.Select(r => (string)r.Element("MatchString")));
		Assert.Equal(new[] { "2", "5" }, rules.Select(r => (string)r.Element("TableNum")));
		Assert.Equal(new[] { "6", "8" }, rules.Select(r => (string)r.Element("RtgStep")));
	}

	[Fact]
	public void HoldBlobGivesOneSpanPerEntryAndAnOpenSpanHasNoEnd()
	{
		// Two 8-byte start/end pairs. The second end is 0, which marks a span that is still open.
		byte[] blob = Join(Time(T1), Time(T2), Time(T3), Time(0));

		XElement root = Write(x => HistoricalCallData.OutputTimeSpans(x, "HoldTime", blob,
			GlobalData.nBlobHoldInfoBytesPerEntry, 0, 4));

		XElement[] spans = root.Elements("HoldTime").ToArray();
		Assert.Equal(new[] { Local(T1), Local(T3) }, spans.Select(s => (string)s.Attribute("Start")));
		Assert.Equal(Local(T2), (string)spans[0].Attribute("End"));
		// An end of 0 gives no End attribute rather than a time in 1970.
		Assert.Null(spans[1].Attribute("End"));
	}
}
