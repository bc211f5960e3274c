// Stand-in for the game's update server: serves <root>/<project>/<model>/ on 127.0.0.1 with the
// update protocol AssetBundleUpdator speaks (latestupdatetime, versioncompare, the files).
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

public class UpdateServer
{
    private HttpListener listener = new HttpListener();
    private string root;
    private string baseUrl;

    public UpdateServer(string root, int port)
    {
        this.root = root;
        baseUrl = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(baseUrl);
    }

    public static void Main(string[] args)
    {
        UpdateServer server = new UpdateServer(args[0], int.Parse(args[1]));
        server.Start();
        Console.WriteLine("Update server on " + server.baseUrl + ", files under " + args[0]);
        Task.Delay(-1).Wait();
    }

    public void Start()
    {
        listener.Start();
        Task.Run(Serve);
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            Answer(context);
            context.Response.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine("update server: " + e.Message);
            context.Response.StatusCode = 500;
            context.Response.Close();
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        string dir = Path.Combine(root, context.Request.QueryString["project"] ?? "", context.Request.QueryString["model"] ?? "");
        byte[] body;
        if (path == "/latestupdatetime")
        {
            body = Encoding.UTF8.GetBytes(baseUrl + "\n" + LatestTime(dir));
        }
        else if (path == "/versioncompare")
        {
            MemoryStream posted = new MemoryStream();
            context.Request.InputStream.CopyTo(posted);
            body = Compare(dir, LZMA.Decompress(posted.ToArray()));
        }
        else
        {
            // versioncompare_s is not served: there are no per-version manifests.
            string file = Path.Combine(root, Uri.UnescapeDataString(path.TrimStart('/')));
            if (path == "/versioncompare_s" || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            body = File.ReadAllBytes(file);
        }
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    // The newest write time of the served files.
    private static string LatestTime(string dir)
    {
        long newest = 0;
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            newest = Math.Max(newest, File.GetLastWriteTimeUtc(file).Ticks);
        }
        return newest.ToString();
    }

    // A changed file is patched when a patch from the client's md5 exists (<path>.<old md5>.patch),
    // else updated; a client file the server lacks is deleted.
    private byte[] Compare(string dir, byte[] request)
    {
        MyBinaryReader ins = new MyBinaryReader(new MemoryStream(request));
        Hashtable client = new Hashtable();
        int count = ins.readInt();
        for (int i = 0; i < count; i++)
        {
            string clientPath = ins.readUTF();
            client[clientPath] = ins.readUTF();
        }

        MemoryStream ops = new MemoryStream();
        MyBinaryWriter opWriter = new MyBinaryWriter(ops);
        int opCount = 0;
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            string name = Path.GetRelativePath(dir, file).Replace('\\', '/');
            if (name.EndsWith(".patch"))
            {
                continue;
            }
            string md5 = Hash(name, File.ReadAllBytes(file));
            string clientMd5 = client[name] as string;
            client.Remove(name);
            if (md5 == clientMd5)
            {
                continue;
            }
            bool patch = clientMd5 != null && File.Exists(file + "." + clientMd5 + ".patch");
            string url = patch ? name + "." + clientMd5 + ".patch" : name;
            opWriter.WriteUTF(patch ? "patch" : "update");
            opWriter.WriteUTF(name);
            opWriter.WriteUTF(md5);
            opWriter.WriteUTF(url);
            opWriter.WriteInt((int)new FileInfo(Path.Combine(dir, url)).Length);
            opCount++;
        }
        foreach (string name in client.Keys)
        {
            opWriter.WriteUTF("delete");
            opWriter.WriteUTF(name);
            opWriter.WriteUTF("");
            opWriter.WriteUTF("");
            opWriter.WriteInt(0);
            opCount++;
        }
        opWriter.Flush();

        MemoryStream answer = new MemoryStream();
        MyBinaryWriter writer = new MyBinaryWriter(answer);
        writer.WriteUTF(baseUrl);
        writer.WriteInt(opCount);
        writer.Write(ops.ToArray());
        writer.Flush();
        return LZMA.Compress(answer.ToArray());
    }

    // The md5 the client records: a PIPLZ .unz is kept decoded, so it is hashed decoded.
    private static string Hash(string name, byte[] data)
    {
        byte[] decoded = name.EndsWith(".unz") ? LZMA.Decompress(data) : null;
        return SimpleMD5.md5(decoded ?? data);
    }
}
