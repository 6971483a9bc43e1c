using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZpLauncher.Tests
{
    public class GameFilesTests : IDisposable
    {
        public GameFilesTests() => Dispose();
        public void Dispose() { if (Directory.Exists(AppPaths.GameDir)) Directory.Delete(AppPaths.GameDir, true); }

        // vymyslená CS 1.6: valve, cstrike a knižnice klienta, ktoré sa kopírovať nemajú
        internal static string MadeUpCs(string clientDll = "cs")
        {
            string d = Temp.Dir();
            Temp.Write(d, "valve/liblist.gam", "game \"Half-Life\"");
            Temp.Write(d, "valve/halflife.wad", new string('w', 3000));
            Temp.Write(d, "cstrike/liblist.gam", "game \"Counter-Strike\"");
            Temp.Write(d, "cstrike/cl_dlls/client.dll", clientDll);
            Temp.Write(d, "cstrike/dlls/mp.dll", "mp");
            Temp.Write(d, "cstrike/models/player/gign/gign.mdl", "model");
            return d;
        }

        [Fact]
        public void CopyFromFolderTakesDataButNotTheLibraries()
        {
            string from = MadeUpCs(), to = Temp.Dir();
            CopyProgress last = null;
            GameFiles.CopyFromFolder(from, to, p => last = p, CancellationToken.None);
            Assert.True(GameData.IsHalfLife(to));
            Assert.True(File.Exists(Path.Combine(to, "cstrike", "models", "player", "gign", "gign.mdl")));
            Assert.False(Directory.Exists(Path.Combine(to, "cstrike", "cl_dlls")));
            Assert.False(Directory.Exists(Path.Combine(to, "cstrike", "dlls")));
            Assert.Equal((4, 4), (last.Files, last.FileCount));
            Assert.Equal(last.Total, last.Done);
            Assert.Equal(Path.Combine("cstrike", "models", "player", "gign", "gign.mdl"), last.Current);
        }

        private static string[] Launch(Settings s, string adminPw)
        {
            GameRunner.Start(s, adminPw);
            Assert.True(GameRunner.IsRunning);
            var sw = Stopwatch.StartNew();
            while (GameRunner.IsRunning && sw.ElapsedMilliseconds < 10000) Thread.Sleep(50);
            Assert.False(GameRunner.IsRunning);
            return File.ReadAllLines(Path.Combine(AppPaths.GameDir, "args.txt"));
        }

        [Fact]
        public void StartPassesSettingsToTheEngine()
        {
            var s = new Settings { Nick = "Jano Hraško", Width = 1024, Height = 768, WindowMode = "windowed", Sensitivity = 2.5, Volume = 70, Server = "127.0.0.1:27016" };
            Assert.Throws<Exception>(() => GameRunner.Start(s, null));

            // engine, ktorý si zapíše svoje argumenty
            string exe = Temp.Write(AppPaths.GameDir, "xash3d.exe", "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > args.txt\nsleep 1\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("sk-SK");
            try
            {
                var args = new[] { "-game", "cstrike", "-width", "1024", "-height", "768", "-windowed", "+name", "Jano Hraško",
                    "+sensitivity", "2.5", "+volume", "0.7", "+connect", "127.0.0.1:27016" };
                Assert.Equal(args, Launch(s, null));
                Assert.Equal(args.Concat(new[] { "+setinfo", "_pw", "tajné heslo" }), Launch(s, "tajné heslo"));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void GlovesArePutInCustomAndRemovedWithoutId()
        {
            string custom = Path.Combine(AppPaths.GameDir, "cstrike", "custom", "models");
            Temp.Write(custom, "v_old.mdl", "old");
            Temp.Write(AppPaths.ModDir, "models/gloves/g_red/v_hands.mdl", "red");
            Temp.Write(AppPaths.ModDir, "models/gloves/g_red/readme.txt", "-");
            Gloves.Apply("g_red");
            Assert.Equal(new[] { "v_hands.mdl" }, Directory.GetFiles(custom).Select(Path.GetFileName));
            Gloves.Apply(null);
            Assert.Empty(Directory.GetFiles(custom));
        }

        [Fact]
        public async System.Threading.Tasks.Task WantedGlovesComeFromTheShopAccount()
        {
            string auth = null;
            using (var web = new TestWeb(r =>
            {
                auth = r.Headers["Authorization"];
                return r.Url.AbsolutePath == "/zpl/api/me" && auth == "Bearer tok1"
                    ? System.Text.Encoding.UTF8.GetBytes("{\"name\":\"jano\",\"points\":3.5,\"sel\":{\"knife\":\"k1\",\"gloves\":\"g_red\"}}") : null;
            }))
            {
                var s = new Settings { UpdateUrl = web.Url + "zpl", ShopToken = "tok1" };
                Assert.Equal("g_red", await Gloves.Wanted(s));
                s.ShopToken = "";
                auth = "none";
                Assert.Null(await Gloves.Wanted(s));
                Assert.Equal("none", auth);
            }
        }
    }
}
