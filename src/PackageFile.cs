using System.Collections;
using System.IO;

public class PackageFileItem
{
    public string name;
    public byte[] data;
}

/// <summary>
/// Files packed in one: int count, then per file its name, int length and bytes.
/// </summary>
public class PackageFile
{
    private ArrayList items = new ArrayList();

    public void Load(byte[] data)
    {
        items.Clear();
        MyBinaryReader ins = new MyBinaryReader(new MemoryStream(data));
        int count = ins.readInt();
        for (int i = 0; i < count; i++)
        {
            PackageFileItem item = new PackageFileItem();
            item.name = ins.readUTF();
            item.data = ins.readBytes(ins.readInt());
            items.Add(item);
        }
        ins.Close();
    }

    public int GetFileCount()
    {
        return items.Count;
    }

    public PackageFileItem GetFile(int index)
    {
        return (PackageFileItem)items[index];
    }
}
