/*
 * Tests TcpPeer against a raw loopback socket that plays the server. Each test gets a new instance
 * with its own listener on a free port and its own peer. Connect starts the peer and pumps until
 * the connect callback arrives, and then the test accepts the server side. Pump stands in for the
 * frame loop by calling Loom.Update and Breath, and that is how received packets and callbacks
 * reach the lists. The server side reads exact byte counts and sends hand-built big-endian
 * packets. This checks plain traffic, partial and back-to-back packets, reconnects, split packets,
 * encrypted sessions and failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Typhoon.Client.Base;
using Typhoon.Client.Network;
using Xunit;

// Log, Loom and the cipher are static: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NetworkTests : IDisposable
{
    // The game's own peer, which reconnects through the protected ReConnect.
    private class Peer : TcpPeer
    {
        /// <summary>
        /// Makes the protected ReConnect callable from the tests.
        /// </summary>
        public bool Reconnect()
        {
            return ReConnect();
        }
    }

    private TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
    private Peer m_peer = new Peer();
    private List<NetPacket> m_packets = new List<NetPacket>();
    private List<string> m_logs = new List<string>();
    private Socket m_server;

    public NetworkTests()
    {
        m_listener.Start();
        m_peer.OnReceivedPacket += packet => m_packets.Add(packet);
        m_peer.OnLog += log => m_logs.Add((string)log);
    }

    public void Dispose()
    {
        m_peer.StopService();
        m_server?.Close();
        m_listener.Stop();
    }

    private int Port
    {
        get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
    }

    // The game's frame loop: Loom and Breath once a frame, until done.
    private void Pump(Func<bool> done)
    {
        // Waits up to 5 seconds. On a timeout the failed assert shows the peer's logs.
        DateTime end = DateTime.Now.AddSeconds(5);
        while (!done() && DateTime.Now < end)
        {
            Loom.Update();
            m_peer.Breath();
            Thread.Sleep(5);
        }
        Assert.True(done(), string.Join("\n", m_logs));
    }

    private SocketAsyncEventArgs Connect(string host, int port)
    {
        SocketAsyncEventArgs result = null;
        m_peer.OnAsyncConnected += (sender, args) => result = args;
        // StartService returns true once the attempt has begun. The outcome only arrives later,
        // through Loom, inside Pump.
        Assert.True(m_peer.StartService(host, port));
        Pump(() => result != null);
        return result;
    }

    private void Accept()
    {
        Assert.Equal(SocketError.Success, Connect("127.0.0.1", Port).SocketError);
        AcceptSocket();
    }

    private void AcceptSocket()
    {
        m_server = m_listener.AcceptSocket();
        // With a 5-second receive timeout, a missing byte makes Read throw instead of hanging the
        // test.
        m_server.ReceiveTimeout = 5000;
    }

    private byte[] Read(int count)
    {
        byte[] buf = new byte[count];
        // Loops because TCP may deliver the bytes in several pieces.
        for (int got = 0; got < count; )
        {
            got += m_server.Receive(buf, got, count - got, SocketFlags.None);
        }
        return buf;
    }

    private byte[] SendAndRead(int cmd, byte[] message)
    {
        Assert.True(m_peer.SendPacket(cmd, message));
        // The echo is the message plus the 4-byte head.
        return Read(message.Length + 4);
    }

    // A big-endian head (length with the head, command), then the message.
    private static byte[] Packet(int cmd, params byte[] message)
    {
        // Packet(100, 7, 8) gives a length of 6 and the bytes {0, 6, 0, 100, 7, 8}.
        int len = message.Length + 4;
        return new byte[] { (byte)(len >> 8), (byte)len, (byte)(cmd >> 8), (byte)cmd }.Concat(message).ToArray();
    }

    [Fact]
    public void ConnectSendAndReceive()
    {
        int thread = 0;
        m_peer.OnAsyncConnected += (sender, args) => thread = Thread.CurrentThread.ManagedThreadId;
        Accept();
        // The connect callback ran on the pumping thread, because it went through Loom.
        Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);

        Assert.Equal(Packet(100, 7, 8), SendAndRead(100, new byte[] { 7, 8 }));
        // Nothing else was sent: an unencrypted session has no handshake.
        Assert.Equal(0, m_server.Available);

        // Two packets in one send come out as two, in order, and 201 carries an empty message.
        m_server.Send(Packet(200, 1, 2, 3).Concat(Packet(201)).ToArray());
        Pump(() => m_packets.Count == 2);
        Assert.Equal(200, m_packets[0].Head.Command);
        Assert.Equal(new byte[] { 1, 2, 3 }, m_packets[0].Message);
        Assert.Equal(201, m_packets[1].Head.Command);
        Assert.Empty(m_packets[1].Message);
        m_packets[0].IsSmallCMD = true;
        // SmallCMD reads the first two message bytes big-endian: 1 and 2 give 0x0102.
        Assert.Equal(0x0102, m_packets[0].SmallCMD);

        // A packet cut across reads waits for its rest.
        byte[] packet = Packet(202, 5, 6, 7, 8);
        // Five of the eight bytes: the whole head and one message byte. Breath runs here without
        // Loom, and no packet must come out yet.
        m_server.Send(packet, 0, 5, SocketFlags.None);
        for (int i = 0; i < 10; i++)
        {
            m_peer.Breath();
            Thread.Sleep(5);
        }
        Assert.Equal(2, m_packets.Count);
        m_server.Send(packet, 5, 3, SocketFlags.None);
        Pump(() => m_packets.Count == 3);
        Assert.Equal(202, m_packets[2].Head.Command);
        Assert.Equal(new byte[] { 5, 6, 7, 8 }, m_packets[2].Message);

        // A reconnect opens a new connection to the same server.
        Assert.True(m_peer.Reconnect());
        m_server.Close();
        AcceptSocket();
        Assert.Equal(Packet(101, 9), SendAndRead(101, new byte[] { 9 }));
        m_server.Send(Packet(203, 1));
        Pump(() => m_packets.Count == 4);
        Assert.Equal(203, m_packets[3].Head.Command);
    }

    [Fact]
    public void SplitPacketsArriveAsOne()
    {
        Accept();
        byte[] message = { 1, 2, 3, 4, 5, 6 };
        // The Assemble piece carries the real head and the first bytes, AssembleEnd the rest.
        byte[] assemble = Packet(1, Packet(300, message).Take(6).ToArray());
        m_server.Send(assemble.Concat(Packet(2, 3, 4, 5, 6)).ToArray());
        Pump(() => m_packets.Count == 1);
        Assert.Equal(300, m_packets[0].Head.Command);
        Assert.Equal(message, m_packets[0].Message);

        // An AssembleEnd with no Assemble before it is logged and dropped. The packet 301 behind
        // it still comes through.
        m_server.Send(Packet(2, 9, 9).Concat(Packet(301)).ToArray());
        Pump(() => m_packets.Count == 2);
        Assert.Equal(301, m_packets[1].Head.Command);
        Assert.Contains(m_logs, log => log.StartsWith("[ERROR] mergeSplitPackets"));
    }

    [Fact]
    public void EncryptedSession()
    {
        byte[] message = { 1, 2, 3, 4 };
        // Set before connecting so that the session is encrypted.
        m_peer.m_bEncrypt = true;
        Accept();
        m_peer.OnConnectSucess();
        Assert.Equal(new byte[] { 0xc0, 0xf1 }, Read(2));
        byte[] first = SendAndRead(100, message);
        Assert.NotEqual(Packet(100, message), first);
        // Echoing the ciphertext back works because the receive position also starts at zero. The
        // same keystream then decrypts it to the plain packet.
        m_server.Send(first);
        Pump(() => m_packets.Count == 1);
        Assert.Equal(100, m_packets[0].Head.Command);
        Assert.Equal(message, m_packets[0].Message);
        // Encrypted at the next send position, so it holds other bytes than first. It serves as
        // the comparison after the key change.
        byte[] second = SendAndRead(100, message);

        // A new session starts the cipher anew; a changed key sends other bytes.
        m_peer.StopService();
        Accept();
        m_peer.OnConnectSucess();
        Read(2);
        // A new session starts the positions over, so the first packet repeats its bytes exactly.
        Assert.Equal(first, SendAndRead(100, message));
        m_peer.ChangeEncryptCode(0x12345678);
        Assert.NotEqual(second, SendAndRead(100, message));
    }

    [Fact]
    public void ErrorsAreReported()
    {
        int interrupts = 0;
        NetService.InterruptCallBack interrupted = () => interrupts++;
        m_peer.OnInterrupt += interrupted;
        Accept();
        // A message of 1025 bytes is refused, and this does not raise OnInterrupt: the count stays
        // 1 after the next failure.
        Assert.False(m_peer.SendPacket(100, new byte[1025]));

        // A send on a connection the server has reset fails.
        m_server.LingerState = new LingerOption(true, 0);
        m_server.Close();
        // Gives the reset time to reach the peer.
        Thread.Sleep(100);
        Assert.False(m_peer.SendPacket(100, new byte[1]));
        Assert.Equal(1, interrupts);

        // Subscribed again; the count rising by exactly one shows that only one subscription
        // fires.
        m_peer.OnInterrupt += interrupted;
        m_peer.StopService();
        Assert.False(m_peer.IsRunning());
        m_peer.SendPacket(100, new byte[1]);
        Assert.Equal(2, interrupts);

        // An unresolvable host is logged and leaves the service ready to start again.
        Assert.False(m_peer.StartService("no.such.host.invalid", Port));
        Assert.Contains(m_logs, log => log.StartsWith("[ERROR] Message:"));
        Assert.Equal(SocketError.Success, Connect("localhost", Port).SocketError);
        m_peer.StopService();

        m_listener.Stop();
        Assert.NotEqual(SocketError.Success, Connect("127.0.0.1", Port).SocketError);
        Assert.False(m_peer.IsRunning());
    }
}
