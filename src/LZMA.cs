/*
 * Packs and unpacks byte arrays in a container with a 22-byte header over SharpCompress's LZMA
 * coder, applies bsdiff patches to files, and reads entries of a zip archive on disk. Compress and
 * Decompress are a pair: Decompress reads the length and coder properties back from the fixed
 * offsets Compress writes them to. PatchFile reads the old file and the patch whole into memory
 * and walks the patch's three bzip2 blocks in step. The only shared state is the compression
 * level, which every later Compress call reads.
 */
using System;
using System.IO;
using System.IO.Compression;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;

/// <summary>
/// The PIPLZ format ("PIPLZ", raw length as a big-endian uint32, then an LZMA-alone stream), bsdiff
/// patches and files inside the APK (a zip archive).
/// </summary>
public class LZMA
{
    /// <summary>
    /// The default of 5 gives a dictionary of 1 &lt;&lt; 21 bytes, which is 2 MB.
    /// </summary>
    private static int compressLevel = 5;

    // 0..9; picks the encoder's dictionary size, 64 KB at 0 up to 32 MB at 9.
    public static void SetCompressLevel(int level)
    {
        compressLevel = Math.Max(0, Math.Min(9, level));
    }

    public static byte[] Compress(byte[] data)
    {
        MemoryStream body = new MemoryStream();
        // The first argument turns off the end marker, so a decoder has to be told the raw length,
        // which is what Decompress does.
        LzmaStream encoder = new LzmaStream(new LzmaEncoderProperties(false, 1 << (16 + compressLevel)), false, body);
        encoder.Write(data, 0, data.Length);
        // The five property bytes go into the header so that Decompress can build a matching
        // decoder.
        byte[] properties = encoder.Properties;
        encoder.Close();

        MemoryStream output = new MemoryStream();
        output.Write(new byte[] { (byte)'P', (byte)'I', (byte)'P', (byte)'L', (byte)'Z' }, 0, 5);
        // Bytes 5 to 8 hold the raw length big-endian; for example, 300 bytes gives 00 00 01 2C.
        output.Write(new byte[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
        output.Write(properties, 0, 5);
        // Bytes 14 to 21 repeat the length as a little-endian long, which Decompress skips; the
        // header is 5 + 4 + 5 + 8 = 22 bytes.
        output.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
        byte[] packed = body.ToArray();
        output.Write(packed, 0, packed.Length);
        return output.ToArray();
    }

    // Decodes exactly the raw length; null for data that is not PIPLZ or is broken.
    public static byte[] Decompress(byte[] data)
    {
        if (data == null || data.Length < 22 || data[0] != 'P' || data[1] != 'I' || data[2] != 'P' || data[3] != 'L' || data[4] != 'Z')
        {
            return null;
        }
        // If the first length byte is 0x80 or more, rawLen comes out negative, the array
        // allocation throws, and the catch returns null.
        int rawLen = (data[5] << 24) | (data[6] << 16) | (data[7] << 8) | data[8];
        byte[] properties = new byte[5];
        Array.Copy(data, 9, properties, 0, 5);
        try
        {
            byte[] raw = new byte[rawLen];
            // The decoder reads only the bytes after the 22-byte header and stops after rawLen
            // output bytes.
            LzmaStream decoder = new LzmaStream(properties, new MemoryStream(data, 22, data.Length - 22), data.Length - 22, rawLen);
            // If the compressed data ends before rawLen bytes come out, this throws, so the method
            // returns null.
            decoder.ReadExactly(raw, 0, rawLen);
            return raw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Applies a bsdiff 4 patch ("BSDIFF40", then bzip2 blocks of control, diff and extra data).
    /// </summary>
    public static bool PatchFile(string oldPath, string patchPath, string outPath)
    {
        try
        {
            byte[] old = File.ReadAllBytes(oldPath);
            byte[] patch = File.ReadAllBytes(patchPath);
            // The 32-byte header is the magic followed by three offsets: control length, diff
            // length and new file size.
            if (patch.Length < 32 || System.Text.Encoding.ASCII.GetString(patch, 0, 8) != "BSDIFF40")
            {
                return false;
            }
            long ctrlLen = ReadOffset(patch, 8);
            long diffLen = ReadOffset(patch, 16);
            long newSize = ReadOffset(patch, 24);
            if (ctrlLen < 0 || diffLen < 0 || newSize < 0 || 32 + ctrlLen + diffLen > patch.Length)
            {
                return false;
            }
            Stream ctrl = Block(patch, 32, ctrlLen);
            Stream diff = Block(patch, 32 + ctrlLen, diffLen);
            // The extra block is everything after the control and diff blocks.
            Stream extra = Block(patch, 32 + ctrlLen + diffLen, patch.Length - 32 - ctrlLen - diffLen);
            byte[] result = new byte[newSize];
            byte[] control = new byte[24];
            long oldPos = 0;
            long newPos = 0;
            while (newPos < newSize)
            {
                ctrl.ReadExactly(control, 0, 24);
                long add = ReadOffset(control, 0);
                long copy = ReadOffset(control, 8);
                long seek = ReadOffset(control, 16);
                if (add < 0 || copy < 0 || newPos + add + copy > newSize)
                {
                    return false;
                }
                // Diff bytes go into result first, then the old bytes are added with byte
                // wraparound; for example, diff 0x03 plus old 0xFE gives 0x01.
                diff.ReadExactly(result, (int)newPos, (int)add);
                for (long i = 0; i < add; i++)
                {
                    // Positions outside the old file add nothing, so the diff byte stays as it is.
                    if (oldPos + i >= 0 && oldPos + i < old.Length)
                    {
                        result[newPos + i] += old[oldPos + i];
                    }
                }
                newPos += add;
                oldPos += add;
                extra.ReadExactly(result, (int)newPos, (int)copy);
                newPos += copy;
                // The seek can be negative, which moves the old position back.
                oldPos += seek;
            }
            // A patch that fails before this point returns false without writing outPath.
            File.WriteAllBytes(outPath, result);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // bsdiff's offsets: 8 bytes little-endian magnitude, the top bit the sign.
    private static long ReadOffset(byte[] buf, int pos)
    {
        // The low 63 bits are the magnitude and the top bit of byte 7 is the sign; for example, 05
        // 00 00 00 00 00 00 80 gives -5.
        long value = BitConverter.ToInt64(buf, pos) & long.MaxValue;
        return (buf[pos + 7] & 0x80) != 0 ? -value : value;
    }

    private static Stream Block(byte[] patch, long offset, long length)
    {
        return new BZip2Stream(new MemoryStream(patch, (int)offset, (int)length), SharpCompress.Compressors.CompressionMode.Decompress, false);
    }

    public static byte[] LoadFileFromAPK(string apkPath, string fileName)
    {
        if (!File.Exists(apkPath))
        {
            return null;
        }
        using (ZipArchive apk = ZipFile.OpenRead(apkPath))
        {
            ZipArchiveEntry entry = apk.GetEntry(fileName);
            if (entry == null)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            using (Stream input = entry.Open())
            {
                input.CopyTo(data);
            }
            return data.ToArray();
        }
    }

    public static bool FileExistsInAPK(string apkPath, string fileName)
    {
        // An entry of length 0 still counts as present.
        return GetFileLengthInAPK(apkPath, fileName) >= 0;
    }

    // -1 when the entry is not there.
    public static int GetFileLengthInAPK(string apkPath, string fileName)
    {
        if (!File.Exists(apkPath))
        {
            return -1;
        }
        using (ZipArchive apk = ZipFile.OpenRead(apkPath))
        {
            ZipArchiveEntry entry = apk.GetEntry(fileName);
            return entry == null ? -1 : (int)entry.Length;
        }
    }
}
