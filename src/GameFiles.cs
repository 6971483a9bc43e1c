using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZpLauncher
{
    // Súbory hry v priečinku launchera: engine (game\xash3d.exe) a dáta CS 1.6 (valve, cstrike).
    internal static class GameFiles
    {
        public static bool EngineInstalled => File.Exists(Path.Combine(AppPaths.GameDir, "xash3d.exe"));
        public static bool DataInstalled => GameData.IsHalfLife(AppPaths.GameDir);

        // Skopíruje valve a cstrike z CS 1.6 – bez cl_dlls a dlls, tie patria enginu.
        public static void CopyFromFolder(string from, string gameDir, Action<CopyProgress> progress, CancellationToken ct)
        {
            int root = Path.GetFullPath(from).TrimEnd('\\', '/').Length + 1;
            var files = new[] { "valve", "cstrike" }
                .SelectMany(d => new DirectoryInfo(Path.Combine(from, d)).GetFiles("*", SearchOption.AllDirectories))
                .Where(f => !Path.GetDirectoryName(f.FullName.Substring(root)).Split('\\', '/')
                    .Any(d => d.Equals("cl_dlls", StringComparison.OrdinalIgnoreCase) || d.Equals("dlls", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var p = new CopyProgress { FileCount = files.Count, Total = files.Sum(f => f.Length) };
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                string rel = f.FullName.Substring(root), to = Path.Combine(gameDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                f.CopyTo(to, true);
                p.Files++; p.Done += f.Length; p.Current = rel;
                progress?.Invoke(p);
            }
        }
    }

    // Spustenie enginu s nastaveniami hráča a pripojením na server.
    internal static class GameRunner
    {
        private static Process game;

        public static bool IsRunning => game != null && !game.HasExited;
        public static IntPtr WindowHandle
        {
            get
            {
                if (!IsRunning) return IntPtr.Zero;
                game.Refresh();
                return game.MainWindowHandle;
            }
        }

        public static void Start(Settings s, string adminPw)
        {
            if (!GameFiles.EngineInstalled) throw new Exception("Chýba herný engine (game\\xash3d.exe). Preinštaluj launcher.");
            string args = FormattableString.Invariant($"-game cstrike -width {s.Width} -height {s.Height} -{s.WindowMode} +name \"{s.Nick}\" +sensitivity {s.Sensitivity} +volume {s.Volume / 100.0} +connect {s.ServerHost}:{s.ServerPort}");
            // heslo admina ide do setinfo _pw, podľa neho server spáruje záznam v users.ini
            if (adminPw != null) args += " +setinfo _pw \"" + adminPw + "\"";
            game = Process.Start(new ProcessStartInfo(Path.Combine(AppPaths.GameDir, "xash3d.exe"), args)
            { WorkingDirectory = AppPaths.GameDir, UseShellExecute = false });
        }
    }

    // Rukavice z obchodu: modely rúk sa pred spustením hry dajú do cstrike\custom\models.
    internal static class Gloves
    {
        public static async Task<string> Wanted(Settings s)
        {
            if (string.IsNullOrEmpty(s.ShopToken)) return null;
            var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, s.EffectiveUpdateUrl + "api/me");
            req.Headers.Add("Authorization", "Bearer " + s.ShopToken);
            var r = await Updater.Http.SendAsync(req);
            r.EnsureSuccessStatusCode();
            var me = Json.Read<System.Collections.Generic.Dictionary<string, object>>(await r.Content.ReadAsStringAsync());
            return me != null && me.TryGetValue("sel", out var sel) && sel is System.Collections.Generic.Dictionary<string, object> d
                && d.TryGetValue("gloves", out var g) ? g as string : null;
        }

        public static void Apply(string id)
        {
            string dir = Path.Combine(AppPaths.GameDir, "cstrike", "custom", "models");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            if (string.IsNullOrEmpty(id)) return;
            foreach (string f in Directory.GetFiles(Path.Combine(AppPaths.ModDir, "models", "gloves", id), "*.mdl"))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        }
    }
}
