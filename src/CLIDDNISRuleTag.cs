using System;
using System.Xml;

namespace CCRSAppSvr
{	
	/// <summary>
	/// Class defining the CLIDDNISRule Tag for the config.xml
	/// and the methods associated with it.
	/// </summary>
	public class CLIDDNISRuleTag
	{
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(CLIDDNISRuleTag));		

		public const int c_nMaxNumCLIDDNISAttributes = 3; //can have Line, Domain and any other together

		private string m_strLine;
		private string m_strCLID;
		private string m_strDNIS;

		public CLIDDNISRuleTag()
		{
			m_strCLID	= "";
			m_strDNIS	= "";
			m_strLine   = "";
		}

		/// <summary>
		/// Initializes the Config Tag
		/// </summary>
		/// <param name="szLine">line contact is using.  Call type will be restricted.</param>
		/// <param name="szCLID">CLID for this domain.</param>
		/// <param name="szDNIS">range of DNIS values for this domain.</param>
		public bool Initialize(string szLine, string szCLID, string szDNIS)
		{						
			// This rejects only an empty Line together with null CLID and DNIS. Empty strings for
			// CLID or DNIS count as supplied.
			if(szLine == "" && szCLID == null && szDNIS == null)
			{
				log.Error("[200303061448] CLIDDNISRuleTag.Initialize All Params Invalid");
				return false;
			}
			else
			{ 
				if (szLine != "") m_strLine = szLine.ToString(); else m_strLine = "";
				if(szCLID != null) m_strCLID	= szCLID; else m_strCLID	= "";
				if(szDNIS != null) m_strDNIS	= szDNIS; else m_strDNIS	= "";
			}
			return true;
		}

		/// <summary>
		/// Output the data in this object into CLIDDNISRule Tag  and send it to the XMLTextWriter obj xmlText.
		/// </summary>
		/// <param name="xmlText">string xml</param>
		public bool OutputData(XmlTextWriter xmlText)
		{


			// The element is always written, even with no attributes when every field is blank.
			xmlText.WriteStartElement ("CLIDDNISRule");
			
			// The value is trimmed before both the check and the output. A Line of "0" is treated
			// as absent.
			if(!m_strLine.Trim().Equals("") && !m_strLine.Trim().Equals("0"))
			{
				xmlText.WriteAttributeString("Line", m_strLine.Trim());
			}

			if(!m_strCLID.Trim().Equals(""))
			{
				xmlText.WriteAttributeString("CLID", m_strCLID.Trim());
			}

			if(!m_strDNIS.Trim().Equals(""))
			{
				xmlText.WriteAttributeString("DNIS", m_strDNIS.Trim());
			}
			
			xmlText.WriteEndElement ();
			return true;
		}	
	}
}
