/*
 * Wraps two asynchronous operations of the native ulua library, LZMA decompression and file
 * saving, as coroutines. Each coroutine starts a request that returns an integer key, polls it
 * once per frame until it is finished, reads the result and frees the request. Results come back
 * through a one-element array because an iterator coroutine cannot return a value.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;

public class AsyncUtil
{
    private const string LIBNAME = "ulua";
    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int lzma_decompress_async(byte[] indata, uint inlen, byte[] outdata, uint outlen);

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int lzma_decompress_check_finished(int reqKey);

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int lzma_decompress_get_result(int reqKey);

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lzma_decompress_free_request(int reqKey);

    /// <summary>
    /// Bytes 5 to 8, right after the five-byte PIPLZ marker, hold the uncompressed size big-endian;
    /// for example 00 01 00 00 means 65,536 bytes. A size above 200 MiB (209,715,200 bytes) or a
    /// native failure leaves result[0] unset.
    /// </summary>
    public static IEnumerator LZMADecompressAsync(byte[] data, object[] result)
    {
        UInt32 rawLen = (((UInt32)data[5]) << 24) | (((UInt32)data[6]) << 16) | (((UInt32)data[7]) << 8) | data[8];
        if (rawLen > 200 * 1024 * 1024)
        {
            yield break;
        }
        byte[] unzdata = new byte[rawLen];
        int reqKey = lzma_decompress_async(data, (UInt32)data.Length, unzdata, (UInt32)unzdata.Length);
        while (lzma_decompress_check_finished(reqKey) != 1) // async finished
        {
            yield return null;
        }
        int decResult = lzma_decompress_get_result(reqKey);
        lzma_decompress_free_request(reqKey);
        if (decResult == 0)
        {
            result[0] = unzdata;
        }
    }

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int save_file_async(string path, byte[] data, uint len);

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int save_file_check_finished(int reqKey);

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int save_file_get_result(int reqKey);

    [DllImport(LIBNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern void save_file_free_request(int reqKey);

    /// <summary>
    /// result[0] is true only when the native result is 0.
    /// </summary>
    public static IEnumerator SaveFileAsync(string path, byte[] data, bool[] result)
    {
        int reqKey = save_file_async(path, data, (UInt32)data.Length);
        while (save_file_check_finished(reqKey) != 1) // async finished
        {
            yield return null;
        }
        int saveResult = save_file_get_result(reqKey);
        save_file_free_request(reqKey);
        result[0] = (saveResult == 0);
    }

}
