using System.IO;
using System.Linq;
using Xunit;

namespace ZpLauncher.Tests
{
    public class HostControlTests
    {
        private readonly string dir = Temp.Project();
        private HostControl Host => new HostControl(dir);

        [Fact]
        public void AdminNeedsNameAnyCaseExactPasswordAndFlagL()
        {
            Temp.Write(dir, "server/content/addons/amxmodx/configs/users.ini",
                "; \"Stary\" \"staré\" \"abcl\" \"a\"\n\n\"Boss\" \"Heslo1\" \"abcdefghijklmnopqrstu\" \"a\"\n\"Hrac\" \"pw\" \"ab\" \"a\"\n");
            Assert.True(Host.CheckAdmin("boss", "Heslo1"));
            Assert.False(Host.CheckAdmin("Boss", "heslo1"));
            Assert.False(Host.CheckAdmin("Hrac", "pw"));
            Assert.False(Host.CheckAdmin("Stary", "staré"));
            Assert.False(new HostControl(Temp.Dir()).CheckAdmin("Boss", "Heslo1"));
        }

        [Fact]
        public void RconPasswordComesFromServerCfg()
        {
            Assert.Null(Host.RconPassword());
            Temp.Write(dir, "server/config/server.cfg", "hostname \"ZP\"\n  rcon_password \"tajne123\"\nsv_lan 0\n");
            Assert.Equal("tajne123", Host.RconPassword());
        }

        [Fact]
        public void ProjectIsFoundFromHintAndListsItsMaps()
        {
            Assert.True(HostControl.IsProject(dir));
            Assert.False(HostControl.IsProject(Temp.Dir()));
            Assert.Equal(dir, HostControl.FindProject(dir));
            Assert.Empty(Host.Maps());
            Temp.Write(dir, "server/content/maps/zm_b.bsp", "b");
            Temp.Write(dir, "server/content/maps/zm_a.bsp", "a");
            Temp.Write(dir, "server/content/maps/zm_a.txt", "a");
            Assert.Equal(new[] { "zm_a", "zm_b" }, Host.Maps());
        }

        [Fact]
        public async System.Threading.Tasks.Task YapbCvarReplacesFirstLineOrAppendsThenCopyFailsHere()
        {
            string cfg = Temp.Write(dir, "server/content/addons/yapb/conf/yapb.cfg",
                "yb_quota \"3\"\nyb_join_after_player \"1\"\nyb_join_after_player \"1\"\n");
            Assert.NotEqual(0, await Host.SetYapbCvar("yb_join_after_player", "0", null));
            Assert.NotEqual(0, await Host.SetYapbCvar("yb_chat", "1", null));
            var lines = File.ReadAllLines(cfg).Where(l => l.Length > 0).ToArray();
            Assert.Equal(new[] { "yb_quota \"3\"", "yb_join_after_player \"0\"", "yb_join_after_player \"1\"", "yb_chat \"1\"" }, lines);
        }
    }
}
