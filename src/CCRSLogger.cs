using System;
using System.Runtime.InteropServices;

namespace CCRSAppSvr 
{
	/// <summary>
	/// Wraps the native NnuShared diagnostics library. Every entry this class writes goes only to
	/// the registered log file.
	/// </summary>
	class CCRSLogger {

		#region NnuShared API

		[DllImport("NnuShared")]
		public static extern uint NnuDiagRegisterModule(	string moduleName,				// [in] name of this module as it appears in the log
															string moduleNameInLog,			// --OBSOLETE-- previously used for sotre name
															string eventSource,				// --OBSOLETE-- previously used for Event Log
															string logFileName,				// [in] name of log file to create/use for file logging
															out uint nnuDiagHandle);		// [out] on success, the handle to use for log calls

		/// <summary>
		/// Every caller in this class passes 0 for logEntryId.
		/// </summary>
		[DllImport("NnuShared")]
		public static extern uint NnuDiagAddLogEntry(uint nnuDiagHandle,					// [in] handle returned from RegisterModule
														byte destinationLogs,				// [in] bitmask composed of log destination flags
														ushort severity,					// [in] severity of log.  use on of the severity flags
														uint logEntryId,					// [in] not currently used
														string logEntry);					// [in] message to log

		[DllImport("NnuShared")]
		public static extern uint NnuDiagSetMaxFileSize(	string logFileName,				// [in] name of log file to change
															uint maxSizeInKBytes);			// [in] max size (in KB)

		#endregion

		#region CCRSLogger Class

		/// <summary>
		/// The order matters. A message is written when the logger level is less than or equal to
		/// the message level, so DEBUG passes everything and FATAL passes only Fatal.
		/// </summary>
		public enum LogLevel 
		{
			DEBUG,
			INFO,
			WARN,
			ERROR,
			FATAL
		}

		//NNU log flags
		public const byte NNU_DIAG_LOG_TO_EVENT         = 0x01; // log entry to Windows Event Viewer
		public const byte NNU_DIAG_LOG_TO_REGISTERED_FILE   = 0x02; // log entry to registered log file
		public const byte NNU_DIAG_LOG_TO_NNUDIAG_FILE	= 0x04; // log entry to \nnu\logs\nnudiag.log
		/// <summary>
		/// These are combined destination flags: 0x07 is 0x01|0x02|0x04, 0x03 is 0x01|0x02 and 0x06
		/// is 0x02|0x04.
		/// </summary>
		public const byte NNU_DIAG_LOG_TO_ERN			= 0x07; // log entry to all destinations
		public const byte NNU_DIAG_LOG_TO_ER			= 0x03; // log entry to Event Viewer and Registered log file
		public const byte NNU_DIAG_LOG_TO_RN			= 0x06; // log entry to \nnu\logs\nnudiag.log and Registered log file

		//NNU log severities
		public const ushort NNU_DIAG_SEVERITY_ERROR	= 0x0001;
		public const ushort NNU_DIAG_SEVERITY_WARNING	= 0x0002;
		public const ushort NNU_DIAG_SEVERITY_INFO	= 0x0004;
		public const ushort NNU_DIAG_SEVERITY_DEBUG	= 0x0008;

		private string m_loggerName;
		private uint m_handle;
		private LogLevel m_level;


		public CCRSLogger(Type type, LogLevel level) 
		{
			m_loggerName = type.FullName;
			m_level = level; 
		}

		public void SetLogLevel(CCRSLogger.LogLevel level)
		{
			m_level = level;
		}
		
		/// <summary>
		/// This does nothing. Native registration happens in InitLogger when the manager creates
		/// the logger.
		/// </summary>
		public void Init()
		{
		}

		public void InitLogger(string logFileName, uint fileSizeInKBytes)
		{
			// The two branches differ only in the second argument, which the declaration above
			// marks obsolete.
			if (Char.IsLetterOrDigit(m_loggerName[0]))
			{
				NnuDiagRegisterModule(m_loggerName, m_loggerName, null, logFileName, out m_handle);	//first loggers are not obfuscated but it does not matter
			}
			else
			{
				NnuDiagRegisterModule(m_loggerName, "obfuscated", null, logFileName, out m_handle);	//other loggers are obfuscated but it does not matter
			}

			// Every logger sharing this file sets its maximum size again with the same value.
			NnuDiagSetMaxFileSize(logFileName, fileSizeInKBytes);	
		}

		public void Debug(string message) 
		{ 
			if (m_level <= LogLevel.DEBUG)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_DEBUG, 0, message);
			}		
		}

		public void  Debug(string message, Exception t)
		{ 
			if (m_level <= LogLevel.DEBUG)
			{
				// The exception overloads write two entries: the message with exception type and
				// text, then the stack trace.
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_DEBUG, 0, 
					message + " Exception: " + t.GetType().FullName + " Message: " + t.Message); 
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_DEBUG, 0, 
					t.StackTrace);
			}
		}
		 
		public void Info(string message) 
		{ 
			if (m_level <= LogLevel.INFO)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_INFO, 0, message); 
			}
		}

		public void Info(string message, Exception t) 
		{ 
			if (m_level <= LogLevel.INFO)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_INFO, 0, 
					message + " Exception: " + t.GetType().FullName + " Message: " + t.Message); 
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_INFO, 0, 
					t.StackTrace);
			}
		}
		 
		public void Warn(string message) 
		{ 
			if (m_level <= LogLevel.WARN)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_WARNING, 0, message); 
			}
		}

		public void Warn(string message, Exception t) 
		{ 
			if (m_level <= LogLevel.WARN)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_WARNING, 0, 
					message + " Exception: " + t.GetType().FullName + " Message: " + t.Message); 
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_WARNING, 0, 
					t.StackTrace);
			}
		}
		 
		public void Error(string message) 
		{ 
			if (m_level <= LogLevel.ERROR)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_ERROR, 0, message); 
			}
		}

		public void Error(string message, Exception t) 
		{
			if (m_level <= LogLevel.ERROR)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_ERROR, 0, 
					message + " Exception: " + t.GetType().FullName + " Message: " + t.Message); 
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_ERROR, 0, 
					t.StackTrace);
			}
		}
		 
		public void Fatal(string message) 
		{ 
			if (m_level <= LogLevel.FATAL)
			{
				// There is no separate fatal severity flag, so Fatal entries use the error
				// severity.
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_ERROR, 0, message); 
			}
		}

		public void Fatal(string message, Exception t) 
		{ 
			if (m_level <= LogLevel.FATAL)
			{
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_ERROR, 0, 
					message + " Exception: " + t.GetType().FullName + " Message: " + t.Message); 
				NnuDiagAddLogEntry(m_handle, NNU_DIAG_LOG_TO_REGISTERED_FILE, NNU_DIAG_SEVERITY_ERROR, 0, 
					t.StackTrace);
			}
		}
		
		#endregion 

	}
}
