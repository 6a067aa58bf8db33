// Stand-in for the release server, which can't be had here. It builds a release from a folder
// (release.json and one source folder a package), signs each backend's manifest with the private
// key embedded in this program, and serves manifests, signatures and package zips, with HTTP
// Range support, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorviVo.OnlineInstaller.Stubs
{
    internal sealed class ReleaseSource
    {
        public string release;
        public string channel;
        public string min_bootstrap;
        public string entrypoint;
        public List<PackageSource> packages;
    }

    internal sealed class PackageSource
    {
        public string id;
        public string version;
        public string backend;
        public bool required;
        public string install_root;
        public List<string> dependencies;
        public string source;
    }

    internal sealed class ReleaseServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal ReleaseServer(string releaseFolder, int port)
        {
            string origin = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ReleaseSource release = serializer.Deserialize<ReleaseSource>(File.ReadAllText(Path.Combine(releaseFolder, "release.json")));
            var packages = new List<Dictionary<string, object>>();
            foreach (PackageSource source in release.packages)
            {
                string folder = Path.Combine(releaseFolder, source.source);
                string zip = Path.GetTempFileName();
                File.Delete(zip);
                ZipFile.CreateFromDirectory(folder, zip);
                byte[] bytes = File.ReadAllBytes(zip);
                File.Delete(zip);
                string name = "/packages/" + source.id + "-" + source.version + ".zip";
                files[name] = bytes;
                string sha256;
                using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                packages.Add(new Dictionary<string, object>
                {
                    { "id", source.id },
                    { "version", source.version },
                    { "backend", source.backend },
                    { "required", source.required },
                    { "url", origin + name },
                    { "size", bytes.LongLength },
                    { "unpacked_size", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) },
                    { "sha256", sha256 },
                    { "install_root", source.install_root },
                    { "dependencies", source.dependencies ?? new List<string>() }
                });
            }
            string key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("TorviVo.ReleasePrivateKey")).ReadToEnd();
            foreach (string backend in release.packages.Select(item => item.backend).Where(item => item != "common").Distinct())
            {
                var manifest = new Dictionary<string, object>
                {
                    { "schema", 1 },
                    { "release", release.release },
                    { "channel", release.channel },
                    { "arch", "x64" },
                    { "backend", backend },
                    { "min_bootstrap", release.min_bootstrap },
                    { "entrypoint", release.entrypoint },
                    { "packages", packages.Where(item => (string)item["backend"] == backend || (string)item["backend"] == "common").ToList() }
                };
                byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(manifest));
                files["/manifests/latest-" + backend + ".json"] = bytes;
                files["/manifests/latest-" + backend + ".json.sig"] = Encoding.ASCII.GetBytes(Sign(key, bytes));
            }
            listener.Prefixes.Add(origin + "/");
        }

        internal static string Sign(string privateKeyXml, byte[] data)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKeyXml);
                return Convert.ToBase64String(rsa.SignData(data, "SHA256"));
            }
        }

        internal void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    // Each request runs on its own thread, so a paused download never holds up
                    // the next request.
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        internal void Stop()
        {
            listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] data;
                if (!files.TryGetValue(context.Request.Url.AbsolutePath, out data))
                {
                    response.StatusCode = 404;
                    return;
                }
                long start = 0;
                long end = data.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    start = long.Parse(bounds[0], CultureInfo.InvariantCulture);
                    if (bounds.Length > 1 && bounds[1].Length > 0) end = Math.Min(end, long.Parse(bounds[1], CultureInfo.InvariantCulture));
                    if (start > end)
                    {
                        response.StatusCode = 416;
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                }
                response.ContentLength64 = end - start + 1;
                response.OutputStream.Write(data, (int)start, (int)(end - start + 1));
            }
            catch (IOException)
            {
                // The client went away, for example a cancelled download.
            }
            catch (HttpListenerException)
            {
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 8080;
            new ReleaseServer(args[0], port).Start();
            Console.WriteLine("RVC_INSTALL_MANIFEST_URL=http://127.0.0.1:" + port + "/manifests/latest-{backend}.json");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
