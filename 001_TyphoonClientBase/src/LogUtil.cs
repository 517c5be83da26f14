/*
 * Buffers formatted log entries per subsystem in memory, echoes them to the Unity console filtered
 * by level and subsystem, and writes them to daily files when OutputLog is called. Separately it
 * captures Unity's own log messages and uploads them to a web endpoint. Init must run first: it
 * sets the paths, the subsystem list and the minimum level, hooks Application.logMessageReceived,
 * and uploads any cache file left from earlier. Captured messages go either to the in-memory
 * m_webLogs list, which SendLogs drains, or, with bAutoSendLog on, to the sendLogCache file, which
 * a timer uploads and deletes each period.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using UnityEngine;

namespace Typhoon.Client.Base
{
    /// <summary>
    /// 日志（Post方法）格式：
    /// mac、log、game_id、sign
    /// 其中 sign是由 game_id、log、mac 的值与key值连接后进行md5运算得到的，算法为：
    /// sign = md5("game_id=%s&log=%s&mac=%s%s", game_id, log, mac, key)
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// One buffered entry; LogMsg renders it as "[WARN] &lt;time&gt; Device:&lt;name&gt;,
        /// &lt;content&gt;".
        /// </summary>
        private class LogData
        {
            public LogLevel logLevel;
            public string logSystem;
            public string logContent;
            public string logTime;

            public LogData(string logContent, LogLevel logLevel, string logSystem, string logTime)
            {
                this.logContent = logContent;
                this.logLevel = logLevel;
                this.logSystem = logSystem;
                this.logTime = logTime;
            }

            public string LogMsg()
            {
                // The enum prints by name, so WARN gives "[WARN]"; the device name is read each
                // time the entry is formatted, not when it was captured.
                return "[" + logLevel + "] " + logTime + " Device:" + SystemInfo.deviceName + ", " + logContent;
            }
        }

        /// <summary>
        /// Keyed by subsystem name; lists are cleared only by DoLocalLog, and only for subsystems
        /// named in m_outputSystem.
        /// </summary>
        private static Dictionary<string, List<LogData>> m_logs = new Dictionary<string, List<LogData>>();
        /// <summary>
        /// Unity messages collected while auto-send is off, posted and cleared by DoWebLog.
        /// </summary>
        private static List<string> m_webLogs = new List<string>();

        private static int MAX_LOGS = 20480;

        private static string m_logPath = "";
        private static string[] m_outputSystem = null;
        /// <summary>
        /// Bit flags from LogOutdevice, tested with &amp; so several outputs can be on at once.
        /// </summary>
        private static LogOutdevice m_device = LogOutdevice.eConsole;
        private static string m_webPath = "";
        private static LogLevel m_outputLevel = LogLevel.DEBUG;

        /// <summary>
        /// Set by SendLogs while draining m_webLogs; LogCallback drops incoming messages while it
        /// is true.
        /// </summary>
        private static bool m_bSendingWeb = false;
        private static bool m_bAutoSendLog = false;
        private static System.Threading.Timer m_timer;
        private static string game_id = "YOUR_GAME_ID";
        private static string web_key = "YOUR_WEB_KEY";

        /// <summary>
        /// Enabling creates the timer only if none exists; disabling disposes it, so re-enabling
        /// starts a fresh timer with a full period before its first send.
        /// </summary>
        public static bool bAutoSendLog
        {
            get { return m_bAutoSendLog; }
            set 
            { 
                m_bAutoSendLog = value;
                if (m_bAutoSendLog)
                {
                    if (m_timer == null)
                    {
                        // The first send comes one period after enabling, then one every period
                        // after that. The callback runs on a thread-pool thread, so the send is
                        // queued to the Unity main thread.
                        m_timer = new Timer((state) => { Loom.QueueOnMainThread(() => SendLogMsg(Application.persistentDataPath + "/sendLogCache")); }, null, m_nSendLogPeriod, m_nSendLogPeriod);
                    }
                }
                else
                {
                    if (m_timer != null)
                    {
                        m_timer.Dispose();
                        m_timer = null;
                    }
                }
            }
        }
        /// <summary>
        /// Milliseconds, used as both due time and interval; 300000 is five minutes.
        /// </summary>
        private static int m_nSendLogPeriod = 300000;
        /// <summary>
        /// With a running timer the new value restarts it at once; otherwise it takes effect when
        /// bAutoSendLog next creates the timer.
        /// </summary>
        public static int uSendLogDueTime
        {
            get { return m_nSendLogPeriod; }
            set
            {
                m_nSendLogPeriod = value;
                if (m_timer != null)
                {
                    m_timer.Change(m_nSendLogPeriod, m_nSendLogPeriod);
                }
            }
        }

        public static readonly string defaultLogSystem = "Default";

        public static void Init(string outputPathDir, string outputNetDir, string outputSystem, LogLevel outputLevel, LogOutdevice device)
        {
            // Daily files land at outputPathDir/PkmonLog/yyyy-MM-dd/<system>.log.
            m_logPath = outputPathDir + "/PkmonLog";
            // For example "Default+Net" yields two subsystems; only these reach the files and,
            // except ERROR entries, the console.
            m_outputSystem = outputSystem.Split('+');
            m_device = device;
            m_webPath = outputNetDir;
            m_outputLevel = outputLevel;
            // From here on every Unity Debug message reaches LogCallback, including those
            // DoConsoleLog itself prints.
            Application.logMessageReceived += LogCallback;
            //发送上次未发送成功的log
            SendLogMsg(Application.persistentDataPath + "/sendLogCache");
        }

        public static void Write(LogLevel level, string logSystem, string format, params object[] args)
        {
            AddLog(level, logSystem, format, args);
        }

        /// <summary>
        /// Entries without a subsystem are filed under "Default".
        /// </summary>
        public static void Write(LogLevel level, string format, params object[] args)
        {
            Write(level, defaultLogSystem, format, args);
        }

        /// <summary>
        /// Entries without a level are DEBUG.
        /// </summary>
        public static void Write(string format, params object[] args)
        {
            Write(LogLevel.DEBUG, format, args);
        }

        private static void AddLog(LogLevel level, string logSystem, string format, params object[] args)
        {
            // Levels rise DEBUG to ERROR, so with output level WARN a DEBUG or INFO call returns
            // here and is neither buffered nor shown.
            if (m_outputLevel > level)
                return;

            // Wall-clock time followed by Time.time, the seconds since startup, in parentheses.
            string time_format = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "(" + Time.time + ")";
            string content_format = string.Empty;
            try
            {
                content_format = string.Format(format, args);
            }
            catch (Exception)
            {
                // If formatting throws, for example "a {0} {1}" with the single argument x, the
                // result is the raw format plus the arguments joined by spaces: "a {0} {1} x".
                content_format = args == null ? format : format + " " + string.Join(" ", args);
            }
            
            LogData data = new LogData(content_format, level, logSystem, time_format);
            // The first entry for a subsystem creates its list.
            if (!m_logs.ContainsKey(logSystem))
            {
                m_logs.Add(logSystem, new List<LogData>());   
            }
            m_logs[logSystem].Add(data);
            DoConsoleLog(data);
        }

        /// <summary>
        /// The only route to file output; until called, entries stay in m_logs.
        /// </summary>
        public static void OutputLog()
        {
            DoLog();
        }

        static void DoLog()
        {
            if ((m_device & LogOutdevice.eLocal) != 0)
            {
                DoLocalLog();
            }
        }

        static void DoConsoleLog(LogData data)
        {
            if (m_outputSystem != null && m_outputSystem.Length > 0 && (m_device & LogOutdevice.eConsole) != 0)
            {
                // ERROR entries go to the console for any subsystem, listed or not, provided the
                // list is non-empty and the console flag is set.
                if (data.logLevel == LogLevel.ERROR)
                {
                    Debug.LogError(data.LogMsg());
                    return;
                }

                for (int i = 0; i < m_outputSystem.Length; ++i)
                {
                    string system = m_outputSystem[i];
                    // Exact, case-sensitive match; a name listed twice prints the entry twice.
                    if (system == data.logSystem)
                    {
                        switch (data.logLevel)
                        {
                            case LogLevel.ERROR:
                                {
                                    Debug.LogError(data.LogMsg());
                                    break;
                                }
                            case LogLevel.WARN:
                                {
                                    Debug.LogWarning(data.LogMsg());
                                    break;
                                }
                            case LogLevel.DEBUG:
                                {
                                    Debug.Log(data.LogMsg());
                                    break;
                                }
                            case LogLevel.INFO:
                                {
                                    Debug.Log(data.LogMsg());
                                    break;
                                }
                        }
                        
                    }
                }
            }
        }
        

        static void DoLocalLog()
        {
            if (m_outputSystem == null || m_outputSystem.Length <= 0)
                return;

            if (string.IsNullOrEmpty(m_logPath))
            {
                return;
            }

            for (int i = 0; i < m_outputSystem.Length; ++i)
            {
                string system = m_outputSystem[i];
                if (m_logs.ContainsKey(system))
                {
                    // The date is taken at flush time, so entries buffered the day before go into
                    // today's folder.
                    string day_format = System.DateTime.Now.ToString("yyyy-MM-dd");
                    string path_day = m_logPath + "/" + day_format;
                    if (!Directory.Exists(path_day))
                    {
                        Directory.CreateDirectory(path_day);
                    }

                    string path = path_day + "/" + system + ".log";
                    // Append mode creates a missing file; clearing the list afterwards keeps the
                    // next flush from writing the same lines again.
                    FileStream fs = new FileStream(path, FileMode.Append);
                    StreamWriter sw = new StreamWriter(fs);
                    List<LogData> logInSystem = m_logs[system];
                    foreach (LogData data in logInSystem)
                    {
                        sw.WriteLine(data.LogMsg());
                    }
                    sw.Close();
                    fs.Close();
                    m_logs[system].Clear();
                }
            }
        }

        static IEnumerator DoWebLog()
        {
            // Only the entries present at the start are posted, but the whole list is cleared at
            // the end.
            int count = m_webLogs.Count;
            for (int i = 0; i < count; ++i)
            {
                string _info   = m_webLogs[i];
                // This body uses a comma separator, carries no game_id or sign, and is not
                // URL-encoded.
                string data = string.Format("mac={0},log={1}", SystemInfo.deviceUniqueIdentifier, _info);
                WWW w = new WWW(m_webPath, Encoding.UTF8.GetBytes(data));
                // Yielding lets the caller step through the posts; SendLogs steps through them all
                // in one call.
                yield return w;
            }
            m_webLogs.Clear();
            m_bSendingWeb = false;
        }

        static void LogCallback(string condition, string stackTrace, LogType type)
        {
            // Nothing is captured without a web path or while SendLogs is draining.
            if (string.IsNullOrEmpty(m_webPath) || m_bSendingWeb)
                return ;
            if (m_bAutoSendLog)
            {
                // 过滤掉包含过滤关键字的log
                if (IsContainFilterKeyword(condition))
                {
                    return;
                }
                // Written with the system default encoding, which SendLogMsg also uses to read it
                // back.
                string filePath = Application.persistentDataPath + "/sendLogCache";
                FileStream fs = new FileStream(filePath, FileMode.Append);
                StreamWriter sw = new StreamWriter(fs, Encoding.Default);
                // The message and its stack trace are joined by a newline, so one Unity message
                // spans several lines in the cache.
                sw.WriteLine(condition + "\n" + stackTrace);
                sw.Close();
                fs.Close();
            }
            else
            {
                m_webLogs.Add(condition + "\n" + stackTrace);
            }
        }

        /// <summary>
        /// Every line is read and prefixed with a newline, so a file holding "a" and "b" yields
        /// "\na\nb"; the file is deleted before posting, so later messages start a new cache.
        /// </summary>
        static void SendLogMsg(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            StreamReader reader = new StreamReader(fileStream, Encoding.Default);
            string info_sending = "";
            while (reader.Peek() != -1)
            {
                info_sending += "\n" + reader.ReadLine();
            }
            reader.Close();
            fileStream.Close();
            File.Delete(filePath);

            SendLogMsg(SystemInfo.deviceUniqueIdentifier, info_sending);
        }

        /// <summary>
        /// The hash covers the raw, unencoded values with the key appended after mac without a
        /// separator, while the body carries URL-encoded mac and log and unencoded game_id and
        /// sign, in a different field order.
        /// </summary>
        static void SendLogMsg(string mac, string log)
        {
            string md5 = GetMD5(string.Format("game_id={0}&log={1}&mac={2}{3}", game_id, log, mac, web_key));
            string data = string.Format("mac={0}&log={1}&game_id={2}&sign={3}", System.Net.WebUtility.UrlEncode(mac), System.Net.WebUtility.UrlEncode(log), game_id, md5);
            // Supplying a body makes WWW start a POST as soon as it is constructed.
            WWW w = new WWW(m_webPath, Encoding.UTF8.GetBytes(data));
        }

        public static void SendLogs()
        {
            // Same guard as LogCallback, so a second call while draining returns at once.
            if (string.IsNullOrEmpty(m_webPath) || m_bSendingWeb)
                return;
            m_bSendingWeb = true;
            // Runs DoWebLog to its end: each WWW has posted when it is made.
            IEnumerator sending = DoWebLog();
            while (sending.MoveNext())
            {
            }
        }

        /// <summary>
        /// The first argument takes the place that the other overload fills with the device
        /// identifier; the message is also buffered as an INFO entry under "Default".
        /// </summary>
        public static void SendWebMsg(string fileName, string msg)
        {
            SendLogMsg(fileName, msg);
            Write(LogLevel.INFO ,msg);
        }

        public static void SendWebMsg(string msg)
        {
            SendLogMsg(SystemInfo.deviceUniqueIdentifier, msg);
            Write(LogLevel.INFO, msg);
        }

        #region publicTool
        /// <summary>
        /// Hashes the UTF-8 bytes and returns the 16-byte digest as 32 lowercase hex characters.
        /// </summary>
        public static string GetMD5(string data)
        {
            StringBuilder sb = new StringBuilder();
            //md5加密类
            MD5 provider = MD5.Create();
            //把str转换成字节组
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            //提交加密
            byte[] resultBuffer = provider.ComputeHash(buffer);

            //通过使用循环，将字节类型的数据转换为十六进制的字符串
            for (int i = 0; i < resultBuffer.Length; i++)
            {
                // "x2" pads to two digits, so byte 10 becomes "0a".
                sb.Append(resultBuffer[i].ToString("x2"));
            }
            return sb.ToString();
        }
        #endregion
        
        private static List<string> m_filterKeywords = new List<string>();
        /// <summary>
        /// Duplicates are ignored; matching later is case-sensitive.
        /// </summary>
        public static void AddFilterKeyword(string keyword)
        {
            if (!m_filterKeywords.Contains(keyword))
            {
                m_filterKeywords.Add(keyword);
            }
        }

        /// <summary>
        /// True if any keyword occurs as a substring; an empty keyword matches every message. It is
        /// consulted only in auto-send mode.
        /// </summary>
        public static bool IsContainFilterKeyword(string logMsg)
        {
            bool ret = false;
            foreach (var word in m_filterKeywords)
            {
                if (logMsg.Contains(word))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

    }

    /// <summary>
    /// AddLog compares these numerically, so the order of the members sets the filtering.
    /// </summary>
    public enum LogLevel
    {
        DEBUG = 1,
        INFO,
        WARN,
        ERROR,
        END
    }
    /// <summary>
    /// Powers of two so they combine, for example eConsole | eLocal gives 3 and enables both
    /// outputs.
    /// </summary>
    public enum LogOutdevice
    {
        eConsole = 1,
        eLocal = 2,
        eWeb = 4
    }
}
