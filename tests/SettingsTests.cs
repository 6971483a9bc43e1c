/*
 * Tests for Settings: first-run defaults and a save/load round trip through settings.json in
 * AppPaths.DataDir, splitting Server into host and port, the update URL derived from it or given
 * explicitly, and password protection. The assembly attribute turns off parallel test runs for the
 * whole test assembly, so these tests and UpdaterTests, which deletes AppPaths.GameDir, do not run
 * against shared folders at once.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZpLauncher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstLoadSetsBorderlessAtScreenSizeAndSavedValuesStay()
        {
            string file = Path.Combine(AppPaths.DataDir, "settings.json");
            // Removing the file makes Load take its first-run path, which must also write the file
            // back.
            File.Delete(file);
            var s = Settings.Load();
            var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // First-run defaults: borderless at the primary screen's size, with SettingsVersion 2.
            Assert.Equal(("borderless", b.Width, b.Height, 2), (s.WindowMode, s.Width, s.Height, s.SettingsVersion));
            Assert.True(File.Exists(file));

            s.WindowMode = "windowed"; s.Width = 800; s.Height = 600; s.Nick = "Jano Hraško"; s.Sensitivity = 2.5;
            s.Save();
            var t = Settings.Load();
            // Non-ASCII nick text and a fractional sensitivity must survive the round trip.
            Assert.Equal(("windowed", 800, 600, "Jano Hraško", 2.5), (t.WindowMode, t.Width, t.Height, t.Nick, t.Sensitivity));
        }

        [Theory]
        [InlineData("host", "host", 27015)]
        [InlineData("host:27016", "host", 27016)]
        [InlineData(":27016", "127.0.0.1", 27016)]
        public void ServerSplitsIntoHostAndPort(string server, string host, int port)
        {
            var s = new Settings { Server = server };
            Assert.Equal((host, port), (s.ServerHost, s.ServerPort));
            Assert.Equal("http://" + host + ":5173/zpl/", s.EffectiveUpdateUrl);
            // An explicit UpdateUrl wins; surrounding spaces are trimmed and a trailing slash is
            // added.
            Assert.Equal("http://web.local/zpl/", new Settings { Server = server, UpdateUrl = " http://web.local/zpl " }.EffectiveUpdateUrl);
        }

        [Fact]
        public void ProtectedPasswordRoundTripsAndGarbageGivesNull()
        {
            string saved = Settings.Protect("tajné heslo");
            Assert.NotEqual("tajné heslo", saved);
            Assert.Equal("tajné heslo", Settings.Unprotect(saved));
            // Text that is not base64, base64 bytes that are not protected data, and an empty
            // string must each give null rather than throw.
            Assert.Null(Settings.Unprotect("nie-je-to-base64!"));
            Assert.Null(Settings.Unprotect(System.Convert.ToBase64String(new byte[] { 1, 2, 3, 4 })));
            Assert.Null(Settings.Unprotect(""));
        }
    }
}
