/*
 * Builds one RptErrorData element that reports a span of time with no usable report data.
 * Initialize stores the start and end times and a reason, and OutputData writes them as an
 * ErrorTime span followed by a Reason text.
 */
using System.Xml;

namespace CCRSAppSvr
{
	/// <summary>
	/// Summary description for HistoricalError.
	/// </summary>
	public class HistoricalError
	{
        private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HistoricalError));

        private const string c_strRptErrorTag = "RptErrorData";
        private const string c_strRptErrTimeTag = "ErrorTime";
        private const string c_strRptErrDataDeleteErr = "DataDelete";
        private const string c_strRptErrNoDataErr = "NoDataAvailable";
        private const string c_strRptErrCCNotInstErr = "CCNotInstalled";

        public enum _enErrReason
		{
			DataDelete,
			NoData,
			CCNotInst
		};

		_enErrReason m_enReason;
		string m_timeStartErr;
		string m_timeEndErr;

		public HistoricalError()
		{
			// These defaults, CCNotInst with empty times, are exactly what OutputData writes if
			// Initialize is never called.
			m_enReason = _enErrReason.CCNotInst;
			m_timeStartErr = "";
			m_timeEndErr = "";
		}

		/// <summary>
		/// Stores the values without checking them, and always returns true.
		/// </summary>
		public bool		Initialize(string timeStartErr, string timeEndErr, _enErrReason enReason)
		{
			m_timeStartErr	= timeStartErr;
			m_timeEndErr	= timeEndErr;
			m_enReason		= enReason;

			return true;
		}

		public bool OutputData (XmlTextWriter xmlText)
		{
            xmlText.WriteStartElement(c_strRptErrorTag);
            			
			// When this fails, false is returned after the RptErrorData start element has already
			// been written.
			if (!XMLTimeSpanElement.OutputXML(xmlText, c_strRptErrTimeTag, m_timeStartErr, m_timeEndErr))
			{
			    return false;
			}

			switch (m_enReason)
			{
				case _enErrReason.DataDelete:
                    xmlText.WriteElementString ("Reason", c_strRptErrDataDeleteErr);					                
					break;
				case _enErrReason.NoData:
                    xmlText.WriteElementString ("Reason", c_strRptErrNoDataErr);					                
					break;
				case _enErrReason.CCNotInst:
                    xmlText.WriteElementString ("Reason", c_strRptErrCCNotInstErr);					                
					break;
				// Reached only when an integer outside the three named values is cast to the enum.
				// An empty Reason element is still written in that case.
				default:
					log.Error("[20050617101500] Unrecognized reason " + m_enReason);
                    xmlText.WriteElementString ("Reason", "");					                
					break;
			}
			return true;
		}
	}
}
