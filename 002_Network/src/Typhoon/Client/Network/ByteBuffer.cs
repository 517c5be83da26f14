namespace Typhoon.Client.Network
{
    /// <summary>
    /// Reads a packet's message from its start.
    /// </summary>
    public class ByteBuffer
    {
        private byte[] m_bytes;
        private int m_readPos = 0;

        /// <summary>
        /// The packet the message belongs to.
        /// </summary>
        public NetPacket target;

        public static ByteBuffer Allocate(byte[] bytes)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.m_bytes = bytes;
            return buffer;
        }

        /// <summary>
        /// Reads the next two bytes in network (big-endian) order.
        /// </summary>
        public ushort readUShort()
        {
            ushort value = (ushort)((m_bytes[m_readPos] << 8) | m_bytes[m_readPos + 1]);
            m_readPos += 2;
            return value;
        }
    }
}
