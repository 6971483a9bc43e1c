/*
 * Holds the state shared by all parts of the main window and sets it up. The constructor loads
 * Settings, finds a server project to create host and rcon, and logs in with a remembered password
 * that still passes. Loaded starts the three-second poll and the startup update check, and Closing
 * saves the settings and releases the hotkey and overlay. Poll keeps the server status, the Play
 * button and the hotkey current. Nav_Checked swaps pages and loads each page's data when it is
 * shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZpLauncher
{
    public partial class MainWindow : Window
    {
        private readonly Settings s = Settings.Load();
        private HostControl host;
        private Rcon rcon;
        private bool admin;
        private string adminPw;
        /// <summary>
        /// Drives Poll every three seconds once the window has loaded.
        /// </summary>
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private Manifest lastManifest;
        private readonly ObservableCollection<PendingFile> pending = new ObservableCollection<PendingFile>();
        private bool updating;
        /// <summary>
        /// Set while a Poll is in flight, so a timer tick that arrives mid-query is skipped.
        /// </summary>
        private bool polling;
        private bool loadingBots;
        /// <summary>
        /// True while UseProject fills MapBox and SwAlone, so their handlers ignore those changes.
        /// </summary>
        private bool mapsLoading;
        /// <summary>
        /// Counts polls so the container cards refresh only on every third one.
        /// </summary>
        private int tick;
        private ShopPage shop;

        public MainWindow()
        {
            InitializeComponent();
            VersionLabel.Text = "verzia " + AppPaths.AppVersionText;
            PubLauncherBtn.Content = "Vydať túto verziu launchera (" + AppPaths.AppVersionText + ")";
            PendingList.ItemsSource = pending;
            // A missing nick defaults to the Windows user name.
            if (string.IsNullOrWhiteSpace(s.Nick)) s.Nick = Environment.UserName;
            NickBox.Text = s.Nick;
            LoginNick.Text = string.IsNullOrEmpty(s.AdminNick) ? s.Nick : s.AdminNick;
            // UseProject runs only when FindProject returns a folder, and without one host and
            // rcon stay null and the admin features stay idle.
            var proj = HostControl.FindProject(s.ProjectDir);
            if (proj != null) UseProject(proj);
            LoginRemember.IsChecked = !string.IsNullOrEmpty(s.AdminPwSaved);
            var pw = Settings.Unprotect(s.AdminPwSaved);
            // Automatic login needs a host and a remembered password that still passes CheckAdmin.
            if (host != null && pw != null && host.CheckAdmin(s.AdminNick, pw)) DoLogin(s.AdminNick, pw);
            StateChanged += (o, e) =>
            {
                MaxBtn.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
                Frame.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            };
            Loaded += async (o, e) =>
            {
                // The tick handler is attached in Loaded so that polling starts only once the
                // window's controls exist.
                poll.Tick += (a, b) => Poll();
                poll.Start();
                Poll();
                ShowSrvAddr();
                // Without AutoUpdate, only the manifest is fetched, for the news and the summary
                // line.
                if (s.AutoUpdate) await CheckUpdates(false); else await CheckUpdates(false, onlyFetch: true);
                // --play starts the game right after the startup update check.
                if (Environment.GetCommandLineArgs().Contains("--play")) Play_Click(this, null);
            };
            Closing += (o, e) =>
            {
                s.Nick = NickBox.Text.Trim();
                // The shop token is cleared on close unless ShopRemember is set.
                if (!s.ShopRemember) s.ShopToken = "";
                s.Save();
                // Releases the global hotkey before the window handle goes away.
                UpdateHotkey(false);
                overlay?.Close();
            };
        }

        private void UseProject(string dir)
        {
            host = new HostControl(dir);
            s.ProjectDir = dir;
            // The rcon password comes from the project, and an empty string is used when there is
            // none.
            rcon = new Rcon("127.0.0.1", s.ServerPort, host.RconPassword() ?? "");
            HostSettings.Visibility = Visibility.Visible;
            mapsLoading = true;
            MapBox.Items.Clear();
            foreach (var m in host.Maps()) MapBox.Items.Add(m);
            // The saved map is added when the project lacks it, so the selection below always
            // finds an item.
            if (!MapBox.Items.Contains(s.Map)) MapBox.Items.Add(s.Map);
            MapBox.SelectedItem = s.Map;
            SwAlone.IsChecked = s.BotsWithoutPlayers;
            mapsLoading = false;
        }

        // ---------- okno ----------

        private void Min_Click(object o, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Max_Click(object o, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void Close_Click(object o, RoutedEventArgs e) => Close();

        private void Nav_Checked(object o, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still running, before the pages exist.
            if (PagePlay == null) return;
            PagePlay.Visibility = NavPlay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageServer.Visibility = NavServer.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageBots.Visibility = NavBots.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageUpdates.Visibility = NavUpdates.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageShop.Visibility = NavShop.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (NavShop.IsChecked == true)
            {
                // The shop page is created once and reloaded on every visit.
                if (shop == null) { shop = new ShopPage(s); PageShop.Content = shop; }
                shop.Reload();
            }
            if (NavBots.IsChecked == true) LoadBots();
            if (NavSettings.IsChecked == true) LoadSettings();
            if (NavUpdates.IsChecked == true) ShowUpdateInfo();
            if (NavServer.IsChecked == true) RefreshContainers();
        }

        // ---------- stav ----------

        private void ShowSrvAddr() { SrvAddr.Text = s.Server; }

        private async void Poll()
        {
            // Skips the call while a previous query is still pending.
            if (polling) return; polling = true;
            try
            {
                var info = await ServerQuery.InfoAsync(s.ServerHost, s.ServerPort);
                if (info == null)
                {
                    SrvDot.Fill = (System.Windows.Media.Brush)FindResource("Danger");
                    SrvState.Text = "SERVER NEODPOVEDÁ";
                    SrvPing.Text = "";
                    SrvMap.Text = "–"; SrvPlayers.Text = "–";
                    // The start button appears only when this machine has a project and the server
                    // address is local.
                    var local = s.ServerHost == "127.0.0.1" || s.ServerHost == "localhost";
                    StartServerBtn.Visibility = (host != null && local) ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    SrvDot.Fill = (System.Windows.Media.Brush)FindResource("Accent");
                    SrvState.Text = "ONLINE";
                    SrvPing.Text = info.PingMs + " ms";
                    SrvName.Text = info.Name;
                    SrvMap.Text = info.Map;
                    SrvPlayers.Text = info.Players + " / " + info.MaxPlayers + (info.Bots > 0 ? "  (" + info.Bots + " botov)" : "");
                    StartServerBtn.Visibility = Visibility.Collapsed;
                }
                var running = GameRunner.IsRunning;
                // The hotkey is wanted only while the game runs for an admin who has rcon.
                UpdateHotkey(running && admin && rcon != null);
                PlayBtn.IsEnabled = !running && !updating;
                PlayBtn.Content = running ? "V HRE" : "HRAŤ";
                // kontajnere iba keď je práve otvorená stránka Server – a pomaly, aby sa Docker nepýtal
                if (++tick % 3 == 0 && PageServer.Visibility == Visibility.Visible) RefreshContainers();
            }
            finally { polling = false; }
        }

        private async void Play_Click(object o, RoutedEventArgs e)
        {
            var nick = NickBox.Text.Trim();
            if (nick.Length == 0) { Dialog.Show(this, "Prezývka", "Zadaj prezývku."); return; }
            s.Nick = nick;
            s.Save();
            if (!GameFiles.DataInstalled)
            {
                Dialog.Show(this, "CS 1.6", "V hre chýbajú dáta CS 1.6. V Nastaveniach → Hra ich skopíruj z priečinka s tvojou CS 1.6.");
                NavSettings.IsChecked = true;
                return;
            }
            // If another update run was already in progress, CheckUpdates returns at once,
            // updating stays true, and the launch is skipped.
            if (s.AutoUpdate) await CheckUpdates(false);
            if (updating) return;
            try
            {
                // rukavice sa poskladajú pred spustením
                try { Gloves.Apply(await Gloves.Wanted(s)); } catch { }
                // Only an admin session passes the admin password to the game.
                GameRunner.Start(s, admin ? adminPw : null);
                PlayHint.Text = "Hra sa spúšťa a pripojí sa na " + s.Server + "…";
                PlayBtn.IsEnabled = false;
                PlayBtn.Content = "V HRE";
            }
            catch (Exception ex) { Dialog.Show(this, "Hra sa nespustila", ex.Message); }
        }
    }
}
