/*
 * Supplies connection settings: GetCurrentData returns a fixed host address and fixed HTTP,
 * control, real-time and history ports plus an SSL flag, all taken from constants in this class.
 */
using Microsoft.Win32;

namespace CCRSAppSvr
{
	//*************** RegistryUtil Class **************
	public class RegistryUtil
	{
		/// <summary>
		/// Registry key and value names for these settings.
		/// </summary>
		private const string cAppSvrKey = "SOFTWARE\\Minotra Networks\\CCRSAppSvr";
		private const string cCPAddressValue = "CPAddress";
		private const string cHttpPortValue = "HttpPort";
		private const string cUseSSLValue = "UseSSL";
		private const string cCtrlPortValue = "CtrlPort";
		private const string cRTPortValue = "RTPort";
		private const string cHstPortValue = "HstPort";
		private const int cDefaultHttpPort = 8088;
		private const bool cDefaultUseSSLValue = true;
		private const int cDefaultCtrlPort = 2223;
		private const int cDefaultRTPort = 2224;
		private const int cDefaultHstPort = 2225;

		public RegistryUtil() {}

		//***************************************
		public static bool GetCurrentData(out string ipAddress, 
			out int httpPort, out bool useSSL, out int ctrlPort, 
			out int rtPort, out int hstPort)
		{
			// Every out value is set from a constant and the method always returns true; nothing
			// is read from the registry.
			ipAddress = "127.0.0.1";
			httpPort = cDefaultHttpPort;
			useSSL = cDefaultUseSSLValue;
			ctrlPort = cDefaultCtrlPort;
			rtPort = cDefaultRTPort;
			hstPort = cDefaultHstPort;

			return true;
		}//GetCurrentData

	}//RegistryUtil

}//CCRSAppSvr namespace
