/*
 * Writes an ErrorData XML document holding the request time, the current local time (both in
 * sortable "s" form), the request string and a reason. It flushes the writer but does not close
 * it.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class ErrorData
	{
		//
		// Module Name: ErrorData.cs
		//
		// Classes defined:
		//	ErrorData
		//
		/*************************************************************************************/
		private const string cErrorDataTag = "ErrorData";
		private const string cReqStringTag = "ReqString";
		/// <summary>The reasons written as Reason are the strings of GlobalData.SevereErrorReasons.</summary>
		public class ErrorCodeType : GlobalData.SevereErrorReasons { }
		protected ErrorData()
		{
		}

		public static bool OutputError(ChunkedStreamWriter writer, string reason, DateTime reqTime, string reqString)
		{
			XmlTextWriter xtw = new XmlTextWriter (writer);
			xtw.Formatting = Formatting.Indented;
			// Indented formatting with zero indentation still puts each element on its own line
			// but adds no leading spaces.
			xtw.Indentation = 0;		// basically turn off indentation to save space
			return OutputError(xtw, reason, reqTime, reqString);
		}

		public static bool OutputError(XmlTextWriter xmlText, string reason, DateTime reqTime, string reqString)
		{
			xmlText.WriteStartDocument();
			xmlText.WriteStartElement (ErrorData.cErrorDataTag);
			xmlText.WriteElementString ("ReqTime", reqTime.ToString("s"));
			xmlText.WriteElementString ("Time", DateTime.Now.ToString("s"));
			xmlText.WriteElementString (ErrorData.cReqStringTag, reqString);
			xmlText.WriteElementString ("Reason", reason);
			xmlText.WriteEndElement();
			xmlText.WriteEndDocument();
			xmlText.Flush();
			// Always true; exceptions from the writer propagate to the caller.
			return true;
		}
	}
}
