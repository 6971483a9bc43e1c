using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZpLauncher
{
    // manifest.json na webe s aktualizáciami (…:5173/zpl/): herné súbory pod files/, launcher v launcher/ZpLauncher.exe
    public class Manifest
    {
        public string Published;
        public string News;
        public ManifestLauncher Launcher;
        public List<ManifestFile> Files = new List<ManifestFile>();
    }
    public class ManifestLauncher
    {
        public string Version;
        public long Size;
    }
    public class ManifestFile
    {
        public string Path; // vzhľadom na priečinok módu, oddelené '/'
        public long Size;
        public string Sha256;
    }

    internal static class Updater
    {
        internal static readonly HttpClient Http = new HttpClient();
        private static string Exe => typeof(Updater).Assembly.Location;

        public static async Task<Manifest> Fetch(string url) => Json.Read<Manifest>(await Http.GetStringAsync(url + "manifest.json"));

        public static bool LauncherIsNewer(Manifest m)
        {
            if (m.Launcher == null || m.Launcher.Size <= 0 || !Version.TryParse(m.Launcher.Version, out var v)) return false;
            var a = AppPaths.AppVersion;
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build)) > new Version(a.Major, a.Minor, Math.Max(0, a.Build));
        }

        // Nový launcher vedľa bežiaceho, bežiaci sa premenuje na .old (Windows to dovolí) a nový sa spustí.
        public static async Task UpdateLauncher(string url, Manifest m, Action<long, long> progress, CancellationToken ct)
        {
            string exe = Exe, next = exe + ".new";
            long n = await Download(url + "launcher/ZpLauncher.exe", next, d => progress(d, m.Launcher.Size), ct);
            if (n != m.Launcher.Size) throw new Exception("Stiahnutý launcher má " + n + " B, čakalo sa " + m.Launcher.Size + " B.");
            File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(next, exe);
            Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false });
        }

        public static void Cleanup()
        {
            foreach (string f in new[] { Exe + ".old", Exe + ".new" })
                try { File.Delete(f); } catch { }
        }

        private static string Local(ManifestFile f) => Path.Combine(AppPaths.ModDir, f.Path.Replace('/', Path.DirectorySeparatorChar));

        public static List<ManifestFile> Outdated(Manifest m) => m.Files.Where(f =>
        {
            var fi = new FileInfo(Local(f));
            return !fi.Exists || fi.Length != f.Size
                || !string.IsNullOrEmpty(f.Sha256) && !string.Equals(Sha256(fi.FullName), f.Sha256, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        public static async Task DownloadFiles(string url, List<ManifestFile> files, Action<long, long, string> progress, CancellationToken ct)
        {
            long total = files.Sum(f => f.Size), done = 0;
            foreach (var f in files)
            {
                string to = Local(f), part = to + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                done += await Download(url + "files/" + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString)), part,
                    d => progress(done + d, total, f.Path), ct);
                File.Delete(to);
                File.Move(part, to);
            }
        }

        internal static string Sha256(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var st = File.OpenRead(file))
                return string.Concat(sha.ComputeHash(st).Select(b => b.ToString("x2")));
        }

        // Stiahne url do súboru a hlási stiahnuté bajty; vráti ich počet.
        private static async Task<long> Download(string url, string file, Action<long> progress, CancellationToken ct)
        {
            using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                r.EnsureSuccessStatusCode();
                long done = 0;
                var buf = new byte[81920];
                using (var src = await r.Content.ReadAsStreamAsync())
                using (var dst = File.Create(file))
                    for (int n; (n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0;)
                    {
                        await dst.WriteAsync(buf, 0, n, ct);
                        progress(done += n);
                    }
                return done;
            }
        }
    }
}
