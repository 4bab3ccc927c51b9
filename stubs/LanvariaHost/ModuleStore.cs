// Stand-in for the module store: a small web shop on 127.0.0.1 serving zip packages from a folder.
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lanvaria.Objects;

namespace LanvariaHost
{
    public class ModuleStore : IDisposable
    {
        readonly string m_Folder;
        readonly HttpListener m_Listener = new HttpListener();

        public string Url { get; private set; }

        public ModuleStore(string folder, int port)
        {
            m_Folder = Path.GetFullPath(folder);
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            m_Listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            m_Listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (m_Listener.IsListening) m_Listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            m_Listener.Close();
        }

        void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(Handle, context);
            }
        }

        void Handle(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                Console.WriteLine("store: {0} {1}", request.HttpMethod, request.RawUrl);
                string path = request.RawUrl.Split('?')[0];
                bool get = request.HttpMethod == "GET";
                if (get && path.StartsWith("/api/v1/modules/"))
                    SendPackage(response, Newest(m_Folder, Crypt.FromUrlEncodeUTF8(path.Substring("/api/v1/modules/".Length))), "/packages/");
                else if (get && path == "/api/v1/application")
                    SendPackage(response, Newest(Path.Combine(m_Folder, "application"), null), "/packages/application/");
                else if (get && path.StartsWith("/packages/application/"))
                    SendFile(response, Path.Combine(m_Folder, "application"), path.Substring("/packages/application/".Length));
                else if (get && path.StartsWith("/packages/"))
                    SendFile(response, m_Folder, path.Substring("/packages/".Length));
                else if (path == "/test/redirect")
                {
                    response.RedirectLocation = request.QueryString["to"];
                    Send(response, 302, "text/plain", new byte[0]);
                }
                else if (get && path == "/test/cookie")
                {
                    response.AppendHeader("Set-Cookie", request.QueryString["name"] + "=" + request.QueryString["value"] + "; path=/");
                    SendText(response, 200, "ok");
                }
                else if (get && path == "/test/echo-cookies")
                    SendText(response, 200, request.Headers["Cookie"] ?? "");
                else if (get && path == "/test/slow")
                {
                    Thread.Sleep(Utils.IsNullInt(request.QueryString["ms"], 0));
                    SendText(response, 200, "slow");
                }
                else if (request.HttpMethod == "POST" && path == "/test/echo")
                {
                    MemoryStream body = new MemoryStream();
                    request.InputStream.CopyTo(body);
                    Send(response, 200, request.ContentType ?? "application/octet-stream", body.ToArray());
                }
                else
                    SendText(response, 404, "not found");
            }
            catch (Exception e)
            {
                // The client may have gone (a timeout test); nothing to answer then.
                Console.Error.WriteLine("store: " + e.Message);
                try
                {
                    response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>The newest package in folder with that module id (any id when null); null when none.</summary>
        static string[] Newest(string folder, string id)
        {
            string[] best = null;
            if (!Directory.Exists(folder)) return null;
            foreach (string file in Directory.GetFiles(folder, "*.zip"))
            {
                Hashtable manifest = ReadManifest(file);
                if (manifest == null) continue;
                string version = Utils.IsNullString(manifest["version"], "");
                if (id != null && Utils.IsNullString(manifest["id"], null) != id) continue;
                if (best == null || CompareVersions(version, best[1]) > 0) best = new[] { file, version };
            }
            return best;
        }

        static Hashtable ReadManifest(string file)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(file))
                {
                    ZipArchiveEntry entry = zip.GetEntry("manifest.json");
                    if (entry == null) return null;
                    using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    {
                        return ParserJSON.Parse(reader.ReadToEnd()) as Hashtable;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Compares versions part by part as numbers: "1.10.0" is newer than "1.9.0".</summary>
        static int CompareVersions(string a, string b)
        {
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = i < x.Length ? LeadingNumber(x[i]) : 0;
                long q = i < y.Length ? LeadingNumber(y[i]) : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        static long LeadingNumber(string part)
        {
            int n = 0;
            while (n < part.Length && n < 18 && char.IsDigit(part[n])) n++;
            return n == 0 ? 0 : long.Parse(part.Substring(0, n));
        }

        static void SendPackage(HttpListenerResponse response, string[] package, string linkPrefix)
        {
            if (package == null)
            {
                SendText(response, 404, "no such package");
                return;
            }
            Hashtable info = new Hashtable();
            info["link"] = linkPrefix + Path.GetFileName(package[0]);
            info["version"] = package[1];
            info["md5"] = Crypt.GetMD5(File.ReadAllBytes(package[0]));
            Send(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(ParserJSON.GetString(info)));
        }

        static void SendFile(HttpListenerResponse response, string folder, string name)
        {
            name = Crypt.FromUrlEncodeUTF8(name);
            // Only a plain file name directly in the folder.
            string file = Path.Combine(folder, name);
            if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == ".." || !File.Exists(file))
                SendText(response, 404, "not found");
            else
                Send(response, 200, "application/zip", File.ReadAllBytes(file));
        }

        static void SendText(HttpListenerResponse response, int status, string text)
        {
            Send(response, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
