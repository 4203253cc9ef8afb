/*
 * Event data holding one timestamp, which ToString returns in the sortable "s" date format.
 */
using System;

namespace CCRSAppSvr
{
	public class NoRTInfoEventArgs : EventArgs
	{
		private readonly DateTime lastDetectedRTInfo;

		public NoRTInfoEventArgs(DateTime lastDetectedRTTime)
		{
			lastDetectedRTInfo = lastDetectedRTTime;
		}

		public override string ToString()
		{
			return lastDetectedRTInfo.ToString("s");
		}
	}
}
