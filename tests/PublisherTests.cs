/*
 * Tests for Publisher, each run against a fresh project folder from Temp.Project. The game-file
 * test seeds server/content with six files and a manifest that already names launcher 1.2.0. It
 * then checks that the published manifest lists only the map, model, sound and wad files. Each
 * listed size and hash must match the copy under web/public/zpl/files. The launcher test checks
 * that game files or news published afterwards keep the launcher entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ZpLauncher.Tests
{
    public class PublisherTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own temporary
        /// project.
        /// </summary>
        private readonly string dir = Temp.Project();
        private string Content => Path.Combine(dir, "server", "content");
        private string Web => Path.Combine(dir, "web", "public", "zpl");
        /// <summary>
        /// Each access builds a new Publisher over the same folder, so Current reads back what a
        /// separate instance wrote.
        /// </summary>
        private Publisher Pub => new Publisher(new HostControl(dir));

        /// <summary>
        /// Lowercase hex SHA-256 of the whole file; BitConverter joins bytes with '-', which
        /// Replace removes.
        /// </summary>
        internal static string Hash(string file) => BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();

        [Fact]
        public async System.Threading.Tasks.Task GameFilesArePublishedWithSizesAndHashesAndLauncherKept()
        {
            foreach (var f in new[] { "maps/zm_a.bsp", "models/v_knife.mdl", "sound/zp/a b.wav", "zp.wad", "addons/amxmodx/plugins/zp.amxx", "server.cfg" })
                Temp.Write(Content, f, "obsah " + f);
            Directory.CreateDirectory(Web);
            File.WriteAllText(Path.Combine(Web, "manifest.json"), Json.Write(new Manifest { Launcher = new ManifestLauncher { Version = "1.2.0", Size = 5 } }));
            var log = new System.Collections.Generic.List<string>();

            var m = await Pub.PublishGameFiles("Nová mapa", log.Add);
            // Sorted with ordinal order so the check does not depend on publish order; server.cfg
            // and the addons plugin must be left out.
            Assert.Equal(new[] { "maps/zm_a.bsp", "models/v_knife.mdl", "sound/zp/a b.wav", "zp.wad" }, m.Files.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
            foreach (var f in m.Files)
            {
                string pub = Path.Combine(Web, "files", f.Path);
                // The recorded size and hash must describe the copy under web/public/zpl/files,
                // not just the source.
                Assert.Equal((new FileInfo(pub).Length, Hash(pub)), (f.Size, f.Sha256));
            }
            Assert.Equal(5, log.Count);
            var cur = Pub.Current();
            Assert.Equal(("Nová mapa", m.Published, "1.2.0", 4), (cur.News, cur.Published, cur.Launcher.Version, cur.Files.Count));
        }

        [Fact]
        public void ServerFilesGoWhereTheirTypeBelongs()
        {
            // GuessTarget is given only a file name inside a random folder, so the target follows
            // from the extension: .amxx to plugins, .INI to configs with its case kept, .res to
            // maps, .wad to the root.
            foreach (var (name, target) in new[] { ("zp.amxx", "addons/amxmodx/plugins/zp.amxx"), ("users.INI", "addons/amxmodx/configs/users.INI"),
                ("zm_a.res", "maps/zm_a.res"), ("v_knife.mdl", "models/v_knife.mdl"), ("hit.mp3", "sound/hit.mp3"), ("blood.spr", "sprites/blood.spr"), ("zp.wad", "zp.wad") })
                Assert.Equal(target, Publisher.GuessTarget(Path.Combine(Temp.Dir(), name)));
            Pub.AddServerFile(Temp.Write(Temp.Dir(), "zm_a.bsp", "stará"), "maps/zm_a.bsp");
            // Two different temporary folders hold the same name, and the second add must
            // overwrite the first in server/content.
            Pub.AddServerFile(Temp.Write(Temp.Dir(), "zm_a.bsp", "nová"), "maps/zm_a.bsp");
            Assert.Equal("nová", File.ReadAllText(Path.Combine(Content, "maps", "zm_a.bsp")));
        }

        [Fact]
        public async System.Threading.Tasks.Task LauncherIsPublishedWithItsVersionAndNewsKeepIt()
        {
            // A fresh project has no launcher entry yet.
            Assert.Null(Pub.Current().Launcher);
            string exe = typeof(Publisher).Assembly.Location;
            var m = Pub.PublishLauncher(exe, "Nový launcher");
            // Expected version 1.0.0, and size equal to the source file's length.
            Assert.Equal(("1.0.0", new FileInfo(exe).Length), (m.Launcher.Version, m.Launcher.Size));
            Assert.Equal(Hash(exe), Hash(Path.Combine(Web, "launcher", "ZpLauncher.exe")));
            Temp.Write(Content, "maps/zm_a.bsp", "a");
            // Empty news and a no-op log callback; the manifest must then hold one file and still
            // the launcher.
            await Pub.PublishGameFiles("", _ => { });
            // SaveNews replaces only the news text; the launcher version and file count must stay.
            Pub.SaveNews("Len novinky");
            var cur = Pub.Current();
            Assert.Equal(("Len novinky", "1.0.0", 1), (cur.News, cur.Launcher.Version, cur.Files.Count));
        }
    }
}
