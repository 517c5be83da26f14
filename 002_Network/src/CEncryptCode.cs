/*
 * Fills two 256-entry byte tables, each starting from its own seed byte and feeding every entry
 * back through a quadratic recurrence with its own three coefficients to get the next.
 */
using System;

class CEncryptCode
{


    public byte[] m_bufEncrypt1 = new byte[256];
    public byte[] m_bufEncrypt2 = new byte[256];

    public CEncryptCode(byte a1, byte b1, byte c1, byte fst1,
        byte a2, byte b2, byte c2, byte fst2)
    {
        try
        {
            byte ch;
            Int32 j;
            Int32 k;
            ch = fst1;
            for (Int32 i = 0; i < 256; i++)
            {
                m_bufEncrypt1[i] = ch;
                j = (a1 * ch) % 256;
                ch = Convert.ToByte((c1 + j * ch + b1 * ch) % 256);
            }

            ch = fst2;
            for (Int32 i = 0; i < 256; i++)
            {
                m_bufEncrypt2[i] = ch;
                k = (a2 * ch);
                // The & 255 keeps the low eight bits, like % 256 above, so Convert.ToByte always
                // gets 0..255.
                ch = Convert.ToByte((((b2 + k) * ch) + c2) & 255);
            }
        }
        catch
        {
        }
    }
}
