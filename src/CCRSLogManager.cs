using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;

namespace CCRSAppSvr 
{
	class CCRSLogManager 
	{
		private static Hashtable loggers = null;
		private static object _logLock = new Object();
		private static string _logName = "";
		private static CCRSLogger.LogLevel _logLevel;
		private static CCRSLogger.LogLevel _logLevelOriginal;
		private static uint _logFileSizeInKBytes;

		private CCRSLogManager() {}
 
		/// <summary>
		/// Read the logging configuration items from the
		/// application configuration.
		/// </summary>
		private static void GetNNUConfig() 
		{
			if (_logName.Length == 0)
			{
				try
				{
					NameValueCollection appConfig = (NameValueCollection)ConfigurationSettings.GetConfig("CCRSAppServer");
					string configLoglevel = appConfig.Get("loglevel");
					// The config value is multiplied by 1024; for example, logsize 20 gives 20480.
					// A missing or unknown loglevel falls to DEBUG.
					_logFileSizeInKBytes = Convert.ToUInt32(appConfig.Get("logsize"), 10) * 1024;
					_logName = appConfig.Get("logname") ?? "CCRSAppServer.log";
					switch (configLoglevel)
					{
						case "DEBUG"   :
							_logLevel = CCRSLogger.LogLevel.DEBUG;
							break;
						case "INFO"    :
							_logLevel = CCRSLogger.LogLevel.INFO;
							break;
						case "WARN"    :
							_logLevel = CCRSLogger.LogLevel.WARN;
							break;
						case "ERROR"   :
							_logLevel = CCRSLogger.LogLevel.ERROR;
							break;
						case "FATAL"   :
							_logLevel = CCRSLogger.LogLevel.FATAL;
							break;
						default        :
							_logLevel = CCRSLogger.LogLevel.DEBUG;
							break;
					}
				}
				catch (Exception err)
				{
					Console.WriteLine("Logging config error {0}",err.ToString()) ;
					_logLevel = CCRSLogger.LogLevel.DEBUG;
					// The fallbacks apply when anything in reading the section throws.
					_logFileSizeInKBytes = 20480;
					_logName = "CCRSAppServer.log";
				}
				// Remembered so ToggleDebugLogLevel can return to the configured level.
				_logLevelOriginal = _logLevel;
			}
			return;
		}

		/// <summary>
		/// GetLogger returns instance of CCRS logger for given 
		/// type. 
		/// </summary>
		/// <param name="type">Type of class which wishes to log to logger 
		/// which is returned.</param>
		public static CCRSLogger GetLogger(Type type) 
		{
			CCRSLogger logger = null;
			lock(_logLock)
			{
				if (loggers == null) 
				{
					loggers = new Hashtable();
				}
				
				// There is one cached logger per type name. A new logger takes the current level,
				// so one created while debug is toggled on starts at DEBUG.
				logger = loggers[type.FullName] as CCRSLogger;
				if (logger == null)	
				{
					GetNNUConfig();
					logger = new CCRSLogger(type, _logLevel);
					logger.InitLogger(_logName, _logFileSizeInKBytes);
					loggers[type.FullName] = logger;
				}
			}
			return logger;
		}

		/// <summary>
		/// Switch the loglog level between debug and logLevelOriginal 
		/// It will not switch if the log level is DEBUG already.
		/// </summary>
		public static void ToggleDebugLogLevel()
		{
			CCRSLogger logger = null;
			lock(_logLock)
			{
				// This does nothing when DEBUG is the configured level. Otherwise it flips between
				// DEBUG and the configured level and applies the result to every cached logger.
				if ((loggers != null)&&(_logLevelOriginal != CCRSLogger.LogLevel.DEBUG))
				{
					if(_logLevelOriginal == _logLevel)
					{
						_logLevel = CCRSLogger.LogLevel.DEBUG;
					}
					else
					{
						_logLevel = _logLevelOriginal;
					}

					//refine all loggers
					foreach (string typeName in loggers.Keys)
					{
						logger = loggers[typeName] as CCRSLogger;
						logger.SetLogLevel(_logLevel);
					}
				}
			}
		}	
	}	
}
