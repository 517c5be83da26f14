/*
 * Provides the shared receive and framing logic for a client socket, while subclasses do the
 * socket reads and writes through ReceiveData and SendData. StartService resolves the address and
 * creates the socket, and StopService closes it and clears the buffered state. While the service
 * is running and connected, each Breath call asks the subclass to read, then parses whole packets
 * from the front of m_NetDataBuffer. Assemble and AssembleEnd fragments are rebuilt into one
 * packet through m_SplitPacket, and OnReceivedPacket is raised for each finished packet.
 */
using System.Collections;
using System;
using System.Net;
using System.Net.Sockets;

namespace Typhoon.Client.Network
{
    public abstract class NetService
    {
        public delegate void InterruptCallBack();

        public static readonly int MAX_CLIENT_PACKET_SIZE   = 1024;
        public static readonly int MAX_SERVER_PACKET_WHOLE_SIZE = 10240;
        public static readonly int NET_DATA_BUFFER_SIZE = 10240;
        public static readonly int NET_RECV_BUFFER_SIZE = 4096;

        /// <summary>
        /// ReadPackets and PeekPacketHead read this from index 0, with m_NetDataOffset as the count
        /// of valid bytes; ReadPackets moves unread bytes back to the front after each pass.
        /// </summary>
        protected byte[] m_NetDataBuffer = new byte[NET_DATA_BUFFER_SIZE];
        protected byte[] m_TempBuffer    = new byte[NET_RECV_BUFFER_SIZE];

        protected int m_NetDataOffset = 0;

        /// <summary>
        /// The packet being rebuilt from fragments, with m_SplitRecvSize counting the bytes of its
        /// Message filled so far.
        /// </summary>
        protected NetPacket m_SplitPacket;
        protected int m_SplitRecvSize;

        /// <summary>
        /// 连接地址
        /// </summary>
        public IPEndPoint mIPEndPoint { private set; get; }

        /// <summary>
        /// 协议类型
        /// </summary>
        protected ProtocolType mProtocolType { private set; get; }

        /// <summary>
        /// 连接类
        /// </summary>
        protected Socket mSocket { set; get; }

        /// <summary>
        /// Socket类型
        /// </summary>
        protected SocketType mSocketType { private set; get; }

        /// <summary>
        /// 网络状态
        /// </summary>
        public ENetServiceState ServiceState {  get;  protected set; }

        /// <summary>
        /// 是否加密
        /// </summary>
        public bool m_bEncrypt { get; set; }

        public NetService(SocketType socketType, ProtocolType protocalType)
        {
            mSocket = null;
            mIPEndPoint = null;
            mProtocolType = protocalType;
            mSocketType = socketType;
            ServiceState = ENetServiceState.Stop;
        }

        /// <summary>
        /// Reading comes before parsing, so bytes that arrive during this call are delivered in the
        /// same call.
        /// </summary>
        public void Breath()
        {
            if (IsRunning())
            {
                ReceiveData();
                OnReceiveData();
            }
        }

        protected bool CheckPacketHead()
        {
            return m_NetDataOffset >= PacketHead.PACKETHEAD_SIZE;
        }

        /// <summary>
        /// Example: a head with Length 10 needs at least 14 buffered bytes; with fewer than 4 bytes
        /// the head is null and the result is false.
        /// </summary>
        protected bool CheckPacketWhole()
        {
            PacketHead head = PeekPacketHead();
            return head != null && m_NetDataOffset >= PacketHead.PACKETHEAD_SIZE + head.Length;
        }

        ~NetService()
        {
            if (mSocket != null)
            {
                mSocket.Close();
            }
            mSocket = null;
        }

        public virtual bool IsRunning()
        {
            return ServiceState == ENetServiceState.Running && mSocket != null && mSocket.Connected;
        }

        public event LogHandler OnLog;

        public void Log(string format, params object[] args)
        {
            if (OnLog != null)
            {
                OnLog(string.Format(format, args));
            }
        }

        /// <summary>
        /// The first Assemble frame carries an inner 4-byte head whose Length is the full size of
        /// the rebuilt packet, followed by its first data. Later Assemble frames append data, and
        /// AssembleEnd must bring the total to exactly that size. Returns true only in that last
        /// case, leaving the packet in m_SplitPacket for the caller; any mismatch drops the partial
        /// packet.
        /// </summary>
        private bool mergeSplitPackets(byte[] buffer, int offset, PacketHead head)
        {
            if (head.Command == (ushort)ENetPredefinedCmd.Assemble)
            {
                if (m_SplitPacket == null)
                {
                    PacketHead splitHead = head.Length >= PacketHead.PACKETHEAD_SIZE ? new PacketHead(System.BitConverter.ToUInt32(m_NetDataBuffer, offset + PacketHead.PACKETHEAD_SIZE)) : null;
                    // Example: an inner Length of 3000 and a frame Length of 1004 give 1000 data
                    // bytes, which fit, so m_SplitRecvSize becomes 1000.
                    if (splitHead == null || splitHead.Length < 0 || head.Length - PacketHead.PACKETHEAD_SIZE > splitHead.Length)
                    {
                        Log("[ERROR] mergeSplitPackets error, invalid split head, comming size:{0}", head.Length);
                        m_SplitRecvSize = 0;
                        return false;
                    }
                    m_SplitPacket = new NetPacket();
                    m_SplitPacket.Head = splitHead;
                    m_SplitPacket.Message = new byte[m_SplitPacket.Head.Length];
                    m_SplitRecvSize = head.Length - PacketHead.PACKETHEAD_SIZE;
                    // Data starts 8 bytes past the frame start: 4 bytes for the frame head and 4
                    // for the inner head.
                    Array.Copy(m_NetDataBuffer, offset + 8, m_SplitPacket.Message, 0, m_SplitRecvSize);
                }
                else
                {
                    // The test is strictly greater, so a middle fragment cannot finish the packet.
                    // With 3000 total and 1000 received, 1500 more is accepted, but 2000 is
                    // rejected.
                    if (m_SplitPacket.Head.Length > m_SplitRecvSize + head.Length)
                    {
                        Array.Copy(m_NetDataBuffer, offset + PacketHead.PACKETHEAD_SIZE, m_SplitPacket.Message, m_SplitRecvSize, head.Length);
                        m_SplitRecvSize += head.Length;
                    }
                    else
                    {
                        Log("[ERROR] mergeSplitPackets error, cmd:{0}, real size:{1}, recv size:{2}, comming size:{3}", m_SplitPacket.Head.Command, m_SplitPacket.Head.Length, m_SplitRecvSize, head.Length);
                        m_SplitPacket = null;
                        m_SplitRecvSize = 0;
                    }
                }
                return false;
            }
            if (head.Command == (ushort)ENetPredefinedCmd.AssembleEnd)
            {
                if (m_SplitPacket == null)
                {
                    Log("[ERROR] mergeSplitPackets error, no split head, comming size:{0}", head.Length);
                }
                else if (m_SplitPacket.Head.Length == m_SplitRecvSize + head.Length)
                {
                    // Example: 2500 bytes received plus a 500-byte AssembleEnd equals 3000, so the
                    // packet is complete.
                    Array.Copy(m_NetDataBuffer, offset + PacketHead.PACKETHEAD_SIZE, m_SplitPacket.Message, m_SplitRecvSize, head.Length);
                    m_SplitRecvSize += head.Length;
                    return true;
                }
                else
                {
                    Log("[ERROR] mergeSplitPackets error, cmd:{0}, real size:{1}, recv size:{2}, comming size:{3}", m_SplitPacket.Head.Command, m_SplitPacket.Head.Length, m_SplitRecvSize, head.Length);
                }
            }
            else
            {
                Log("[ERROR] mergeSplitPackets error, invalid cmd:{0}", head.Command);
            }
            // Reached on every failed AssembleEnd and on any other command, so the next Assemble
            // starts a new packet.
            m_SplitPacket = null;
            m_SplitRecvSize = 0;
            return false;
        }

        protected abstract void ReceiveData();

        public event PacketHandler OnReceivedPacket;

        /// <summary>
        /// At most 64 packets are read per call, and the rest wait for the next Breath. The bytes
        /// are consumed even when no handler is attached.
        /// </summary>
        protected void OnReceiveData()
        {
            ArrayList packets = ReadPackets(64);
            if (OnReceivedPacket != null && packets != null && packets.Count > 0)
            {
                foreach (NetPacket packet in packets)
                {
                    OnReceivedPacket(packet);
                }
            }
        }

        protected PacketHead PeekPacketHead()
        {
            if (!CheckPacketHead())
            {
                return null;
            }
            return new PacketHead(System.BitConverter.ToUInt32(m_NetDataBuffer, 0));
        }

        /// <summary>
        /// Collects whole packets until maxReadNum is reached (10 if zero or negative) or the next
        /// head or payload is incomplete. Returns null when fewer than 4 bytes are buffered, and
        /// OnReceiveData accepts that.
        /// </summary>
        protected ArrayList ReadPackets(int maxReadNum)
        {
            if (m_NetDataOffset < PacketHead.PACKETHEAD_SIZE)
            {
                return null;
            }
            if (maxReadNum <= 0)
            {
                maxReadNum = 10;
            }
            ArrayList ret = new ArrayList();
            int readOffset = 0;
            while (ret.Count < maxReadNum)
            {
                if (readOffset + PacketHead.PACKETHEAD_SIZE > m_NetDataOffset)
                {
                    break;
                }
                PacketHead head = new PacketHead(System.BitConverter.ToUInt32(m_NetDataBuffer, readOffset));
                // Length is negative when the encoded size is below 4; setting readOffset to
                // m_NetDataOffset discards every buffered byte.
                if (head.Length < 0)
                {
                    Log("[ERROR] ReadPackets error, cmd:{0}, invalid size:{1}", head.Command, head.Length);
                    readOffset = m_NetDataOffset;
                    break;
                }
                if (readOffset + PacketHead.PACKETHEAD_SIZE + head.Length > m_NetDataOffset)
                {
                    break;
                }
                if (head.Command == (ushort)ENetPredefinedCmd.Assemble || head.Command == (ushort)ENetPredefinedCmd.AssembleEnd)
                {
                    if (mergeSplitPackets(m_NetDataBuffer, readOffset, head))
                    {
                        ret.Add(m_SplitPacket);
                        m_SplitPacket = null;
                        m_SplitRecvSize = 0;
                    }
                }
                else
                {
                    byte[] bytes = new byte[head.Length];
                    System.Array.Copy(m_NetDataBuffer, readOffset + PacketHead.PACKETHEAD_SIZE, bytes, 0, head.Length);
                    NetPacket packet = new NetPacket(head, bytes);
                    ret.Add(packet);
                }
                readOffset += PacketHead.PACKETHEAD_SIZE + head.Length;
            }
            // Example: with 30 bytes buffered and frames of 14 and 10 bytes read, readOffset is
            // 24, so the 6 trailing bytes move to index 0 and m_NetDataOffset becomes 6.
            System.Array.Copy(m_NetDataBuffer, readOffset, m_NetDataBuffer, 0, m_NetDataOffset - readOffset);
            m_NetDataOffset -= readOffset;
            return ret;
        }

        public void ChangeEncryptCode(UInt32 dwData)
        {
            if (!m_bEncrypt)
            {
                return;
            }
            CEncryptClient.instance.ChangeCode(dwData);
        }

        protected abstract bool SendData(NetPacket packet);

        /// <summary>
        /// Payloads over MAX_CLIENT_PACKET_SIZE (1024) return false without sending anything; a
        /// null data array throws at data.Length.
        /// </summary>
        public bool SendPacket(int cmd, byte[] data)
        {
            var head = new PacketHead(false, data.Length, cmd);
            if (data.Length > MAX_CLIENT_PACKET_SIZE)
            {
                return false;
            }
            //准备发送
            return SendData(new NetPacket(head, data));
        }

        /// <summary>
        /// Returns false if already Running. The state becomes Running before name resolution and
        /// goes back to Stop only if the DNS lookup throws. An IP literal is used as given.
        /// </summary>
        public virtual bool StartService(string addr, int port)
        {
            if (ServiceState == ENetServiceState.Running)
            {
                return false;
            }
            ServiceState = ENetServiceState.Running;
            m_NetDataOffset = 0;

            if (mSocket != null)
            {
                mSocket.Close();
                mSocket = null;
            }
            IPAddress ip;

            if (IPAddress.TryParse(addr, out ip))
            {
                mIPEndPoint = new IPEndPoint(ip, port);
            }
            else
            {
                IPHostEntry hostEntry = null;
                try
                {
                    hostEntry = Dns.GetHostEntry(addr);
                }
                catch (Exception e)
                {
                    Log("[ERROR] 连接地址{0}", addr);
                    Log("[ERROR] Message:{0}", e.Message);
                    ServiceState = ENetServiceState.Stop;
                    return false;
                }
                // The first address in list order that is either IPv4 or IPv6 is taken; the last
                // address is used only if none qualifies.
                foreach (IPAddress address in hostEntry.AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        mIPEndPoint = new IPEndPoint(address, port);
                        break;
                    }
                    if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        mIPEndPoint = new IPEndPoint(address, port);
                        break;
                    }
                }
                if (mIPEndPoint == null)
                {
                    mIPEndPoint = new IPEndPoint(hostEntry.AddressList[hostEntry.AddressList.Length - 1], port);
                }
            }

            // The socket is only created here, not connected; IsRunning needs a connected socket,
            // so Breath stays idle until it is connected.
            mSocket = new Socket(mIPEndPoint.AddressFamily, mSocketType, mProtocolType);

            return true;
        }

        /// <summary>
        /// Also clears the buffered bytes and any partial split packet, so a later StartService
        /// starts parsing from an empty buffer.
        /// </summary>
        public virtual bool StopService()
        {
            ServiceState = ENetServiceState.Stop;
            m_NetDataOffset = 0;
            m_SplitPacket = null;
            if (mSocket != null)
            {
                mSocket.Close();
            }
            mSocket = null;
            return true;
        }

        /// <summary>
        /// 当连接成功的时候调用
        /// </summary>
        public abstract void OnConnectSucess();
    }
}
