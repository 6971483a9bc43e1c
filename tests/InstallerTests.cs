using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZpLauncher.Tests
{
    public class InstallerTests : IDisposable
    {
        private readonly string payload = Path.Combine(AppPaths.InstallDir, "payload");
        public InstallerTests() => Dispose();
        public void Dispose() { if (Directory.Exists(payload)) Directory.Delete(payload, true); }

        private static InstallOptions Silent(string dir, string data) =>
            new InstallOptions { Dir = dir, Desktop = false, StartMenu = false, Register = false, GameDataFrom = data };

        [Fact]
        public void SilentInstallCopiesLauncherPayloadAndGameData()
        {
            Temp.Write(payload, "game/xash3d.exe", "engine");
            Temp.Write(payload, "game/cstrike/cl_dlls/client.dll", "payload");
            Temp.Write(payload, "game/cstrike_downloads/models/x.mdl", "model");
            string dir = Path.Combine(Temp.Dir(), "ZP Launcher"), cs = GameFilesTests.MadeUpCs();
            var texts = new List<string>();
            var fracs = new List<double>();

            Installer.Install(Silent(dir, cs), (t, f) => { texts.Add(t); fracs.Add(f); }, CancellationToken.None);
            Assert.True(File.Exists(Installer.ExeIn(dir)));
            Assert.Equal("engine", File.ReadAllText(Path.Combine(dir, "game", "xash3d.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "game", "cstrike_downloads", "models", "x.mdl")));
            Assert.True(GameData.IsHalfLife(Path.Combine(dir, "game")));
            Assert.Equal("payload", File.ReadAllText(Path.Combine(dir, "game", "cstrike", "cl_dlls", "client.dll")));
            Assert.Contains(@"game\cstrike_downloads\models\x.mdl", texts);
            Assert.Contains(texts, t => t.StartsWith("Kopírujem CS 1.6: "));
            Assert.All(fracs, f => Assert.InRange(f, 0, 1));
        }

        [Fact]
        public void PayloadIsSeenAndMissingGameDataFails()
        {
            Assert.False(Payload.Exists);
            Assert.False(Payload.HasGameData);
            Temp.Write(payload, "game/xash3d.exe", "engine");
            Assert.True(Payload.Exists);
            Assert.False(Payload.HasGameData);
            string cs = GameFilesTests.MadeUpCs();
            foreach (var d in new[] { "valve", "cstrike" }) Directory.Move(Path.Combine(cs, d), Path.Combine(payload, "game", d));
            Assert.True(Payload.HasGameData);
            Assert.ThrowsAny<Exception>(() => Installer.Install(Silent(Temp.Dir(), Path.Combine(cs, "nie-je")), (t, f) => { }, CancellationToken.None));
        }
    }
}
