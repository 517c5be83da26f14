// Does the game's part: connects a TcpPeer, sends each text as one packet and runs the frame loop
// until every text has come back.
// dotnet run --project example -- <host> <port> [--encrypt] <text>...
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Typhoon.Client.Base;
using Typhoon.Client.Network;
using UnityEngine;

class Example
{
    /// <summary>
    /// Expects the host in args[0] and the port in args[1], then an optional --encrypt, then the
    /// texts. Returns 1 on a failed connect or a timeout, and 0 once as many packets have come back
    /// as texts were sent.
    /// </summary>
    static int Main(string[] args)
    {
        bool encrypt = args.Length > 2 && args[2] == "--encrypt";
        // --encrypt counts only as the third argument: "h 9000 --encrypt a b" gives encrypt true
        // and texts {a, b}, but "h 9000 a --encrypt" gives encrypt false and texts {a, --encrypt}.
        string[] texts = args.Skip(encrypt ? 3 : 2).ToArray();

        Log.Init(Application.persistentDataPath, "", "Net", LogLevel.DEBUG, LogOutdevice.eConsole | LogOutdevice.eLocal);
        TcpPeer peer = new TcpPeer();
        peer.OnLog += log => Log.Write(LogLevel.INFO, "Net", "{0}", log);
        peer.m_bEncrypt = encrypt;

        string error = null;
        int received = 0;
        // A null e means the host had no address. Setting error ends the frame loop on its next
        // check.
        peer.OnAsyncConnected += (sender, e) =>
        {
            if (e == null || e.SocketError != SocketError.Success)
            {
                error = e == null ? "no address for " + args[0] : e.SocketError.ToString();
                return;
            }
            // In an encrypted session this sends the handshake bytes, so it has to come before the
            // first SendPacket or the server would read packet bytes as the handshake.
            peer.OnConnectSucess();
            // Commands 1 and 2 mark split packets.
            for (int i = 0; i < texts.Length; i++)
            {
                // The echoed command shows which text came back: text i goes out as command 100 +
                // i.
                peer.SendPacket(100 + i, Encoding.UTF8.GetBytes(texts[i]));
            }
        };
        peer.OnReceivedPacket += packet =>
        {
            Console.WriteLine("{0}: {1}", packet.Head.Command, Encoding.UTF8.GetString(packet.Message));
            received++;
        };
        // An error set by the connect handler is kept; only a silent failure gets this generic
        // one.
        if (!peer.StartService(args[0], int.Parse(args[1])) && error == null)
        {
            error = "StartService failed";
        }

        // The frame loop.
        Stopwatch clock = Stopwatch.StartNew();
        // Stops on an error, when the count of received packets reaches the count of texts, or
        // after 10 seconds.
        while (error == null && received < texts.Length && clock.ElapsedMilliseconds < 10000)
        {
            // Loom runs queued callbacks such as the connect handler, and Breath hands received
            // packets to OnReceivedPacket; 16 ms gives about 60 frames a second.
            Loom.Update();
            peer.Breath();
            Thread.Sleep(16);
        }
        peer.StopService();
        // Flushes the held log lines to the local files.
        Log.OutputLog();

        if (error != null)
        {
            Console.WriteLine("Connect failed: {0}", error);
            return 1;
        }
        if (received < texts.Length)
        {
            Console.WriteLine("Timed out: {0} of {1} texts came back", received, texts.Length);
            return 1;
        }
        return 0;
    }
}
