// Stand-in for the engine's WWW: starts at once in the background; http(s) GET or POST, file:// and
// jar:file://<zip>!/<entry>.
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static HttpClient client = new HttpClient();
        private Task task;

        public string url { get; private set; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, byte[] postData)
        {
            this.url = url;
            task = Task.Run(() => Fetch(postData));
        }

        public bool isDone
        {
            get { return task.IsCompleted; }
        }

        public string text
        {
            get { return bytes == null ? "" : Encoding.UTF8.GetString(bytes); }
        }

        /// <summary>
        /// Uri.EscapeDataString writes a space as %20; the engine's EscapeURL writes it as +, so
        /// escaped text can differ.
        /// </summary>
        public static string EscapeURL(string s)
        {
            return Uri.EscapeDataString(s);
        }

        // Releases the downloaded buffer.
        public void Dispose()
        {
            bytes = null;
        }

        private void Fetch(byte[] postData)
        {
            try
            {
                if (url.StartsWith("jar:file://"))
                {
                    string path = url.Substring("jar:file://".Length);
                    int pos = path.IndexOf("!/");
                    if (pos < 0)
                    {
                        throw new FileNotFoundException("not in an archive: " + path);
                    }
                    using (ZipArchive zip = ZipFile.OpenRead(path.Substring(0, pos)))
                    {
                        ZipArchiveEntry entry = zip.GetEntry(path.Substring(pos + 2));
                        if (entry == null)
                        {
                            throw new FileNotFoundException("no entry " + path);
                        }
                        bytes = AssetBundle.ReadEntry(entry);
                    }
                }
                else if (url.StartsWith("file://"))
                {
                    bytes = File.ReadAllBytes(url.Substring("file://".Length));
                }
                else
                {
                    HttpResponseMessage response = postData == null
                        ? client.GetAsync(url).Result
                        : client.PostAsync(url, new ByteArrayContent(postData)).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new IOException((int)response.StatusCode + " " + response.ReasonPhrase);
                    }
                    bytes = response.Content.ReadAsByteArrayAsync().Result;
                }
            }
            catch (Exception e)
            {
                Exception cause = e is AggregateException ? e.InnerException : e;
                error = cause.Message;
            }
        }
    }
}
