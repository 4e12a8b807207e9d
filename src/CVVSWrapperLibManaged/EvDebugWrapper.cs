using System;
using System.IO;

namespace CVVSWrapperLibManaged
{
    /// <summary>
    /// The product's logger: one line per call (time, level, function, message) appended to a log file.
    /// </summary>
    public class EvDebugWrapper
    {
        private static readonly object m_fileLock = new object();
        private string m_logFile = null;

        public EvDebugWrapper(string logFile)
        {
            m_logFile = logFile;
        }

        public void Debug(string function, string format, params object[] args)
        {
            Write("DEBUG", function, format, args);
        }

        public void DebugLvl(string function, int level, string format, params object[] args)
        {
            Write("DEBUG" + level, function, format, args);
        }

        public void Error(string function, string format, params object[] args)
        {
            Write("ERROR", function, format, args);
        }

        public void debug(string format, params object[] args)
        {
            Write("DEBUG", "", format, args);
        }

        private void Write(string level, string function, string format, object[] args)
        {
            string message = (args == null || args.Length == 0) ? format : String.Format(format, args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}{4}", DateTime.Now, level, function, message, Environment.NewLine);
            lock (m_fileLock)
            {
                File.AppendAllText(m_logFile, line);
            }
        }
    }

    /// <summary>
    /// The logger that initialize creates: its file is named after the application, in the folder that the
    /// setting sAmazonLogFolder names, else in the system temp folder.
    /// </summary>
    public class EvDebugWrapperNative : EvDebugWrapper
    {
        public EvDebugWrapperNative(string instanceName, string applicationName, ulong jobId)
            : base(Path.Combine(new CVPIWrapper().getRegistryValue("sAmazonLogFolder", Path.GetTempPath()), applicationName + ".log"))
        {
            Debug("EvDebugWrapperNative", "Logging for instance [{0}] job [{1}]", instanceName, jobId);
        }
    }
}
