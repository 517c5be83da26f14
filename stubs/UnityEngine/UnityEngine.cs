// Stand-in for the Unity engine, which is not on these machines: only the members that this
// project's code calls, each doing its work outside the engine. It is not the engine.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log
    }

    public delegate void LogMessageHandler(string condition, string stackTrace, LogType type);

    public static class Application
    {
        /// <summary>
        /// Raised for every message that goes through Debug.
        /// </summary>
        public static event LogMessageHandler logMessageReceived;

        /// <summary>
        /// The folder the program runs in.
        /// </summary>
        public static string persistentDataPath
        {
            get { return Directory.GetCurrentDirectory(); }
        }

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            LogMessageHandler handler = logMessageReceived;
            if (handler != null)
            {
                handler(condition, stackTrace, type);
            }
        }
    }

    public static class Debug
    {
        public static void Log(string message)
        {
            Print(message, LogType.Log);
        }

        public static void LogWarning(string message)
        {
            Print(message, LogType.Warning);
        }

        public static void LogError(string message)
        {
            Print(message, LogType.Error);
        }

        static void Print(string message, LogType type)
        {
            Console.WriteLine(message);
            // Skips Print and the Debug method that called it.
            Application.RaiseLogMessage(message, new StackTrace(2, false).ToString(), type);
        }
    }

    public static class SystemInfo
    {
        public static string deviceName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// A hash of the machine's name: the same on every run.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }
    }

    public static class Time
    {
        private static readonly DateTime m_startTime = Process.GetCurrentProcess().StartTime;

        /// <summary>
        /// Seconds since the program started.
        /// </summary>
        public static float time
        {
            get { return (float)(DateTime.Now - m_startTime).TotalSeconds; }
        }
    }

    /// <summary>
    /// Posts form data to a url; the constructor returns once the answer is in. A failed request
    /// does not throw: its error is kept on the object.
    /// </summary>
    public class WWW
    {
        private static readonly HttpClient m_client = new HttpClient();

        public string error { get; private set; }

        public WWW(string url, byte[] postData)
        {
            try
            {
                ByteArrayContent content = new ByteArrayContent(postData);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                using (HttpResponseMessage response = m_client.PostAsync(url, content).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }
    }
}
