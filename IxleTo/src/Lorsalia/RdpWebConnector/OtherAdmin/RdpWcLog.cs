/*
 * Appends a line of HH:mm:ss.fff time and message to the session log file, creating its directory
 * if absent; any error while logging is swallowed.
 */
using System;
using System.IO;

namespace Lorsalia.RdpWebConnector.OtherAdmin
{
  public class RdpWcLog
  {
    private static void LogError(string message, params object[] parms)
    {
      try
      {
        string logFile = LogFile;
        if (!Directory.Exists(Path.GetDirectoryName(logFile)))
          Directory.CreateDirectory(Path.GetDirectoryName(logFile));
        // The message goes through string.Format only when arguments are given, so braces in a
        // plain message are written as they stand.
        File.AppendAllText(logFile,
            string.Format("{0} {1}\r\n", DateTime.Now.ToString("HH:mm:ss.fff"),
            parms.Length > 0 ? string.Format(message, parms) : message));
      }
      catch
      {
      }
    }

    public static string LogFile
    {
      get
      {
        return
            RdpWcUtils.SessionLogFileFullName;
      }
    }

    public static void Log(string text, params object[] rest)
    {
      LogError(text, rest);
    }
  }
}
