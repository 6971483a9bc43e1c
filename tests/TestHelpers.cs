/*
 * Shared helpers for the tests. Temp makes unique temporary folders, a minimal server project,
 * nested files and a free loopback port. TestWeb is a small HTTP server on that port that answers
 * each request through a callback. Its Folder variant serves files from disk, which lets Updater
 * download what Publisher wrote to web/public.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZpLauncher.Tests
{
    internal static class Temp
    {
        public static string Dir()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, which gives every call its
            // own folder.
            string d = Path.Combine(Path.GetTempPath(), "zpl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // priečinok projektu servera: compose.local.yml a server/content
        public static string Project()
        {
            string d = Dir();
            Directory.CreateDirectory(Path.Combine(d, "server", "content"));
            File.WriteAllText(Path.Combine(d, "compose.local.yml"), "services: {}\n");
            return d;
        }

        public static string Write(string root, string rel, string text)
        {
            // Relative paths use '/' in tests and are converted to the platform separator; parent
            // folders are created, and the full path is returned.
            string f = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
            return f;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back and released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }

    // Malý web na 127.0.0.1: answer vráti telo odpovede, null = 404.
    internal sealed class TestWeb : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The field initializer runs before the constructor, so the prefix below already has its
        /// port.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + Temp.FreePort() + "/";

        public TestWeb(Func<HttpListenerRequest, byte[]> answer)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // The accept loop runs in the background; once Dispose closes the listener,
            // GetContextAsync throws and the loop returns.
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); } catch { return; }
                    byte[] body = answer(c.Request);
                    if (body == null) c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
        }

        // súbory z priečinka root; '#' v adrese začína fragment (Mono ho na rozdiel od Windows pošle)
        public static TestWeb Folder(string root) => new TestWeb(r =>
        {
            // The URL is split at '#' before unescaping, so a '#' sent as %23 stays part of the
            // file name, as with "a #1.wav". The leading '/' is trimmed so Path.Combine does not
            // treat the path as rooted.
            string f = Path.Combine(root, Uri.UnescapeDataString(r.RawUrl.Split('#')[0]).TrimStart('/'));
            return File.Exists(f) ? File.ReadAllBytes(f) : null;
        });

        public void Dispose() => listener.Close();
    }
}
