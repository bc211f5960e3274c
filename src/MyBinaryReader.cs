/*
 * Reads through a BinaryReader and throws EndOfStreamException whenever fewer bytes remain than
 * were asked for, so truncated data fails instead of giving short arrays.
 */
using System.IO;
using System.Text;

/// <summary>
/// Reads what MyBinaryWriter writes: big-endian integers and length-prefixed UTF-8 strings.
/// </summary>
public class MyBinaryReader
{
    private BinaryReader reader;

    public MyBinaryReader(Stream input)
    {
        reader = new BinaryReader(input);
    }

    public int readInt()
    {
        byte[] b = readBytes(4);
        // For example, the bytes 00 00 01 2C give 300.
        return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
    }

    public string readUTF()
    {
        byte[] len = readBytes(2);
        // The length is an unsigned 16-bit value, so a string can be at most 65535 bytes.
        return Encoding.UTF8.GetString(readBytes((len[0] << 8) | len[1]));
    }

    public byte readByte()
    {
        return reader.ReadByte();
    }

    public byte[] readBytes(int count)
    {
        byte[] b = reader.ReadBytes(count);
        if (b.Length < count)
        {
            throw new EndOfStreamException();
        }
        return b;
    }

    public void Close()
    {
        reader.Close();
    }
}
