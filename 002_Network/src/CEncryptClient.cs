/// <summary>
/// The stream cipher of an encrypted session: a keystream from CEncryptCode's two tables and the
/// key, XORed over the bytes. Sending and receiving keep their own positions, so a peer running
/// the same class decrypts what this end sends and the other way round.
/// </summary>
class CEncryptClient
{
    public static readonly CEncryptClient instance = new CEncryptClient();

    private CEncryptCode m_code = new CEncryptCode(0x2a, 0x67, 0x91, 0x3c, 0x2c, 0x0d, 0x95, 0x68);
    private uint m_key = 0;
    private uint m_sendPos = 0;
    private uint m_recPos = 0;

    /// <summary>
    /// Resets the key and both positions to the beginning.
    /// </summary>
    public void Init()
    {
        m_key = 0;
        m_sendPos = 0;
        m_recPos = 0;
    }

    /// <summary>
    /// Mixes the value into the key of both directions.
    /// </summary>
    public void ChangeCode(uint value)
    {
        m_key = (m_key ^ value) * 16777619;
    }

    public byte[] SendEncrypt(byte[] buf, int len, bool move)
    {
        return Encrypt(buf, len, ref m_sendPos, move);
    }

    public byte[] RecEncrypt(byte[] buf, int len, bool move)
    {
        return Encrypt(buf, len, ref m_recPos, move);
    }

    private byte[] Encrypt(byte[] buf, int len, ref uint pos, bool move)
    {
        byte[] ret = new byte[len];
        uint p = pos;
        for (int i = 0; i < len; i++, p++)
        {
            byte keyByte = (byte)(m_key >> (int)((p & 3) * 8));
            ret[i] = (byte)(buf[i] ^ m_code.m_bufEncrypt1[p & 255] ^ m_code.m_bufEncrypt2[(p >> 8) & 255] ^ keyByte);
        }
        if (move)
        {
            pos = p;
        }
        return ret;
    }
}
