using System;

namespace LoggerLibrary
{
    /// <summary>
    /// Writes each message as one console line: time, header, level and text.
    /// </summary>
    public class Logger : ILogger
    {
        #region members
        string _logHeader = string.Empty;
        #endregion

        #region publicAPI
        /// <summary>
        /// Sets the header that the following messages carry.
        /// </summary>
        public void SetLogHeader(string header)
        {
            _logHeader = header;
        }

        public void LogError(string error)
        {
            write("ERROR", error);
        }

        public void LogInfo(string info)
        {
            write("INFO", info);
        }
        #endregion

        #region private
        void write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{_logHeader}] {level}: {message}");
        }
        #endregion
    }
}
