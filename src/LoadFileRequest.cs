/// <summary>
/// A file to load by name; AssetFileManager.LoadFileAsync fills data, or leaves it null.
/// </summary>
public class LoadFileRequest
{
    public string name;
    public byte[] data;

    public LoadFileRequest(string name)
    {
        this.name = name;
    }
}
