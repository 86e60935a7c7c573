// Stand-in for PrineNia's update server: not the real server. A small HttpListener on
// 127.0.0.1 that, at each request, builds the update manifest from the files under a
// folder and serves those files. Start: mono UpdateServer.exe <folder> <port>
//   GET /api/updates/manifest?platform=pc  -> manifest JSON (path, size, md5, url per file)
//   GET /files/<path>                      -> that file's bytes
//   anything else                          -> 404
// Each request is printed as "<method> <path>" on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PrineNia.Stubs
{
    static class UpdateServer
    {
        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Update server stand-in serving " + root + " on 127.0.0.1:" + args[1]);
            while (true) {
                HttpListenerContext ctx = listener.GetContext();
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                Console.WriteLine(ctx.Request.HttpMethod + " " + path);
                try {
                    byte[] body = null;
                    if (path == "/api/updates/manifest" && ctx.Request.QueryString["platform"] == "pc") {
                        body = Encoding.UTF8.GetBytes(Manifest(root));
                        ctx.Response.ContentType = "application/json";
                    } else if (path.StartsWith("/files/")) {
                        string file = Path.GetFullPath(Path.Combine(root, path.Substring("/files/".Length)));
                        if (file.StartsWith(root) && File.Exists(file)) body = File.ReadAllBytes(file);
                    }
                    if (body == null) ctx.Response.StatusCode = 404;
                    else ctx.Response.OutputStream.Write(body, 0, body.Length);
                } catch (Exception ex) {
                    Console.WriteLine("Error: " + ex.Message);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        static string Manifest(string root)
        {
            List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
            DateTime updated = DateTime.MinValue;
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                FileInfo info = new FileInfo(file);
                string rel = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                if (info.LastWriteTimeUtc > updated) updated = info.LastWriteTimeUtc;
                files.Add(new Dictionary<string, object> {
                    { "path", rel },
                    { "size", info.Length },
                    { "md5", Md5(file) },
                    { "url", "files/" + Uri.EscapeUriString(rel) }
                });
            }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "version", updated.ToString("yyyyMMddHHmmss") },
                { "platform", "pc" },
                { "updated_at", updated.ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "total_files", files.Count },
                { "total_bytes", files.Sum(f => (long)f["size"]) },
                { "files", files }
            });
        }

        static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file)) {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
