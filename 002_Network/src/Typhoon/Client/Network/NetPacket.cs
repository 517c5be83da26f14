/*
 * Holds one network packet as a 4-byte head plus payload. PacketHead packs a top flag bit, a
 * 15-bit size that includes the head, and a 16-bit command into one uint kept in big-endian byte
 * order. NetPacket pairs that head with the payload and can read a sub command from the start of
 * the payload.
 */
using System.Text;

namespace Typhoon.Client.Network
{
    public class NetPacket
    {
        protected ByteBuffer mBytes = null;

        protected bool mIsSmallCMD = false;
        internal int mSmallCMD = -1;

        public NetPacket()
        {
            Head = null;
            Message = null;
        }

        public NetPacket(PacketHead head, byte[] msg)
        {
            Head = head;
            Message = msg;
        }

        public PacketHead Head { set; get; }

        public byte[] Message { get; set; }
        public ByteBuffer Bytes { 
            get
            {
                if(mBytes == null)
                {
                    // Created on first access and reused by every later access.
                    mBytes = ByteBuffer.Allocate(Message);
                }
                mBytes.target = this;
                return mBytes;
            }
        }

        public object ClientParm { set; get; }

        public int SmallCMD
        {
            get
            {
                return mSmallCMD;
            }
        }
        public bool IsSmallCMD
        {
            get
            {
                return mIsSmallCMD;
            }
            set
            {
                mIsSmallCMD = value;
                // Read only while mSmallCMD is still -1, so setting the flag again does not read a
                // second value.
                if(mIsSmallCMD && mSmallCMD == -1)
                {
                    mSmallCMD = Bytes.readUShort();
                }
            }
        }

    }

    public class PacketHead
    {
        internal const int PACKETHEAD_SIZE = 4;

        uint head;

        public PacketHead(uint value)
        {
            head = 0;
            // On little-endian machines the bytes are reversed, so a value read from wire bytes in
            // machine order becomes the big-endian number.
            if (System.BitConverter.IsLittleEndian)
            {
                byte[] temp = System.BitConverter.GetBytes(value);
                System.Array.Reverse(temp);
                head = System.BitConverter.ToUInt32(temp, 0);
            }
            else
            {
                head = value;
            }
        }

        public PacketHead(bool flag, int len, int cmd)
        {
            head = 0;
            // Out-of-range arguments leave head at 0, which decodes as Length -4.
            if (len < 0 || cmd < 0 || cmd > 0xFFFF)
            {
                return;
            }
            if (flag)
            {
                head = 0x80000000;
            }
            // Example: len 10 and cmd 0x0102 give (14 << 16) | 0x0102 = 0x000E0102, and Length
            // decodes this back to 14 - 4 = 10.
            head |= (uint)(((len + PACKETHEAD_SIZE) << 16) | cmd);
        }

        internal byte[] Bytes
        {
            get
            {
                byte[] bytes = System.BitConverter.GetBytes(head);
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(bytes);
                }
                return bytes;
            }
        }

        public ushort Command { get { return (ushort)(head & 0xFFFF); } }

        internal bool Flag { get { return head >> 31 == 1; } }

        /// <summary>
        /// The 0x7FFF mask drops the flag bit before the head size is subtracted.
        /// </summary>
        internal int Length { get { return (int)((head >> 16) & 0x7FFF) - PACKETHEAD_SIZE; } }
    }
}
