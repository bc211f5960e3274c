using System.IO;
using System.Text;

/// <summary>
/// Writes integers big-endian and strings as a ushort byte length plus UTF-8, as a Java DataOutput does.
/// </summary>
public class MyBinaryWriter : BinaryWriter
{
    public MyBinaryWriter(Stream output) : base(output)
    {
    }

    public void WriteInt(int value)
    {
        Write((byte)(value >> 24));
        Write((byte)(value >> 16));
        Write((byte)(value >> 8));
        Write((byte)value);
    }

    public void WriteUTF(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Write((byte)(bytes.Length >> 8));
        Write((byte)bytes.Length);
        Write(bytes);
    }
}
