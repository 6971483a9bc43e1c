using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZpLauncher
{
    // Zverejnenie v projekte servera: server/content pre herný server, web/public/zpl pre hráčov (web na porte 5173, /zpl/).
    internal class Publisher
    {
        private readonly string content, web;

        public Publisher(HostControl host)
        {
            content = Path.Combine(host.ProjectDir, "server", "content");
            web = Path.Combine(host.ProjectDir, "web", "public", "zpl");
        }

        private string ManifestPath => Path.Combine(web, "manifest.json");

        public Manifest Current() => File.Exists(ManifestPath) ? Json.Read<Manifest>(File.ReadAllText(ManifestPath)) : new Manifest();

        private Manifest Save(Manifest m)
        {
            Directory.CreateDirectory(web);
            File.WriteAllText(ManifestPath, Json.Write(m));
            return m;
        }

        private static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm");

        // Kam na server patrí súbor podľa prípony.
        public static string GuessTarget(string file)
        {
            string dir;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".amxx": dir = "addons/amxmodx/plugins/"; break;
                case ".ini": case ".cfg": dir = "addons/amxmodx/configs/"; break;
                case ".bsp": case ".res": case ".txt": dir = "maps/"; break;
                case ".mdl": dir = "models/"; break;
                case ".wav": case ".mp3": dir = "sound/"; break;
                case ".spr": dir = "sprites/"; break;
                default: dir = ""; break;
            }
            return dir + Path.GetFileName(file);
        }

        public void AddServerFile(string source, string target)
        {
            string to = Path.Combine(content, target.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(source, to, true);
        }

        // Súbory, ktoré potrebujú hráči: gfx, maps, models, sound, sprites a *.wad v koreni obsahu.
        public Task<Manifest> PublishGameFiles(string news, Action<string> log) => Task.Run(() =>
        {
            var m = Current();
            var files = new[] { "gfx", "maps", "models", "sound", "sprites" }
                .Select(d => Path.Combine(content, d)).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                .Concat(Directory.GetFiles(content, "*.wad"));
            m.Files.Clear();
            foreach (string f in files)
            {
                string rel = f.Substring(content.Length + 1).Replace('\\', '/'), to = Path.Combine(web, "files", rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
                m.Files.Add(new ManifestFile { Path = rel, Size = new FileInfo(f).Length, Sha256 = Updater.Sha256(f) });
                log(rel);
            }
            log("Zverejnených herných súborov: " + m.Files.Count + ".");
            m.News = news; m.Published = Now;
            return Save(m);
        });

        public Manifest PublishLauncher(string exe, string news)
        {
            string to = Path.Combine(web, "launcher", "ZpLauncher.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(exe, to, true);
            var v = System.Reflection.AssemblyName.GetAssemblyName(exe).Version;
            var m = Current();
            m.Launcher = new ManifestLauncher { Version = v.Major + "." + v.Minor + "." + v.Build, Size = new FileInfo(to).Length };
            m.News = news; m.Published = Now;
            return Save(m);
        }

        public void SaveNews(string text)
        {
            var m = Current();
            m.News = text;
            Save(m);
        }
    }
}
