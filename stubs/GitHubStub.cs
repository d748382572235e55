// Stand-in for GitHub releases on this machine, which reaches no outside server: an HttpListener on
// 127.0.0.1 that serves a releases folder holding one sub-folder per tag (v1.1.0/, v1.2.0/, …):
//   GET /repos/{owner}/{repo}/releases/latest                → {"tag_name": "<newest tag, by version order>"}
//   GET /{owner}/{repo}/releases/download/{tag}/{file}       → that file
//   GET /{owner}/{repo}/releases/latest/download/{file}      → that file of the newest tag
// Anything else answers 404. Run: mono GitHubStub.exe PORT RELEASES_FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace DigitalLoader.Stubs
{
    internal sealed class GitHubStub : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly string _root;

        public GitHubStub(int port, string releases)
        {
            _root = releases;
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _http.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch { return; }   // закрыт
                try { Answer(c); c.Response.Close(); }
                catch { c.Response.Abort(); }   // клиент ушёл посреди ответа
            }
        }

        private void Answer(HttpListenerContext c)
        {
            string[] p = c.Request.Url.AbsolutePath.Trim('/').Split('/');
            string tag = Newest(), file = null;
            if (p.Length == 5 && p[0] == "repos" && p[3] == "releases" && p[4] == "latest" && tag != null)
            {
                byte[] body = Encoding.UTF8.GetBytes("{\"tag_name\": \"" + tag + "\"}");
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                return;
            }
            if (p.Length == 6 && p[2] == "releases" && p[3] == "download")
                file = Path.Combine(_root, p[4], p[5]);
            else if (p.Length == 6 && p[2] == "releases" && p[3] == "latest" && p[4] == "download" && tag != null)
                file = Path.Combine(_root, tag, p[5]);

            if (file == null || !File.Exists(file))
            {
                c.Response.StatusCode = 404;
                return;
            }
            using (var f = File.OpenRead(file))
            {
                c.Response.ContentLength64 = f.Length;
                f.CopyTo(c.Response.OutputStream);
            }
        }

        /// <summary>Самый новый тег по порядку версий (v1.10.0 новее v1.9.0); null, если релизов нет.</summary>
        private string Newest()
        {
            Version v;
            return Directory.GetDirectories(_root).Select(Path.GetFileName)
                .Where(t => Version.TryParse(t.TrimStart('v'), out v))
                .OrderByDescending(t => Version.Parse(t.TrimStart('v')))
                .FirstOrDefault();
        }

        private static void Main(string[] args)
        {
            using (new GitHubStub(int.Parse(args[0]), Path.GetFullPath(args[1])))
            {
                Console.WriteLine("GitHub stand-in on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
