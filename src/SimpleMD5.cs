/*
 * Hashes a byte array with MD5 and writes the 16-byte digest as hex, two characters per byte.
 */
using System.Security.Cryptography;
using System.Text;

public class SimpleMD5
{
    // 32 lowercase hex characters.
    public static string md5(byte[] data)
    {
        StringBuilder sb = new StringBuilder();
        foreach (byte b in MD5.HashData(data))
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }
}
