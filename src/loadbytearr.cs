/*
 * Holds the extension strings for asset bundle, Unity scene and raw byte files, plus a record of a
 * file's name, version, size and data.
 */
using UnityEngine;

/// <summary>
/// 文件扩展名
/// </summary>
public class FILE_TYPE_EXTION
{
    public static string AB = ".assetbundle";
    public static string U3D = ".unity3d";
    public static string BIN = ".bytes";
}

public class BaseFileInfo
{
    public string mFileName;
    public int mFileVer;
    public int mFileSize;
    public byte[] mData;

    /// <summary>
    /// The constructor leaves this list and mData null.
    /// </summary>
    public System.Collections.ArrayList mDataSegList;

    /// <summary>
    /// new一个基础文件数据
    /// </summary>
    public BaseFileInfo(string _FileName, int _ver, int _FileSize)
    {
        mFileName = _FileName;
        mFileVer = _ver;
        mFileSize = _FileSize;
    }
}
