// Stand-in for the maker's release feed (the update server the add-in's update check reads), which
// is not part of this repository. It serves one folder on http://127.0.0.1:<port>/:
//   GET /releases.json  the feed UpdateDownloader reads, made from the folder's packages at each
//                       request: every file named <name>-<version>.<ext> is a release, with its
//                       size and SHA-256, its url "files/<file>", its file time as date and the
//                       text of <file>.notes beside it (if any) as notes;
//   GET /files/<file>   the package itself.
// usage: release-feed --dir <folder> [--port 18790]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ReleaseFeed
{
    internal static class Program
    {
        private static readonly Regex PackageName = new Regex(@"^.+-(\d+(\.\d+){1,3})\.[A-Za-z0-9]+$");

        private static int Main(string[] args)
        {
            string folder = null;
            int port = 18790;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--dir") folder = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            if (folder == null || !Directory.Exists(folder))
            {
                Console.Error.WriteLine("usage: release-feed --dir <folder> [--port 18790]");
                return 2;
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("release feed: http://127.0.0.1:" + port + "/releases.json (" + Path.GetFullPath(folder) + ")");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context, folder);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Serve(HttpListenerContext context, string folder)
        {
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine(context.Request.HttpMethod + " " + path);
            if (path == "/releases.json")
            {
                Write(context.Response, "application/json", Encoding.UTF8.GetBytes(BuildFeed(folder).ToString()));
                return;
            }
            if (path.StartsWith("/files/", StringComparison.Ordinal))
            {
                string name = Path.GetFileName(Uri.UnescapeDataString(path.Substring(7)));
                string file = Path.Combine(folder, name);
                if (name.Length > 0 && File.Exists(file))
                {
                    Write(context.Response, "application/octet-stream", File.ReadAllBytes(file));
                    return;
                }
            }
            context.Response.StatusCode = 404;
        }

        private static JObject BuildFeed(string folder)
        {
            JArray releases = new JArray();
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(file);
                Match match = PackageName.Match(name);
                if (!match.Success)
                {
                    continue;
                }
                string sha256;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    sha256 = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                }
                string notesFile = file + ".notes";
                releases.Add(new JObject
                {
                    ["version"] = match.Groups[1].Value,
                    ["date"] = File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["notes"] = File.Exists(notesFile) ? File.ReadAllText(notesFile) : string.Empty,
                    ["url"] = "files/" + Uri.EscapeDataString(name),
                    ["sha256"] = sha256,
                    ["package"] = new JObject { ["name"] = name, ["size"] = new FileInfo(file).Length }
                });
            }
            return new JObject { ["releases"] = releases };
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
