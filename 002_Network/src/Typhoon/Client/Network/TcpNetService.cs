/*
 * Provides a TCP client on top of NetService. StartService runs the base setup, then starts an
 * asynchronous connect and reports the outcome on the main thread through OnAsyncConnected.
 * ReceiveData polls the socket without blocking, decrypts when m_bEncrypt is set, and appends the
 * bytes to m_NetDataBuffer at m_NetDataOffset. SendData writes the head and the message into one
 * stream and sends it, encrypted when m_bEncrypt is set. Stopped-service and socket errors in the
 * send paths raise OnInterrupt and then clear its subscribers.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Typhoon.Client.Base;

namespace Typhoon.Client.Network
{
    public class TcpNetService : NetService
    {
        /// <summary>
        /// Each raise sets this to null, so subscribers hear one interruption and must subscribe
        /// again for the next.
        /// </summary>
        public event NetService.InterruptCallBack OnInterrupt;

        /// <summary>
        /// Raised with (null, null) when base setup fails; otherwise raised on the main thread with
        /// the connect args, whose SocketError tells success from failure.
        /// </summary>
        public event EventHandler<SocketAsyncEventArgs> OnAsyncConnected;

        public TcpNetService() : base(SocketType.Stream, ProtocolType.Tcp)
        {
        }

        ~TcpNetService()
        {
            StopService();
        }

        protected override void ReceiveData()
        {
            if(IsRunning() == false)
            {
                Log("[ERROR]: ReceiveData() is called while net service is not running.");
                return;
            }

            // Reads only when a whole m_TempBuffer fits in the free space, so the copy cannot
            // overflow. With a 4096-byte buffer, offset 3000 and a 2048-byte temp buffer, 1096
            // bytes are free and nothing is read.
            if (m_NetDataBuffer.Length - m_NetDataOffset >= m_TempBuffer.Length)
            {
                try
                {
                    // if connected
                    if (mSocket.Available > 0)
                    {
                        // Checking Available first lets the poll return at once when nothing has
                        // arrived, instead of blocking in Receive.
                        int receiveNum = mSocket.Receive(m_TempBuffer);

                        if (receiveNum > 0)
                        {
                            // The decrypted array replaces the raw one when encryption is on, and
                            // only receiveNum bytes are copied either way.
                            byte[] dataRec = m_TempBuffer;

                            // deal with encrypt data.
                            if (m_bEncrypt)
                                dataRec = CEncryptClient.instance.RecEncrypt(m_TempBuffer, receiveNum, true);

                            Buffer.BlockCopy(dataRec, 0, m_NetDataBuffer, m_NetDataOffset, receiveNum);
                            m_NetDataOffset += receiveNum;
                        }
                    }
                }
                catch (SocketException e)
                {
                    // Errors are only logged, and bytes already appended stay in the buffer.
                    Log("[ERROR] {0} Error code: {1}.", e.Message, e.ErrorCode);
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing without encryption. Otherwise it initializes the encryption client and
        /// sends the two bytes 0xc0 and 0xf1 before any packet.
        /// </summary>
        public override void OnConnectSucess()
        {

            if(m_bEncrypt == false)
                return;
            // before everything init encrypt service.
            if(IsRunning() == false)
            {
                if(OnInterrupt != null)
                {
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: SendData() is called while net service is not running. Packet cmd = Encrypt");
                return;
            }
            CEncryptClient.instance.Init();
            try
            {
                MemoryStream msEncry = new MemoryStream();
                msEncry.WriteByte(0xc0);
                msEncry.WriteByte(0xf1);

                msEncry.Seek(0, SeekOrigin.Begin);
                // GetBuffer can return more than was written, so the count is fixed at the two
                // bytes written.
                mSocket.Send(msEncry.GetBuffer(), 0, 2, SocketFlags.None);
                msEncry.Close();
            }
            catch(SocketException e)
            {
                mSocket.Disconnect(true);
                mSocket.Close();

                if(OnInterrupt != null)
                {
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: Socket error when calling Send() with exception.");
                Log(e.ToString());
            }
        }

        /// <summary>
        /// Returns false when the service is stopped, the packet lacks a head or message, or the
        /// send throws. Returns true once Send returns.
        /// </summary>
        protected override bool SendData(NetPacket packet)
        {
            if(IsRunning() == false)
            {
                if(OnInterrupt != null)
                {
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: SendData() is called while net service is not running. Packet cmd = " + packet.Head.Command);
                return false;
            }

            if((packet == null ) || (packet.Head == null) || (packet.Message == null))
            {
                Log("[ERROR]: SendData() is called with invalid packet.");
                return false;
            }

            MemoryStream ms = new MemoryStream();
            // The frame is exactly PACKETHEAD_SIZE head bytes followed by the whole message, so a
            // 20-byte message gives PACKETHEAD_SIZE + 20 bytes.
            ms.Write(packet.Head.Bytes, 0, PacketHead.PACKETHEAD_SIZE);
            ms.Write(packet.Message, 0, packet.Message.Length);

            ms.Seek(0, SeekOrigin.Begin);

            try
            {
                // The same length, ms.Length, is passed to Send whether or not the data went
                // through SendEncrypt.
                if (m_bEncrypt) 
                    mSocket.Send(CEncryptClient.instance.SendEncrypt(ms.GetBuffer(), (int)ms.Length, true), 0, (int)ms.Length, SocketFlags.None);
                else
                    mSocket.Send(ms.GetBuffer(), 0, (int)ms.Length, SocketFlags.None);
            }
            catch(SocketException e)
            {
                // The socket is closed here, so later sends need a new socket, such as the one
                // ReConnect creates.
                mSocket.Disconnect(true);
                mSocket.Close();

                if(OnInterrupt != null)
                {
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: Socket error when calling Send() with exception.");
                Log(e.ToString());
                return false;
            }

            ms.Close();

            return true;
        }

        /// <summary>
        /// A true result means only that the connect was started. The actual outcome arrives later
        /// through OnAsyncConnected.
        /// </summary>
        public override bool StartService(string addr, int port)
        {
            if (base.StartService(addr, port) == false)
            {
                if (OnAsyncConnected != null)
                    OnAsyncConnected(null, null);
                return false;
            }
            else
            {
                try
                {
                    SocketAsyncEventArgs socketAsyncEventArgs = new SocketAsyncEventArgs();
                    socketAsyncEventArgs.Completed += AsyncConnected;

                    Log("[INFO]: ConnectAsync IP:{0} Port:{1} AddressFamily:{2}", mIPEndPoint.Address, mIPEndPoint.Port, mIPEndPoint.AddressFamily);
                    socketAsyncEventArgs.RemoteEndPoint = mIPEndPoint;
                    // Completion is reported through AsyncConnected on an I/O thread, or here when
                    // the connect completes at once.
                    if (!mSocket.ConnectAsync(socketAsyncEventArgs))
                        AsyncConnected(mSocket, socketAsyncEventArgs);
                }
                catch(SocketException e)
                {
                    // Rolls back the base start before returning false.
                    base.StopService();

                    Log("[ERROR]: Socket connect with error: " + e.ToString());
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A failed connect stops the base service right away on the completing thread, while the
        /// event is queued to the main thread through Loom.
        /// </summary>
        void AsyncConnected(object sender ,SocketAsyncEventArgs connectEventArgs)
        {
            if (connectEventArgs.SocketError != SocketError.Success)
                base.StopService();

            Loom.QueueOnMainThread(() => {
                if(OnAsyncConnected != null)
                    OnAsyncConnected(sender, connectEventArgs);
            });

        }


        /// <summary>
        /// Closes the current socket, then connects a new one synchronously to the same endpoint.
        /// Nothing here catches a connect failure, so it propagates, and the method returns true
        /// whenever it returns.
        /// </summary>
        protected bool ReConnect()
        {
            mSocket.Shutdown(SocketShutdown.Both);
            mSocket.Disconnect(true);
            mSocket.Close();
            // Connects a new socket; the old connection's unread bytes are dropped.
            mSocket = new Socket(mIPEndPoint.AddressFamily, mSocketType, mProtocolType);
            // Clearing m_SplitPacket along with the offset keeps a partial packet from the old
            // stream from being joined to data on the new one.
            m_NetDataOffset = 0;
            m_SplitPacket = null;
            mSocket.Connect(mIPEndPoint);

            return true;
        }



    }

}
