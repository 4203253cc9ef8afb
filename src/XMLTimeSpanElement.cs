/*
 * Writes one XML element whose Start attribute is always present and whose End attribute appears
 * only for non-empty end text.
 */
using System.Xml;

namespace CCRSAppSvr
{
	public class XMLTimeSpanElement
	{
		private	static readonly CCRSLogger log = 
			CCRSLogManager.GetLogger(typeof(XMLTimeSpanElement));
        public const int c_nNumTimeSpanAttrib = 2;
		public XMLTimeSpanElement()
		{
		}
		static public bool OutputXML(XmlTextWriter xmlText,
			string strTagName, string timeStart, string timeEnd)
		{
			xmlText.WriteStartElement(strTagName);
			xmlText.WriteAttributeString("Start",timeStart);
			// only output end if something is present
			if(0 < timeEnd.Length)
			{
				xmlText.WriteAttributeString("End", timeEnd);
			}
			xmlText.WriteEndElement();
			return true;
		}


	}
}
