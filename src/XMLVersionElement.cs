/*
 * Writes a Version as an element holding Major, Minor, Build and Revision child elements, and
 * reads that same shape back into a Version.
 */
using System;
using System.Xml;

namespace CCRSAppSvr
{
	public class XMLVersionElement
	{
		#region Constants

		private const string cMajor = "Major";
		private const string cMinor = "Minor";
		private const string cBuild = "Build";
		private const string cRev = "Revision";

		#endregion
		#region XML

		static public bool OutputXML(XmlTextWriter xmlText, string tagName, Version version)
		{
			xmlText.WriteStartElement(tagName);
			xmlText.WriteElementString(cMajor, version.Major.ToString());
			xmlText.WriteElementString(cMinor, version.Minor.ToString());
			// A Version made from two or three parts reports -1 for each missing part, and that -1
			// is written as it is.
			xmlText.WriteElementString(cBuild, version.Build.ToString());
			xmlText.WriteElementString(cRev, version.Revision.ToString());
			xmlText.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Reads the form OutputXML writes.
		/// </summary>
		static public Version ReadXML(XmlNode node)
		{
			// A missing child element makes the indexer return null and this call throw; a written
			// -1 is rejected by the four-part Version constructor with
			// ArgumentOutOfRangeException.
			return new Version(Convert.ToInt32(node[cMajor].InnerText), Convert.ToInt32(node[cMinor].InnerText),
				Convert.ToInt32(node[cBuild].InnerText), Convert.ToInt32(node[cRev].InnerText));
		}

		#endregion
	}
}
