/*
 * Starts the WPF launcher, picks a start mode from the command-line arguments, and provides the
 * helpers the rest of the program shares. OnStartup checks the flags in a fixed order: test
 * install, render, then uninstall. After that it opens the setup window when a payload exists;
 * otherwise it takes a named mutex and opens the main window. The helpers cover install and data
 * paths, JSON settings kept in the roaming app-data folder, and UDP remote-console and server-info
 * queries. A wrapper runs bash scripts in a WSL distribution to control a local game server's
 * containers. Vector artwork and a styled modal dialog round them out. The UDP calls block, so
 * their async wrappers run them on the thread pool.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ZpLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced for the life of the process,
        /// and the name stays held while this launcher runs.
        /// </summary>
        private static System.Threading.Mutex single;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Any unhandled UI-thread exception is appended to error.log in DataDir and shown in a
            // dialog. It is then marked handled so the app keeps running. A failure to write the
            // log is swallowed so the handler cannot throw a second exception.
            DispatcherUnhandledException += (s, ex) =>
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppPaths.DataDir, "error.log"),
                    DateTime.Now + " " + ex.Exception + "\n\n"); } catch { }
                Dialog.Show(null, "Chyba", ex.Exception.Message);
                ex.Handled = true;
            };
            var args = e.Args;
            // Usage is --test-install <dir> [gameDataDir]. It runs a silent install into dir with
            // no shortcuts or registration, writes "OK" or "FAIL" plus the exception to
            // test-install.txt in that dir, and exits. The ti + 1 check ignores the flag when no
            // directory follows it.
            int ti = Array.IndexOf(args, "--test-install");
            if (ti >= 0 && ti + 1 < args.Length)
            {
                string result = "";
                try
                {
                    Installer.Install(new InstallOptions { Dir = args[ti + 1], Desktop = false, StartMenu = false, Register = false,
                        GameDataFrom = (ti + 2 < args.Length) ? args[ti + 2] : null }, (_, __) => { }, System.Threading.CancellationToken.None);
                    result = "OK";
                }
                catch (Exception ex) { result = "FAIL " + ex; }
                System.IO.File.WriteAllText(System.IO.Path.Combine(args[ti + 1], "test-install.txt"), result);
                Shutdown(); return;
            }
            // The --render <arg> option shows the same window a normal start would pick. It passes
            // that window and the following argument to Shots.RenderPages, and reports whether
            // --admin appears anywhere in the arguments. No mutex is taken on this path and the
            // app is not shut down here.
            int ri = Array.IndexOf(args, "--render");
            if (ri >= 0 && ri + 1 < args.Length)
            {
                Window w = Payload.Exists ? (Window)new SetupWindow() : new MainWindow();
                w.Show();
                Shots.RenderPages(w, args[ri + 1], args.Contains("--admin"));
                return;
            }
            // Uninstall runs only after the user confirms. Shutdown runs whether or not they
            // confirmed.
            if (args.Contains("--uninstall"))
            {
                if (Dialog.Confirm(null, "Odinštalovať ZP Launcher",
                        "Odstrániť ZP Launcher aj hru z tohto počítača?\n" + AppPaths.InstallDir, "Odinštalovať"))
                {
                    Installer.Uninstall();
                    Dialog.Show(null, "Hotovo", "ZP Launcher bol odinštalovaný.");
                }
                Shutdown(); return;
            }
            // The setup window opens before the single-instance check, so the mutex below never
            // limits it.
            if (Payload.Exists) { MainWindow = new SetupWindow(); MainWindow.Show(); return; }
            // With initiallyOwned true, first is true only when this process created the mutex.
            // The --updated flag lets a launcher continue even when another process already holds
            // the name.
            single = new System.Threading.Mutex(true, "ZPLauncher-single", out bool first);
            if (!first && !args.Contains("--updated"))
            {
                Dialog.Show(null, "ZP Launcher", "ZP Launcher už je spustený.");
                Shutdown(); return;
            }
            Updater.Cleanup();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }

    // Biohazard-logo ako vektor: 3 výseče, kruhové diery, stred, PathGeometry pre Canvas
    internal static class Art
    {
        /// <summary>
        /// Returns a circle of radius r centred dist units from the origin in direction angleDeg,
        /// measured from +X. WPF's Y axis points down, so -90 puts the centre straight above the
        /// origin at (0, -dist).
        /// </summary>
        private static Geometry Circle(double angleDeg, double dist, double r)
        {
            double a = angleDeg * Math.PI / 180;
            return new EllipseGeometry(new System.Windows.Point(Math.Cos(a) * dist, Math.Sin(a) * dist), r, r);
        }
        /// <summary>
        /// Wraps CombinedGeometry so the shape-building steps below read as set operations (union
        /// or exclude) of two geometries.
        /// </summary>
        private static Geometry Op(Geometry a, Geometry b, GeometryCombineMode m) => new CombinedGeometry(m, a, b);
        public static Geometry Biohazard()
        {
            Geometry blades = Geometry.Empty, all = Geometry.Empty;
            // The three angles are 120 degrees apart, giving one blade per pass.
            foreach (double ang in new double[] { -90, 30, 150 })
            {
                // Each blade is a crescent. It is a radius-15 circle 11 units out, minus a
                // radius-10.5 circle 15.5 units out in the same direction, which leaves a thick
                // outer rim and a hollow facing outward.
                Geometry hole = Op(Circle(ang, 11, 15), Circle(ang, 15.5, 10.5), GeometryCombineMode.Exclude);
                blades = Op(blades, hole, GeometryCombineMode.Union);
                // Collects the three inner (cut-out) circles so that the central ring can later be
                // erased wherever those circles lie.
                all = Op(all, Circle(ang, 15.5, 10.5), GeometryCombineMode.Union);
            }
            // The ring has outer radius 12.5 and inner radius 10.3. Excluding the collected
            // circles leaves only its arcs between the blades.
            Geometry center = Op(new EllipseGeometry(new System.Windows.Point(0, 0), 12.5, 12.5), new EllipseGeometry(new System.Windows.Point(0, 0), 10.3, 10.3), GeometryCombineMode.Exclude);
            center = Op(center, all, GeometryCombineMode.Exclude);
            Geometry z = Op(blades, center, GeometryCombineMode.Union);
            // Punches the radius-3.4 hole in the centre after the union, so no blade or ring piece
            // fills it.
            z = Op(z, new EllipseGeometry(new System.Windows.Point(0, 0), 3.4, 3.4), GeometryCombineMode.Exclude);
            // výrezy medzi výsečami (V na vonkajšej strane)
            foreach (double ang in new double[] { -90, 30, 150 })
            {
                // The bar runs from x 0 to 7.5 and is 1.5 wide around y 0. After rotation by ang
                // it points along that blade's direction, cutting a narrow slot from the centre
                // outward toward each blade.
                RectangleGeometry wedge = new RectangleGeometry(new Rect(0, -0.75, 7.5, 1.5))
                { Transform = new RotateTransform(ang) };
                z = Op(z, wedge, GeometryCombineMode.Exclude);
            }
            // Flattening replaces arcs with line segments and returns a single PathGeometry
            // instead of the nested CombinedGeometry tree.
            return z.GetFlattenedPathGeometry();
        }

        // Dlhý krvavý banner, horizontálne špicaté visiace pásy
        public static Geometry Drips(double w, double h)
        {
            // A fixed seed yields the same random sequence on every call, so equal w and h always
            // give an identical banner.
            Random rnd = new Random(7);
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                // The figure is filled and closed. It starts at the top-left, and the closing edge
                // from (x, 0) back to (0, 0) forms the flat top.
                c.BeginFigure(new System.Windows.Point(0, 0), true, true);
                double x = 0;
                // The left edge drops to 18% of h before the first segment. The curves after it
                // then start from that point.
                c.LineTo(new System.Windows.Point(0, h * 0.18), true, true);
                // Each segment is 18 to just under 52 units wide, and its bottom end sits 12% to
                // 24% of h down. The loop stops only once x reaches w, so the last segment can
                // extend past w by up to 52 units.
                while (x < w)
                {
                    double sw = 18 + rnd.NextDouble() * 34;
                    double depth = h * (0.12 + rnd.NextDouble() * 0.12);
                    // About 45% of segments get a hanging drip, whose tail is 40% to 100% of h and
                    // whose half-width factor tw is 4 to 9. Example with h 100, depth 15 and tail
                    // 80: the drip's sides meet the tip curve at y 15 + 44 = 59. With both cubic
                    // controls at y 80, the tip bottoms out at 0.25*59 + 0.75*80 = 74.75, short of
                    // tail.
                    if (rnd.NextDouble() < 0.45)
                    {
                        double tail = h * (0.4 + rnd.NextDouble() * 0.6);
                        double tw = 4 + rnd.NextDouble() * 5;
                        double cx = x + sw / 2;
                        c.QuadraticBezierTo(new System.Windows.Point(cx - tw * 1.6, depth), new System.Windows.Point(cx - tw * 0.5, depth + tail * 0.55), true, true);
                        c.BezierTo(new System.Windows.Point(cx - tw * 1.3, tail), new System.Windows.Point(cx + tw * 1.3, tail), new System.Windows.Point(cx + tw * 0.5, depth + tail * 0.55), true, true);
                        c.QuadraticBezierTo(new System.Windows.Point(cx + tw * 1.6, depth), new System.Windows.Point(x + sw, depth), true, true);
                    }
                    else
                    {
                        // A plain segment sags toward a control point 8% of h below depth, giving
                        // a shallow scallop instead of a drip.
                        c.QuadraticBezierTo(new System.Windows.Point(x + sw / 2, depth + h * 0.08), new System.Windows.Point(x + sw, depth), true, true);
                    }
                    x += sw;
                }
                c.LineTo(new System.Windows.Point(x, 0), true, true);
            }
            // Freezing makes the geometry read-only, which lets WPF share it across threads and
            // skip change tracking.
            g.Freeze();
            return g;
        }
    }

    internal static class AppPaths
    {
        public const string AppName = "ZP Launcher";
        // Všetko nainštalované leží v priečinku, z ktorého launcher beží (prenosné).
        public static string InstallDir => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        /// <summary>
        /// All game and mod paths hang off InstallDir. InstallDir is trimmed of its trailing
        /// backslash, so combined and displayed paths contain no doubled separator.
        /// </summary>
        public static string GameDir => Path.Combine(InstallDir, "game");
        public static string ModDir => Path.Combine(GameDir, "cstrike_downloads");
        /// <summary>
        /// The folder is created on every read (a no-op when it exists), so callers can write files
        /// into it straight away.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                Directory.CreateDirectory(d);
                return d;
            }
        }
        public static string DefaultInstallDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
        public static System.Version AppVersion => typeof(AppPaths).Assembly.GetName().Version;
        public static string AppVersionText => $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}";
    }

    internal static class Json
    {
        /// <summary>
        /// One shared serializer with the length limit lifted to int.MaxValue, so large JSON
        /// strings are not rejected.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer S =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public static string Write(object o) => S.Serialize(o);
        public static T Read<T>(string s) => S.Deserialize<T>(s);
    }

    /// <summary>
    /// JavaScriptSerializer writes the public fields and settable properties to settings.json. The
    /// computed properties carry ScriptIgnore so they are left out of the file.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// A file without this field, or a fresh instance, reads as 0, which triggers the one-time
        /// migration in Load.
        /// </summary>
        public int SettingsVersion = 0;
        public bool BotsWithoutPlayers = false;
        // Heslo sa ukladá šifrované v tom istom Windows účte (DPAPI), nie čitateľne
        public static string Protect(string plain) => string.IsNullOrEmpty(plain) ? "" :
            System.Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(plain), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        /// <summary>
        /// Returns null, not "", for empty input, for text that is not valid Base64, and for data
        /// that cannot be decrypted under the current Windows account.
        /// </summary>
        public static string Unprotect(string saved)
        {
            if (string.IsNullOrEmpty(saved)) return null;
            try
            {
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    System.Convert.FromBase64String(saved), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }
        private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");
        /// <summary>
        /// A missing, unreadable or malformed file silently yields a default Settings instance.
        /// </summary>
        public static Settings Load()
        {
            Settings s = null;
            try { if (File.Exists(FilePath)) s = Json.Read<Settings>(File.ReadAllText(FilePath)); } catch { }
            if (s == null) s = new Settings();
            // The migration sets the version to 2 and saves, so later loads keep the user's
            // choices. Save swallows errors, so if that write fails the migration runs again on
            // the next load.
            if (s.SettingsVersion < 2)
            {
                // Nové defaulty – raz: celá obrazovka bez okraja v rozlíšení hlavnej obrazovky
                var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                s.WindowMode = "borderless"; s.Width = b.Width; s.Height = b.Height; s.SettingsVersion = 2;
                s.Save();
            }
            return s;
        }
        public void Save()
        {
            // Rewrites the whole file. Any I/O error is swallowed, so the caller cannot tell that
            // the write failed.
            try { File.WriteAllText(FilePath, Json.Write(this), System.Text.Encoding.UTF8); } catch { }
        }
        [System.Web.Script.Serialization.ScriptIgnore]
        public string ServerHost { get { SplitServer(out string h, out int p); return h; } }
        [System.Web.Script.Serialization.ScriptIgnore]
        public int ServerPort { get { SplitServer(out string h, out int p); return p; } }
        private void SplitServer(out string host, out int port)
        {
            string s = (Server ?? "").Trim();
            host = s; port = 27015;
            int i = s.LastIndexOf(':');
            if (i >= 0 && int.TryParse(s.Substring(i + 1), out int p)) { host = s.Substring(0, i); port = p; }
            if (host.Length == 0) host = "127.0.0.1";
        }
        // Adresa webu s hrou: buď zadaná, alebo odvodená z adresy servera (port 5173).
        [System.Web.Script.Serialization.ScriptIgnore]
        public string EffectiveUpdateUrl
        {
            get
            {
                string u = (UpdateUrl ?? "").Trim();
                if (u.Length == 0) u = "http://" + ServerHost + ":5173/zpl/";
                if (!u.EndsWith("/")) u += "/";
                return u;
            }
        }
        public string Nick = "";
        public string Server = "203.0.113.10:27015";
        public string UpdateUrl = ""; // prázdne = odvodia sa z adresy servera
        public int Width = 1280;
        public int Height = 720;
        /// <summary>
        /// Width, Height and WindowMode are overwritten by the primary-screen migration in Load for
        /// files below version 2.
        /// </summary>
        public string WindowMode = "borderless"; // fullscreen / windowed / borderless
        public double Sensitivity = 3.0;
        public int Volume = 70;
        public string ProjectDir = ""; // iba pre admin režim (cesta v projekte)
        public string AdminNick = "";  // povýšenie na SA pre admin režim
        public bool AutoUpdate = true;
        public string LastNews = ""; // základ pre baner „Novinky vo verzii“ v hlavnej stránke
        public string ShopToken = ""; // prihlásenie do web obchodu
        public string ShopName = "";
        public bool ShopRemember = true;
        public string AdminPwSaved = ""; // heslo služby (DPAPI)
        public string Map = "zm_long_jump";
    }

    internal static class GameData
    {
        // Platí hra rozpoznaná v priečinku? (Half-Life: liblist.gam vo valve + halflife.wad + cstrike)
        public static bool IsHalfLife(string dir)
        {
            // All three files must exist. An empty path, or an exception while building or
            // checking the paths, returns false instead of throwing.
            try
            {
                return !string.IsNullOrEmpty(dir)
                    && File.Exists(Path.Combine(dir, "valve", "liblist.gam"))
                    && File.Exists(Path.Combine(dir, "valve", "halflife.wad"))
                    && File.Exists(Path.Combine(dir, "cstrike", "liblist.gam"));
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Each Send opens a fresh UDP socket, obtains a challenge, then sends the command with the
    /// challenge and password. The gate lock makes calls on one instance run one at a time.
    /// </summary>
    internal class Rcon
    {
        private static readonly byte[] Hdr = { 0xFF, 0xFF, 0xFF, 0xFF };
        private readonly string host, password;
        private readonly int port;
        private readonly object gate = new object();
        /// <summary>
        /// Prefixes four 0xFF bytes to the UTF-8 text, the header this UDP exchange uses for every
        /// request.
        /// </summary>
        private static byte[] Packet(string s)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(s);
            var p = new byte[4 + data.Length];
            System.Buffer.BlockCopy(Hdr, 0, p, 0, 4);
            System.Buffer.BlockCopy(data, 0, p, 4, data.Length);
            return p;
        }

        public Rcon(string host, int port, string password) { this.host = host; this.port = port; this.password = password; }

        public string Send(string command)
        {
            lock (gate)
            {
                try
                {
                    using (var udp = new System.Net.Sockets.UdpClient())
                    {
                        udp.Connect(host, port);
                        // Each of the up to three challenge attempts waits 1.5 s, so an
                        // unreachable server returns null after about 4.5 s.
                        udp.Client.ReceiveTimeout = 1500;
                        System.Net.IPEndPoint who = null;
                        byte[] ch = null;
                        // Challenge so zopakovaním – UDP občas packet zahodí
                        for (int tries = 0; tries < 3 && ch == null; tries++)
                        {
                            try { var p = Packet("challenge rcon\n"); udp.Send(p, p.Length); ch = udp.Receive(ref who); }
                            catch (System.Net.Sockets.SocketException) { }
                        }
                        if (ch == null) return null;
                        // Skips the 4-byte header and splits the trimmed text on spaces. For a
                        // reply of the form "challenge rcon N", parts[2] is N.
                        string[] parts = System.Text.Encoding.UTF8.GetString(ch, 4, ch.Length - 4).Trim('\0', '\n', ' ').Split(' ');
                        if (parts.Length < 3) return null;
                        var pkt = Packet("rcon " + parts[2] + " \"" + password + "\" " + command + "\n");
                        udp.Send(pkt, pkt.Length);
                        // Odpoveď môže prísť rozdelená na viac paketov – prijímame až do ticha
                        var sb = new System.Text.StringBuilder();
                        // The shorter timeout only serves to detect silence. The loop ends only
                        // when Receive times out, so every successful call lasts at least 700 ms
                        // after the last packet.
                        udp.Client.ReceiveTimeout = 700;
                        try
                        {
                            while (true)
                            {
                                byte[] r = udp.Receive(ref who);
                                // The first 5 bytes (header plus one type byte) are skipped, so
                                // packets of 5 bytes or fewer add nothing. With no reply packets
                                // at all the method returns "", while errors return null.
                                if (r.Length > 5) sb.Append(System.Text.Encoding.UTF8.GetString(r, 5, r.Length - 5).TrimEnd('\0'));
                            }
                        }
                        catch (System.Net.Sockets.SocketException) { }
                        return sb.ToString();
                    }
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Runs the blocking Send on a thread-pool thread so callers on the UI thread do not
        /// freeze.
        /// </summary>
        public System.Threading.Tasks.Task<string> SendAsync(string command)
            => System.Threading.Tasks.Task.Run(() => Send(command));

        // Z odpovede "name" is "value" vytiahne value
        public static string CvarValue(string reply)
        {
            if (reply == null) return null;
            // Example: the reply "x" is "5" returns "5". Only the first match counts, and a null
            // reply or no match returns null.
            var m = System.Text.RegularExpressions.Regex.Match(reply, "\"[^\"]+\"\\s+is\\s+\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    // Výsledok dotazu na server (A2S_INFO)
    public class ServerInfo
    {
        public string Name, Map, Game;
        public int Players, MaxPlayers, Bots, PingMs;
    }

    // Server query (A2S_INFO) – ping a údaje o serveri
    internal static class ServerQuery
    {
        public static ServerInfo Info(string host, int port)
        {
            try
            {
                using (var udp = new System.Net.Sockets.UdpClient())
                {
                    // A receive that exceeds 1.2 s throws a SocketException, which the outer catch
                    // turns into null.
                    udp.Client.ReceiveTimeout = 1200;
                    udp.Connect(host, port);
                    byte[] q = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }
                        .Concat(System.Text.Encoding.ASCII.GetBytes("TSource Engine Query\0")).ToArray();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    udp.Send(q, q.Length);
                    System.Net.IPEndPoint ip = null;
                    byte[] r = udp.Receive(ref ip);
                    // Challenge-response (nový protokol)
                    if (r.Length >= 9 && r[4] == 0x41)
                    {
                        byte[] q2 = new byte[q.Length + 4];
                        System.Buffer.BlockCopy(q, 0, q2, 0, q.Length);
                        System.Buffer.BlockCopy(r, 5, q2, q.Length, 4);
                        sw.Restart();
                        udp.Send(q2, q2.Length);
                        r = udp.Receive(ref ip);
                    }
                    int ping = (int)sw.ElapsedMilliseconds;
                    // Any reply whose byte 4 is not 0x49 is rejected with null.
                    if (r.Length < 6 || r[4] != 0x49) return null;
                    // Parsing starts after the 4-byte header, the type byte and the one byte that
                    // follows it.
                    int i = 6;
                    // Reads a zero-terminated UTF-8 string starting at the shared index i and
                    // leaves i just past the terminator, so successive calls walk the packet in
                    // order.
                    string Str(byte[] b) { int st = i; while (i < b.Length && b[i] != 0) i++; string s = System.Text.Encoding.UTF8.GetString(b, st, i - st); i++; return s; }
                    // Object initializers run in written order, so Name is read before Map as the
                    // packet layout requires.
                    var info = new ServerInfo { PingMs = ping, Name = Str(r), Map = Str(r) };
                    Str(r); // priečinok
                    info.Game = Str(r);
                    // After the 2 skipped bytes, players, max players and bots are single bytes. A
                    // truncated packet throws an index error, which the catch turns into null.
                    i += 2;              // AppID
                    info.Players = r[i++];
                    info.MaxPlayers = r[i++];
                    info.Bots = r[i++];
                    return info;
                }
            }
            catch { return null; }
        }

        public static System.Threading.Tasks.Task<ServerInfo> InfoAsync(string host, int port)
            => System.Threading.Tasks.Task.Run(() => Info(host, port));
    }

    // Lokálny server hry cez Docker+WSL – čítanie a ovládanie z launchera
    internal class HostControl
    {
        /// <summary>
        /// Every container command in this class runs in this distribution as root through Bash.
        /// Maps, the config edit, the password read and the admin check read the project files
        /// directly through the Windows path.
        /// </summary>
        public const string Distro = "Ubuntu-24.04";
        public readonly string ProjectDir;

        public HostControl(string projectDir) { ProjectDir = projectDir; }

        // Nájde projekt hry – zadaná cesta, priečinky nad launcherom, projekt na ploche
        public static bool IsProject(string dir)
        {
            // A folder counts as a project only if it has compose.local.yml and a server\content
            // folder. Any path exception returns false.
            try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "compose.local.yml")) && Directory.Exists(Path.Combine(dir, "server", "content")); }
            catch { return false; }
        }
        /// <summary>
        /// Candidates are checked in order: the hint, then InstallDir and up to four parents, then
        /// a fixed desktop folder. The first match wins, and null means none matched. From C:\a\b\c
        /// it checks C:\a\b\c, C:\a\b, C:\a and C:\, and the walk stops when Parent is null.
        /// </summary>
        public static string FindProject(string hint)
        {
            var candidates = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(hint)) candidates.Add(hint);
            var dir = new DirectoryInfo(AppPaths.InstallDir);
            for (int i = 0; dir != null && i < 5; i++, dir = dir.Parent) candidates.Add(dir.FullName);
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            candidates.Add(Path.Combine(desk, "Claude Projekty", "CS 1.6"));
            foreach (string c in candidates) if (IsProject(c)) return c;
            return null;
        }
        /// <summary>
        /// Example: "D:\Games\Proj\" becomes "/mnt/d/Games/Proj". Paths without a drive letter only
        /// get their slashes flipped.
        /// </summary>
        public static string WslPath(string win)
        {
            string p = win.TrimEnd('\\').Replace('\\', '/');
            if (p.Length >= 2 && p[1] == ':') p = "/mnt/" + char.ToLowerInvariant(p[0]) + p.Substring(2);
            return p;
        }
        /// <summary>
        /// Wraps text in single quotes for bash and turns each embedded quote into '\'' so it stays
        /// literal. For example, O'Neil becomes 'O'\''Neil'.
        /// </summary>
        private static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";
        public string ProjectWsl => Q(WslPath(ProjectDir));

        // Spustí bash v distribúcii, vracia výstup riadok po riadku
        public System.Threading.Tasks.Task<int> Bash(string script, Action<string> log)
        {
            // The script is piped to bash -s on standard input rather than passed as an argument,
            // so only the fixed command line goes to wsl.exe. Output and error lines arrive on
            // background threads, and log is called there with empty lines dropped. The result is
            // the exit code, or -1 if wsl.exe cannot be started.
            return System.Threading.Tasks.Task.Run(() =>
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wsl.exe"),
                    Arguments = "-d " + Distro + " -u root -- bash -s",
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
                };
                // Asks wsl.exe to emit its own messages as UTF-8, matching the decoding set on the
                // redirected streams.
                psi.EnvironmentVariables["WSL_UTF8"] = "1";
                try
                {
                    using (var p = System.Diagnostics.Process.Start(psi))
                    {
                        p.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) log?.Invoke(e.Data); };
                        p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) log?.Invoke(e.Data); };
                        p.BeginOutputReadLine(); p.BeginErrorReadLine();
                        // CRLF becomes LF so bash sees no stray carriage returns. The encoder
                        // writes no byte-order mark, which would otherwise become the first bytes
                        // of the script.
                        var data = new System.Text.UTF8Encoding(false).GetBytes(script.Replace("\r\n", "\n") + "\n");
                        p.StandardInput.BaseStream.Write(data, 0, data.Length);
                        p.StandardInput.Close();
                        // The parameterless WaitForExit also waits until the asynchronous output
                        // and error streams end, so every line reaches log before the exit code is
                        // returned.
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                }
                catch (Exception ex) { log?.Invoke("wsl.exe: " + ex.Message); return -1; }
            });
        }

        public string[] Maps()
        {
            try
            {
                string dir = Path.Combine(ProjectDir, "server", "content", "maps");
                // Map names are .bsp file names without the extension, sorted. A missing folder or
                // read error gives an empty array.
                return Directory.GetFiles(dir, "*.bsp").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n).ToArray();
            }
            catch { return new string[0]; }
        }

        // Trvalá zmena cvaru v yapb.cfg a skopírovanie do kontajnera.
        public async System.Threading.Tasks.Task<int> SetYapbCvar(string name, string value, Action<string> log)
        {
            string cfg = Path.Combine(ProjectDir, "server", "content", "addons", "yapb", "conf", "yapb.cfg");
            try
            {
                string cfgText = File.ReadAllText(cfg);
                string line = name + " \"" + value + "\"";
                // In Multiline mode ^ anchors at each line start, and Escape makes the name match
                // literally. Only the first matching line is replaced; without a match the setting
                // is appended. Example: bot_x "3" becomes bot_x "5".
                var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(name) + "\\s+\"[^\"]*\"", System.Text.RegularExpressions.RegexOptions.Multiline);
                cfgText = rx.IsMatch(cfgText) ? rx.Replace(cfgText, line, 1) : cfgText + "\n" + line + "\n";
                File.WriteAllText(cfg, cfgText);
            }
            catch (Exception ex) { log?.Invoke("yapb.cfg: " + ex.Message); return -1; }
            // This runs only after the file was written. The return value is the exit code of
            // copying the file into the cs-zombie container, while a file error returns -1 without
            // running it.
            return await Bash("docker cp " + Q(WslPath(cfg)) + " cs-zombie:/hlds/cstrike/addons/yapb/conf/yapb.cfg 2>&1", log);
        }

        /// <summary>
        /// Each command changes into the project folder first, and stderr is merged into stdout so
        /// log receives the error text.
        /// </summary>
        public System.Threading.Tasks.Task<int> Start(Action<string> log) => Bash("cd " + ProjectWsl + " && docker compose -f compose.local.yml up -d 2>&1", log);
        public System.Threading.Tasks.Task<int> Stop(Action<string> log) => Bash("cd " + ProjectWsl + " && docker compose -f compose.local.yml stop 2>&1", log);
        // Reštart kontajnera hry, aby sa načítala nová konfigurácia
        public System.Threading.Tasks.Task<int> RestartGame(Action<string> log) => Bash("cd " + ProjectWsl + " && docker compose -f compose.local.yml up -d 2>&1 && docker restart cs-zombie 2>&1", log);

        // { "cs-zombie": "Up 2 hours (healthy)", ... }
        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> Containers()
        {
            var res = new System.Collections.Generic.Dictionary<string, string>();
            var lines = new System.Collections.Generic.List<string>();
            // Lines are collected through the log callback. Bash returns only after all output was
            // delivered, so the list is complete when parsing begins.
            await Bash("docker ps -a --format '{{.Names}}|{{.Status}}' 2>/dev/null", l => lines.Add(l));
            foreach (string l in lines)
            {
                int i = l.IndexOf('|');
                // Splits at the first '|'. Lines with no name before a '|' are skipped, and a
                // repeated name keeps its last status.
                if (i > 0) res[l.Substring(0, i)] = l.Substring(i + 1);
            }
            return res;
        }

        // Rcon heslo servera (bez neho konzola nepôjde)
        public string RconPassword()
        {
            try
            {
                foreach (string line in File.ReadAllLines(Path.Combine(ProjectDir, "server", "config", "server.cfg")))
                {
                    // Returns the first matching line's value, taken as the run of characters
                    // after an optional opening quote up to the next quote or whitespace. Example:
                    // rcon_password "abc" gives abc. A missing file or no match returns null.
                    var m = System.Text.RegularExpressions.Regex.Match(line, "^\\s*rcon_password\\s+\"?([^\"\\s]+)");
                    if (m.Success) return m.Groups[1].Value;
                }
            }
            catch { }
            return null;
        }

        // Nick je admin podľa users.ini v projekte (zhodné heslo a príznak „l“)
        public bool CheckAdmin(string nick, string password)
        {
            try
            {
                foreach (string line in File.ReadAllLines(Path.Combine(ProjectDir, "server", "content", "addons", "amxmodx", "configs", "users.ini")))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith(";")) continue;
                    // Collects every quoted field on the line. The first three are nick (compared
                    // case-insensitively), password (exact match) and flags, which must include
                    // 'l'. Example: "Nick" "pw" "abcl" admits nick "nick" with password "pw".
                    var f = System.Text.RegularExpressions.Regex.Matches(t, "\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToList();
                    if (f.Count >= 3 && string.Equals(f[0], nick, StringComparison.OrdinalIgnoreCase) && f[1] == password && f[2].Contains("l"))
                        return true;
                }
            }
            catch { }
            return false;
        }
    }

    internal static class Dialog
    {
        /// <summary>
        /// Builds a borderless, transparent modal window styled from the application resources
        /// Card, Line, H2, Text and BtnPrimary. Without an owner it centres on screen, appears in
        /// the taskbar and stays topmost.
        /// </summary>
        private static bool Run(Window owner, string title, string text, string ok, string cancel)
        {
            var w = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ShowInTaskbar = owner == null, Topmost = owner == null };
            // WPF refuses an Owner that has not been shown yet, so the owner is attached only when
            // already loaded.
            if (owner != null && owner.IsLoaded) w.Owner = owner;
            // Only the OK button sets this, so closing with Escape or the cancel button returns
            // false.
            bool result = false;
            var card = new System.Windows.Controls.Border { Background = (Brush)Application.Current.Resources["Card"],
                BorderBrush = (Brush)Application.Current.Resources["Line"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(26, 22, 26, 20), Margin = new Thickness(14), Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6 } };
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title, Style = (Style)Application.Current.Resources["H2"],
                Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = text, Foreground = (Brush)Application.Current.Resources["Text"],
                TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 0, 0, 20) });
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            if (cancel != null)
            {
                var b = new System.Windows.Controls.Button { Content = cancel, MinWidth = 96 };
                b.Click += (s, a) => w.Close();
                row.Children.Add(b);
            }
            var okBtn = new System.Windows.Controls.Button { Content = ok, MinWidth = 96, Style = (Style)Application.Current.Resources["BtnPrimary"], IsDefault = true, Margin = new Thickness(0, 0, 0, 8) };
            okBtn.Click += (s, a) => { result = true; w.Close(); };
            row.Children.Add(okBtn);
            stack.Children.Add(row);
            card.Child = stack;
            // With no title bar, dragging the card moves the window.
            card.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) w.DragMove(); };
            w.Content = card;
            w.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) w.Close(); };
            w.ShowDialog();
            return result;
        }
        /// <summary>
        /// Shows a single OK button with no cancel button, and the result is ignored.
        /// </summary>
        public static void Show(Window owner, string title, string text) => Run(owner, title, text, "OK", null);
        /// <summary>
        /// Returns true only when the confirm button is clicked.
        /// </summary>
        public static bool Confirm(Window owner, string title, string text, string ok = "Áno") => Run(owner, title, text, ok, "Zrušiť");
    }
    // Priebeh kopírovania (inštalátor) – bajty spolu aj pre odhad času
    public class CopyProgress
    {
        /// <summary>
        /// Byte counts are long so totals beyond the 2 GB range of int do not overflow.
        /// </summary>
        public long Done, Total;
        public int Files, FileCount;
        public string Current;
    }
}
