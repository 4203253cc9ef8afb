/*
 * Writes the RptSystemInfo element of a report: the schema version, the application server
 * platform and version, the CC platform and version, and the oldest and newest data times. All of
 * these values are already cached in GlobalData, so no query runs here.
 */
using System;
using System.Data;
using System.Xml;

namespace CCRSAppSvr
{
    /// <summary>
    /// Summary description for HistoricalSystemInfo.
    /// </summary>
    public class HistoricalSystemInfo
    {
        private static readonly CCRSLogger log = 
            CCRSLogManager.GetLogger(typeof(HistoricalSystemInfo));

        // For xml writer
        private const string cSystemInfoTag = "RptSystemInfo";
        private const string cSchemaVerTag = "SchemaVersion";
        private const string cAppSvrPlatformTag = "AppSvrPlatform";
        private const string cAppSvrVerTag = "AppSvrVersion";
        private const string cCCPlatformTag = "CCPlatform";
        private const string cCCPlatformVerTag = "CCPlatformVer";
        private const string cOldestDataTag = "OldestData";
        private const string cNewestDataTag = "NewestData";

        // The db connection
        private IDbConnection m_dbConnection;

        /// <summary>
        /// Only stores the connection; OutputData does not use it.
        /// </summary>
        public HistoricalSystemInfo(IDbConnection globalDbConnection)
        {
            // preset vars for writing the data
            m_dbConnection = globalDbConnection;
        }

        #region Main Method to Retrieve Data
        /// <summary>
        /// Always returns true, though HistoricalQuery checks the result as it does for the other
        /// report sections.
        /// </summary>
        public bool OutputData(XmlTextWriter xmlText)
        {
            xmlText.WriteStartElement(cSystemInfoTag);
            
            {
                XMLVersionElement.OutputXML(xmlText, cSchemaVerTag, GlobalData.xmlSchemaVersion);

                // output times in RPT as local time...

                lock(GlobalData.appSvrConnInfo)
                {
                    // All six values are read inside one lock on appSvrConnInfo, so they come from
                    // a single state with respect to any writer that takes the same lock.
                    xmlText.WriteElementString(cAppSvrPlatformTag, GlobalData.appSvrConnInfo.appSvrPlatform);
                    XMLVersionElement.OutputXML(xmlText, cAppSvrVerTag, GlobalData.appSvrConnInfo.appSvrVersion);
                    xmlText.WriteElementString(cCCPlatformTag, GlobalData.appSvrConnInfo.platformType.Trim());
                    xmlText.WriteElementString(cCCPlatformVerTag, GlobalData.appSvrConnInfo.platformVersion);
                    // The stored times are converted to local time and written in the sortable
                    // form yyyy-MM-ddTHH:mm:ss, unlike the UTC query window used by the other
                    // sections.
                    xmlText.WriteElementString(cOldestDataTag, GlobalData.appSvrConnInfo.oldestDBData.ToLocalTime().ToString("s"));
                    xmlText.WriteElementString(cNewestDataTag, GlobalData.appSvrConnInfo.newestDBData.ToLocalTime().ToString("s"));
                }
            }
            xmlText.WriteEndElement();
            
            return true;
        }
        #endregion Main Method to Retrieve Data
    }
}
