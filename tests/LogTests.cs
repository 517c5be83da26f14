/*
 * Tests the static Log through one shared LogFixture. The fixture starts an HTTP listener on a
 * free loopback port that records every posted body under a lock on Posts. It leaves a send cache
 * in the working folder and calls Init once, listing the Net, UI and Default subsystems at INFO.
 * The tests check the dated per-subsystem log files, the console output seen through
 * Application.logMessageReceived, the posting of held engine messages, the signed web posts, and
 * the timed sending of the cache, which only goes out when Loom.Update runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Typhoon.Client.Base;
using UnityEngine;
using Xunit;

// Log is static and Init adds a handler on every call: one Init for all, with an HTTP endpoint on
// 127.0.0.1 that keeps every body posted to it, and a send cache left from an earlier run.
public class LogFixture : IDisposable
{
    public HttpListener Listener = new HttpListener();
    /// <summary>
    /// Filled by the listener task and read by Posted; both lock on this list.
    /// </summary>
    public List<string> Posts = new List<string>();
    /// <summary>
    /// A fresh random temp folder for the log files, deleted with everything in it by Dispose.
    /// </summary>
    public string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public LogFixture()
    {
        // Port 0 lets the system pick a free port, which is released again so HttpListener can
        // take it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        Listener.Prefixes.Add(url);
        Listener.Start();
        // Reads each request body whole and records it before closing the response. A post
        // therefore completes only after its body is in Posts, which lets the tests assert right
        // after a send with no wait. Once Dispose closes the listener, GetContext throws and the
        // task ends.
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = Listener.GetContext();
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    lock (Posts)
                    {
                        Posts.Add(reader.ReadToEnd());
                    }
                }
                context.Response.Close();
            }
        });
        // Written before Init, in the working folder rather than Dir, so that Init finds it and
        // posts it.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "sendLogCache"), "left from the last run\n");
        // At INFO, DEBUG lines are dropped. Subsystems not in the list, such as Other, get no
        // file.
        Log.Init(Dir, url, "Net+UI+Default", LogLevel.INFO, LogOutdevice.eConsole | LogOutdevice.eLocal);
    }

    public void Dispose()
    {
        Listener.Close();
        Directory.Delete(Dir, true);
    }
}

public class LogTests : IClassFixture<LogFixture>
{
    private LogFixture m_fixture;
    private string m_mac = SystemInfo.deviceUniqueIdentifier;

    public LogTests(LogFixture fixture)
    {
        m_fixture = fixture;
    }

    /// <summary>
    /// Locks because the listener task may be adding a post at the same moment.
    /// </summary>
    private bool Posted(Predicate<string> match)
    {
        lock (m_fixture.Posts)
        {
            return m_fixture.Posts.Exists(match);
        }
    }

    private string LogFile(string system)
    {
        return Path.Combine(m_fixture.Dir, "PkmonLog", DateTime.Now.ToString("yyyy-MM-dd"), system + ".log");
    }

    // A signed post as the receiver reads its form: sign is the MD5 of game_id, log and mac, then
    // the key.
    private static Predicate<string> Signed(string mac, string log)
    {
        // For log "signed one" the hashed text is game_id=YOUR_GAME_ID&log=signed
        // one&mac=<mac>YOUR_WEB_KEY, taken as lowercase hex MD5.
        string signed = "game_id=YOUR_GAME_ID&log=" + log + "&mac=" + mac + "YOUR_WEB_KEY";
        string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();
        return post =>
        {
            NameValueCollection form = HttpUtility.ParseQueryString(post);
            // Joining AllKeys checks both the field names and their order, and that no other field
            // was sent.
            return string.Join(",", form.AllKeys) == "mac,log,game_id,sign" && form["mac"] == mac && form["log"] == log
                && form["game_id"] == "YOUR_GAME_ID" && form["sign"] == sign;
        };
    }

    [Fact]
    public void WritesToConsoleAndLocalFiles()
    {
        List<string> console = new List<string>();
        // Sees every Debug message while attached. It is removed before the asserts so that later
        // tests don't add to this list.
        LogMessageHandler engine = (condition, stackTrace, type) => console.Add(type + " " + condition);
        Application.logMessageReceived += engine;
        Log.Write(LogLevel.INFO, "Net", "net {0}", 1);
        Log.Write(LogLevel.WARN, "UI", "ui");
        Log.Write(LogLevel.DEBUG, "Net", "debug");
        Log.Write(LogLevel.INFO, "Other", "other");
        Log.Write(LogLevel.ERROR, "Other", "other error");
        // The second write and flush append to the same Net file, which is why it ends up with two
        // lines.
        Log.OutputLog();
        Log.Write(LogLevel.INFO, "Net", "net 2");
        Log.OutputLog();
        Application.logMessageReceived -= engine;

        string[] net = File.ReadAllLines(LogFile("Net"));
        Assert.Equal(2, net.Length);
        string device = " Device:" + SystemInfo.deviceName + ", ";
        // A line holds the level, the date and time, a decimal number in parentheses, the device
        // name and then the message.
        Assert.Matches(@"^\[INFO\] \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\([\d.]+\)" + device + "net 1$", net[0]);
        Assert.EndsWith(device + "net 2", net[1]);
        Assert.Equal(new[] { "[WARN]" }, Array.ConvertAll(File.ReadAllLines(LogFile("UI")), line => line.Substring(0, 6)));
        Assert.False(File.Exists(LogFile("Other")));
        // Listed subsystems print through the engine's Debug; an ERROR prints whatever its subsystem.
        Assert.Equal(4, console.Count);
        // The console text is the same string as the file line, and INFO maps to LogType.Log.
        Assert.Equal("Log " + net[0], console[0]);
        Assert.StartsWith("Warning [WARN]", console[1]);
        Assert.StartsWith("Error [ERROR]", console[2]);
        Assert.EndsWith("other error", console[2]);
    }

    [Fact]
    public void SendLogsPostsHeldEngineMessages()
    {
        // Engine messages are posted as mac=<id>,log=<text>, not as a URL-encoded form.
        string prefix = "mac=" + m_mac + ",log=";
        Debug.Log("engine one");
        Debug.LogWarning("engine two");
        Log.SendLogs();
        // Each message is followed by its stack trace.
        Assert.True(Posted(post => post.StartsWith(prefix + "engine one\n") && post.Contains(nameof(SendLogsPostsHeldEngineMessages))));
        Assert.True(Posted(post => post.StartsWith(prefix + "engine two\n")));

        // Messages logged after a send are held for the next SendLogs.
        Debug.Log("engine three");
        Log.SendLogs();
        Assert.True(Posted(post => post.StartsWith(prefix + "engine three\n")));
    }

    [Fact]
    public void SendWebMsgPostsSignedAndLogs()
    {
        Log.SendWebMsg("signed one");
        // With two arguments, the first goes into the mac field, as the Signed check shows.
        Log.SendWebMsg("file.txt", "signed two");
        // The & and = must arrive encoded for ParseQueryString to read the log back as one field.
        Log.SendWebMsg("GET /shop?id=3&page=2");
        Assert.True(Posted(Signed(m_mac, "signed one")));
        Assert.True(Posted(Signed("file.txt", "signed two")));
        Assert.True(Posted(Signed(m_mac, "GET /shop?id=3&page=2")));
        // SendWebMsg also writes an INFO line to the Default file.
        Log.OutputLog();
        string[] lines = File.ReadAllLines(LogFile("Default"));
        Assert.Contains(lines, line => line.StartsWith("[INFO] ") && line.EndsWith(", signed one"));
        Assert.Contains(lines, line => line.StartsWith("[INFO] ") && line.EndsWith(", signed two"));
    }

    [Fact]
    public void AutoSendPostsTheCache()
    {
        // Init posted the cache left from the earlier run.
        Assert.True(Posted(Signed(m_mac, "\nleft from the last run")));

        string cache = Path.Combine(Application.persistentDataPath, "sendLogCache");
        // Messages that contain this keyword are kept out of the cache.
        Log.AddFilterKeyword("secret");
        // A 60-second period keeps the timer from sending while the cache is read. Turning
        // bAutoSendLog on makes engine messages go to the cache file.
        Log.uSendLogDueTime = 60000;
        Log.bAutoSendLog = true;
        try
        {
            Debug.Log("auto one");
            Debug.Log("a secret one");
            string[] lines = File.ReadAllLines(cache);
            // The leftover line is gone because Init posted it and cleared the cache.
            Assert.Equal("auto one", lines[0]);
            Assert.DoesNotContain(lines, line => line.Contains("secret"));

            // A new period set while the timer runs takes effect; the send waits for the frame loop.
            Log.uSendLogDueTime = 100;
            Thread.Sleep(500);
            // The 100 ms timer has fired by now, but the cache stays until Loom.Update runs the
            // queued send.
            Assert.True(File.Exists(cache));
            Predicate<string> cachePost = Signed(m_mac, "\n" + string.Join("\n", lines));
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!Posted(cachePost) && DateTime.Now < end)
            {
                Loom.Update();
                Thread.Sleep(20);
            }
            Assert.True(Posted(cachePost));
            // The cache file is deleted once it has been sent.
            Assert.False(File.Exists(cache));
        }
        finally
        {
            // Switched off so that Debug messages from later tests are not cached.
            Log.bAutoSendLog = false;
        }
    }
}
