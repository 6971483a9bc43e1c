/*
 * Tests for Updater against a real HTTP server. Each test starts and ends with AppPaths.GameDir
 * removed, because the constructor also calls Dispose. The download test publishes four files with
 * Publisher and seeds three local copies (current, wrong size, and same size but different
 * content). It then serves web/public through TestWeb and checks that Outdated picks the right
 * files. The download must then report full progress and leave nothing outdated.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZpLauncher.Tests
{
    public class UpdaterTests : IDisposable
    {
        public UpdaterTests() => Dispose();
        public void Dispose() { if (Directory.Exists(AppPaths.GameDir)) Directory.Delete(AppPaths.GameDir, true); }

        [Fact]
        public async Task OutdatedGameFilesAreDownloaded()
        {
            string project = Temp.Project(), content = Path.Combine(project, "server", "content");
            foreach (var f in new[] { "maps/zm_a.bsp", "models/v_knife.mdl", "sound/zp/a #1.wav", "zp.wad" })
                Temp.Write(content, f, "obsah " + f);
            await new Publisher(new HostControl(project)).PublishGameFiles("Novinky", _ => { });
            // Same text as the published file, so it must not count as outdated.
            Temp.Write(AppPaths.ModDir, "maps/zm_a.bsp", "obsah maps/zm_a.bsp");          // aktuálny
            Temp.Write(AppPaths.ModDir, "models/v_knife.mdl", "starý");                   // iná veľkosť
            // "X" and "a" have equal length, so only the hash can reveal the difference.
            Temp.Write(AppPaths.ModDir, "sound/zp/a #1.wav", "obsah sound/zp/X #1.wav");    // rovnaká veľkosť, iný obsah

            using (var web = TestWeb.Folder(Path.Combine(project, "web", "public")))
            {
                string url = web.Url + "zpl/";
                var m = await Updater.Fetch(url);
                Assert.Equal("Novinky", m.News);
                var todo = Updater.Outdated(m);
                // zp.wad has no local copy at all, so it is also expected.
                Assert.Equal(new[] { "models/v_knife.mdl", "sound/zp/a #1.wav", "zp.wad" }, todo.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
                long done = -1, total = 0;
                // The lock keeps done and total written together in case progress callbacks come
                // from more than one thread.
                await Updater.DownloadFiles(url, todo, (d, t, name) => { lock (todo) { done = d; total = t; } }, CancellationToken.None);
                // The reported total is the sum of the outdated files' sizes, and the last report
                // must reach it.
                Assert.Equal(todo.Sum(f => f.Size), total);
                Assert.Equal(total, done);
                Assert.Empty(Updater.Outdated(m));
                // The file with '#' in its name must arrive intact, which shows the path was
                // escaped in the request.
                Assert.Equal("obsah sound/zp/a #1.wav", File.ReadAllText(Path.Combine(AppPaths.ModDir, "sound", "zp", "a #1.wav")));
            }
        }

        [Theory]
        [InlineData("1.0.1", 100, true)]
        [InlineData("1.1", 100, true)]
        [InlineData("1.0.0", 100, false)]
        [InlineData("0.9.9", 100, false)]
        [InlineData("2.0.0", 0, false)]
        public void LauncherIsNewerOnlyForAHigherPublishedVersion(string version, long size, bool newer)
        {
            // From these cases, 1.0.1 and 1.1 count as newer while 1.0.0 and 0.9.9 do not, and a
            // size of 0 rules out even 2.0.0.
            Assert.Equal(newer, Updater.LauncherIsNewer(new Manifest { Launcher = new ManifestLauncher { Version = version, Size = size } }));
            Assert.False(Updater.LauncherIsNewer(new Manifest()));
        }

        [Fact]
        public async Task FetchFromADeadPortThrows()
        {
            // Nothing listens on the freshly released port, so Fetch must fail with some
            // exception.
            await Assert.ThrowsAnyAsync<Exception>(() => Updater.Fetch("http://127.0.0.1:" + Temp.FreePort() + "/zpl/"));
        }
    }
}
