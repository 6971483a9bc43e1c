/*
 * Runs the admin pages of the launcher window. The server page starts, restarts and stops the
 * local containers through host and sends console commands and map changes through rcon. The bots
 * page reads bot cvars over rcon into sliders and switches and writes changes back one command at
 * a time. The updates page queues files and hands them to Publisher, and the settings page loads
 * and saves the shared Settings object s. Most handlers return early until UseProject has set host
 * and rcon, and many also wait for a login to set admin. Output goes to ConsoleBox through Log and
 * to UpdLog through UpdLogLine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace ZpLauncher
{
    public partial class MainWindow
    {

        // ---------- správa servera ----------

        private void Log(string line)
        {
            // BeginInvoke queues the append on the window dispatcher, so Log can be passed as a
            // progress callback to host calls that may report from another thread. Each line gets
            // an HH:mm:ss prefix, and trailing whitespace is trimmed so a line that already ends
            // in a newline is not spaced twice.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ConsoleBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line.TrimEnd() + "\n");
                ConsoleBox.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Rebuilds all status cards from scratch on each call. host.Containers() gives a
        /// name-to-status map, and the fixed list of three container names is looked up in it, so a
        /// container missing from the map still gets a card.
        /// </summary>
        private async void RefreshContainers()
        {
            if (host == null) return;
            var st = await host.Containers();
            ContainerChips.Children.Clear();
            foreach (var (name, nice) in new[] { ("cs-zombie", "Herný server"), ("cs-bridge", "Most pre prehliadač"), ("cs-web", "Web + aktualizácie") })
            {
                // TryGetValue leaves raw null for an absent name, which later shows as
                // "nevytvorený" with the Danger dot.
                st.TryGetValue(name, out var raw);
                // Only a status text that begins with "Up" counts as running. For example, "Up 5
                // minutes" gets the Accent dot, while any other text or null gets Danger.
                var up = raw != null && raw.StartsWith("Up");
                // FindResource throws when a key is missing, so Card, Line, Accent, Danger, Muted
                // and Display must exist in the resources reachable from this window.
                var card = new Border { Background = (System.Windows.Media.Brush)FindResource("Card"), BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 14, 8), Margin = new Thickness(0, 0, 10, 0) };
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = (System.Windows.Media.Brush)FindResource(up ? "Accent" : "Danger"), VerticalAlignment = VerticalAlignment.Center });
                var col = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
                col.Children.Add(new TextBlock { Text = nice, FontFamily = (System.Windows.Media.FontFamily)FindResource("Display"), FontSize = 13 });
                col.Children.Add(new TextBlock { Text = raw ?? "nevytvorený", Foreground = (System.Windows.Media.Brush)FindResource("Muted"), FontSize = 11 });
                sp.Children.Add(col);
                card.Child = sp;
                ContainerChips.Children.Add(card);
            }
        }

        /// <summary>
        /// Starts the whole stack, waits for the game server to answer, then refreshes the status
        /// and reapplies the saved server preferences.
        /// </summary>
        private async void StartServer_Click(object o, RoutedEventArgs e)
        {
            if (host == null) return;
            // The server page is selected only when its nav item is visible, which happens after
            // an admin login.
            if (NavServer.Visibility == Visibility.Visible) NavServer.IsChecked = true;
            // The button stays disabled through the start and the wait so a second click cannot
            // begin a parallel start. Both the failure return and the normal path turn it back on.
            StartServerBtn.IsEnabled = false;
            Log("Spúšťam WSL + Docker (server, most, web)…");
            // A nonzero exit code from host.Start aborts before any waiting and leaves the button
            // usable for a retry.
            var code = await host.Start(Log);
            if (code != 0) { Log("Spustenie zlyhalo (kód " + code + "). Beží Docker vo WSL?"); StartServerBtn.IsEnabled = true; return; }
            // počkáme na odpoveď herného servera
            Log("Čakám, kým herný server naštartuje…");
            // Makes up to 60 tries 2 seconds apart, which is about two minutes plus query time. On
            // timeout the loop simply ends without a message, and the preferences are still
            // applied.
            for (int i = 0; i < 60; i++)
            {
                // Always queries the local address, because the server that was just started runs
                // on this machine, whatever s.ServerHost says.
                if (await ServerQuery.InfoAsync("127.0.0.1", s.ServerPort) != null) { Log("Herný server beží."); break; }
                await Task.Delay(2000);
            }
            StartServerBtn.IsEnabled = true;
            // Poll and RefreshContainers are async void, so they continue on their own while the
            // preferences are sent.
            Poll(); RefreshContainers();
            await ApplyServerPrefs(resetMap: true);
            if (s.AutoUpdate) await CheckUpdates(false);
        }

        /// <summary>
        /// Applies the bots-without-players choice both through host.SetYapbCvar and live over
        /// rcon, so the running server changes at once. resetMap also switches to the saved map,
        /// except when that map is empty or is zm_long_jump.
        /// </summary>
        private async Task ApplyServerPrefs(bool resetMap)
        {
            if (host == null || rcon == null) return;
            // The flag is inverted for the cvar: BotsWithoutPlayers true sends 0 and false sends
            // 1.
            await host.SetYapbCvar("yb_join_after_player", s.BotsWithoutPlayers ? "0" : "1", Log);
            await rcon.SendAsync("yb_join_after_player " + (s.BotsWithoutPlayers ? "0" : "1"));
            if (resetMap && !string.IsNullOrEmpty(s.Map) && s.Map != "zm_long_jump")
            {
                Log("Prepínam mapu na " + s.Map + "…");
                await rcon.SendAsync("changelevel " + s.Map);
            }
            if (s.BotsWithoutPlayers) Log("Boti hrajú aj bez hráčov (AI sa učí z ich kôl).");
        }

        private async void SwAlone_Click(object o, RoutedEventArgs e)
        {
            // mapsLoading is true while UseProject fills the controls, so this guard keeps that
            // refill from saving or sending anything.
            if (mapsLoading || host == null) return;
            // The choice is saved before it is applied, so it persists even when the server does
            // not answer.
            s.BotsWithoutPlayers = SwAlone.IsChecked == true; s.Save();
            // resetMap false keeps the map that is currently running.
            await ApplyServerPrefs(false);
            if (!s.BotsWithoutPlayers) Log("Boti sa pridajú až keď sa pripojí hráč.");
        }

        private void MapBox_Changed(object o, SelectionChangedEventArgs e)
        {
            // UseProject clears and refills MapBox under mapsLoading, which raises selection
            // changes, including one with a null selection. The guards keep those changes from
            // overwriting s.Map.
            if (mapsLoading || MapBox.SelectedItem == null) return;
            // This only stores the choice. The live switch happens in ChangeMap_Click, or in
            // ApplyServerPrefs after the next start.
            s.Map = (string)MapBox.SelectedItem; s.Save();
        }
        private async void ChangeMap_Click(object o, RoutedEventArgs e)
        {
            if (rcon == null || MapBox.SelectedItem == null) return;
            var map = (string)MapBox.SelectedItem;
            Log("Prepínam mapu na " + map + "…");
            // A null reply is taken to mean the server is down. Any other reply, even an empty
            // one, is reported as loading.
            var r = await rcon.SendAsync("changelevel " + map);
            Log(r == null ? "Server neodpovedá – spusti ho." : "Mapa " + map + " sa načítava.");
        }
        private async void RestartServer_Click(object o, RoutedEventArgs e)
        {
            if (host == null) return;
            // Nothing is sent unless the admin confirms the dialog.
            if (!Dialog.Confirm(this, "Reštart servera", "Reštartovať herný server? Hráči sa odpoja na ~30 sekúnd.", "Reštartovať")) return;
            Log("Reštartujem herný server…");
            var code = await host.RestartGame(Log);
            Log(code == 0 ? "Reštart spustený." : "Reštart zlyhal (kód " + code + ").");
            // The cards are refreshed whatever the exit code was, so a failed restart still shows
            // the actual container state.
            RefreshContainers();
        }
        private async void StopServer_Click(object o, RoutedEventArgs e)
        {
            if (host == null) return;
            if (!Dialog.Confirm(this, "Zastaviť server", "Zastaviť server? Všetci hráči budú odpojení.", "Zastaviť")) return;
            Log("Zastavujem server…");
            // The exit code from host.Stop decides between the success message and the failure
            // message.
            var code = await host.Stop(Log);
            Log(code == 0 ? "Server zastavený." : "Zastavenie zlyhalo (kód " + code + ").");
            RefreshContainers();
        }
        private void OpenWeb_Click(object o, RoutedEventArgs e)
        {
            // Any exception from Process.Start goes to the console log instead of a dialog.
            try { Process.Start("http://localhost:5173"); } catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Serves both the button and Enter in RconBox. The Enter path passes e as null, and e is
        /// never read here.
        /// </summary>
        private async void SendRcon_Click(object o, RoutedEventArgs e)
        {
            var line = RconBox.Text.Trim();
            // Empty input, a non-admin session or a missing rcon sends nothing and leaves the text
            // box as it is.
            if (line.Length == 0 || !admin || rcon == null) return;
            RconBox.Clear();
            Log("> " + line);
            var r = await rcon.SendAsync(line);
            // A null reply means no answer and an empty reply shows as "(ok)". Otherwise the whole
            // trimmed reply is logged.
            Log(r == null ? "Server neodpovedá." : (r.Trim().Length == 0 ? "(ok)" : r.Trim()));
        }
        private void RconBox_KeyDown(object o, KeyEventArgs e) { if (e.Key == Key.Return) SendRcon_Click(o, null); }

        // ---------- boti ----------

        private static readonly string[] DiffNames = { "Nováčik", "Ľahká", "Stredná", "Ťažká", "Expert" };

        /// <summary>
        /// Reads the current bot cvars over rcon, one query at a time, into the sliders and
        /// switches. loadingBots stays true for the whole load, and finally clears it on every
        /// exit, including the early return, so Switch_Click ignores events during the load.
        /// </summary>
        private async void LoadBots()
        {
            if (!admin || rcon == null) return;
            loadingBots = true;
            try
            {
                BotsStatus.Text = "Načítavam nastavenia zo servera…";
                // The first query also serves as a liveness test. If Rcon.CvarValue gives null for
                // yb_quota, the load stops with a message and every control keeps its old value.
                var quota = Rcon.CvarValue(await rcon.SendAsync("yb_quota"));
                if (quota == null) { BotsStatus.Text = "Server neodpovedá."; return; }
                // A value that is not numeric leaves the slider where it was.
                if (int.TryParse(quota, out var q)) QuotaSlider.Value = q;
                var diff = Rcon.CvarValue(await rcon.SendAsync("yb_difficulty"));
                if (int.TryParse(diff, out var df)) DiffSlider.Value = df;
                // Each switch holds its cvar name in Tag. Any non-empty value other than "0" shows
                // as on, so a cvar whose on-value comes from Uid, such as "2", also reads as
                // checked.
                foreach (var sw in new[] { SwHide, SwFreeze, SwIgnore, SwChat, SwBack, SwLearn, SwLearnP })
                {
                    var v = Rcon.CvarValue(await rcon.SendAsync((string)sw.Tag));
                    sw.IsChecked = v != null && v != "0" && v.Length > 0;
                }
                // Setting the text directly is needed because assigning a slider the value it
                // already has raises no ValueChanged.
                QuotaVal.Text = ((int)QuotaSlider.Value).ToString();
                // Indexes the five-entry DiffNames, so the slider value is expected to be 0 to 4
                // here.
                DiffVal.Text = DiffNames[(int)DiffSlider.Value];
                BotsStatus.Text = "";
            }
            finally { loadingBots = false; }
        }
        /// <summary>
        /// The null check covers ValueChanged firing while InitializeComponent is still building
        /// the page, before QuotaVal exists.
        /// </summary>
        private void QuotaSlider_ValueChanged(object o, RoutedPropertyChangedEventArgs<double> e) { if (QuotaVal != null) QuotaVal.Text = ((int)e.NewValue).ToString(); }
        private void DiffSlider_ValueChanged(object o, RoutedPropertyChangedEventArgs<double> e)
        {
            // Clamps into the five names. For example, 4.7 truncates to 4 and gives "Expert", and
            // -1 clamps to 0 and gives "Nováčik".
            if (DiffVal != null) DiffVal.Text = DiffNames[Math.Max(0, Math.Min(4, (int)e.NewValue))];
        }

        /// <summary>
        /// Shared by every bot-page button. It sends one command and shows only the first line of
        /// the trimmed reply, so a reply of "a\nb" to "cmd" shows "&gt; cmd   a".
        /// </summary>
        private async Task Send(string command)
        {
            if (!admin || rcon == null) return;
            var r = await rcon.SendAsync(command);
            BotsStatus.Text = r == null ? "Server neodpovedá." : "> " + command + (r.Trim().Length > 0 ? "   " + r.Trim().Split('\n')[0] : "");
        }
        private async void QuotaApply_Click(object o, RoutedEventArgs e) => await Send("yb_quota " + (int)QuotaSlider.Value);
        private async void DiffApply_Click(object o, RoutedEventArgs e) => await Send("yb_difficulty " + (int)DiffSlider.Value);
        /// <summary>
        /// Each command button carries its full console command in Tag.
        /// </summary>
        private async void Cmd_Click(object o, RoutedEventArgs e) => await Send((string)((Button)o).Tag);
        private void LearnShow_Click(object o, RoutedEventArgs e)
        {
            if (!admin || rcon == null) return;
            new LearnWindow(rcon, null) { Owner = this }.Show();
        }
        private async void LearnReset_Click(object o, RoutedEventArgs e)
        {
            if (!admin || rcon == null) return;
            if (!Dialog.Confirm(this, "Zabudnúť naučené", "Boti zabudnú všetko, čo sa naučili na tejto mape (z kôl aj od hráčov). Pokračovať?", "Zabudnúť")) return;
            // Sent only after the confirm dialog.
            await Send("zp_hideout_learn_reset");
        }
        // bez uvedenej prezývky si príkaz nepreberieme – prezývky majú medzery
        private async void MeCmd_Click(object o, RoutedEventArgs e)
        {
            // Double quotes are stripped so the nick can be wrapped in quotes as one argument. For
            // example, Tag "cmd" with the nick Joe Doe sends cmd "Joe Doe".
            var name = NickBox.Text.Replace("\"", "").Trim();
            if (name.Length == 0) { BotsStatus.Text = "Zadaj prezývku na stránke Hrať."; return; }
            await Send((string)((Button)o).Tag + " \"" + name + "\"");
        }
        private async void Switch_Click(object o, RoutedEventArgs e)
        {
            if (loadingBots) return;
            // A checked box sends Tag plus Uid, or plus "1" when Uid is empty, and an unchecked
            // box always sends Tag plus "0". For example, a checked box with Uid "2" sends "cvar
            // 2".
            var box = (CheckBox)o;
            // väčšina prepínačov berie 1/0, niektoré majú v Uid vlastnú hodnotu pre zapnutie
            await Send((string)box.Tag + " " + (box.IsChecked == true ? (string.IsNullOrEmpty(box.Uid) ? "1" : box.Uid) : "0"));
        }

        // ---------- aktualizácie ----------

        private void UpdLogLine(string line)
        {
            // Works like Log but writes to UpdLog, and it is the progress callback for restarts
            // and publishing started from the updates page.
            Dispatcher.BeginInvoke(new Action(() => { UpdLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line.TrimEnd() + "\n"); UpdLog.ScrollToEnd(); }));
        }

        /// <summary>
        /// The top line comes from the last fetched manifest when there is one, and otherwise from
        /// a fallback with the version and update URL. The publisher summary below it needs both
        /// admin and host.
        /// </summary>
        private void ShowUpdateInfo()
        {
            if (lastManifest != null) ShowLocalState(lastManifest, null);
            else LocalUpdText.Text = "Launcher " + AppPaths.AppVersionText + " · aktualizácie zo " + s.EffectiveUpdateUrl;
            if (!admin || host == null) return;
            var cur = new Publisher(host).Current();
            // A publication with no files and no launcher counts as nothing published. The sizes
            // are summed in bytes and divided by 1048576, so files totalling 5242880 bytes show
            // "5.0 MB". A launcher entry with Size 0 shows as "nevydaný".
            PubInfo.Text = (cur.Files.Count == 0 && cur.Launcher == null) ? "Zatiaľ nič nezverejnené."
                : "Zverejnené: " + (string.IsNullOrEmpty(cur.Published) ? "–" : cur.Published) + " · herných súborov: " + cur.Files.Count
                  + " (" + (cur.Files.Sum(f => f.Size) / 1048576.0).ToString("0.0") + " MB) · launcher: " + (cur.Launcher != null && cur.Launcher.Size > 0 ? cur.Launcher.Version : "nevydaný");
            // NewsBox is filled only while it is empty, so unsaved edits are not overwritten on a
            // revisit.
            if (string.IsNullOrEmpty(NewsBox.Text)) NewsBox.Text = cur.News ?? "";
        }

        private void AddFiles_Click(object o, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = "Súbory pre server", Filter = "Súbory servera|*.amxx;*.bsp;*.res;*.mdl;*.wav;*.mp3;*.spr;*.wad;*.ini;*.cfg;*.txt|Všetky súbory|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            // Each chosen file becomes a PendingFile whose target path comes from
            // Publisher.GuessTarget. Nothing is copied yet, and picking the same file twice queues
            // it twice.
            foreach (var f in dlg.FileNames) pending.Add(new PendingFile { Source = f, Name = Path.GetFileName(f), Target = Publisher.GuessTarget(f) });
        }
        /// <summary>
        /// The remove button's Tag must hold the PendingFile it removes.
        /// </summary>
        private void RemovePending_Click(object o, RoutedEventArgs e) => pending.Remove((PendingFile)((Button)o).Tag);

        private async void UploadServer_Click(object o, RoutedEventArgs e)
        {
            if (!admin || host == null) return;
            if (pending.Count == 0) { Dialog.Show(this, "Aktualizovať server", "Najprv pridaj súbory."); return; }
            if (!Dialog.Confirm(this, "Aktualizovať server", pending.Count + " súborov nahrám na server a reštartujem ho (hráči sa odpoja na ~30 s).", "Nahrať")) return;
            var pub = new Publisher(host);
            try
            {
                // Iterates a ToList snapshot because entries leave pending inside the loop. A file
                // is removed only after AddServerFile returns, so an exception keeps the rest
                // queued and skips the restart.
                foreach (var f in pending.ToList()) { pub.AddServerFile(f.Source, f.Target); UpdLogLine("server/content/" + f.Target); pending.Remove(f); }
                UpdLogLine("Reštartujem herný server…");
                // The restart makes the game server load the files that were just added.
                var code = await host.RestartGame(UpdLogLine);
                UpdLogLine(code == 0 ? "Server beží s novými súbormi. Nezabudni na Publikovať herné súbory, nech ich hráči majú hneď." : "Reštart zlyhal (kód " + code + ").");
            }
            catch (Exception ex) { UpdLogLine("Chyba: " + ex.Message); }
        }
        private async void PublishFiles_Click(object o, RoutedEventArgs e)
        {
            if (!admin || host == null) return;
            // The result becomes lastManifest, so ShowUpdateInfo immediately shows what was
            // published, together with the news text.
            try { lastManifest = await new Publisher(host).PublishGameFiles(NewsBox.Text, UpdLogLine); ShowUpdateInfo(); }
            catch (Exception ex) { UpdLogLine("Chyba: " + ex.Message); }
        }
        /// <summary>
        /// Publishes the executable of this running process.
        /// </summary>
        private void PublishLauncher_Click(object o, RoutedEventArgs e) => PublishLauncherExe(Process.GetCurrentProcess().MainModule.FileName);
        private void PublishOtherLauncher_Click(object o, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "ZP Launcher|*.exe", Title = "Nová verzia launchera" };
            if (dlg.ShowDialog(this) == true) PublishLauncherExe(dlg.FileName);
        }
        private void PublishLauncherExe(string exe)
        {
            if (!admin || host == null) return;
            // Publishes the chosen exe together with the current news text and refreshes the
            // summary afterwards.
            try { var m = new Publisher(host).PublishLauncher(exe, NewsBox.Text); UpdLogLine("Launcher " + m.Launcher.Version + " zverejnený – hráčom sa aktualizuje pri ďalšom štarte."); ShowUpdateInfo(); }
            catch (Exception ex) { UpdLogLine("Chyba: " + ex.Message); }
        }
        private void SaveNews_Click(object o, RoutedEventArgs e)
        {
            if (!admin || host == null) return;
            new Publisher(host).SaveNews(NewsBox.Text);
            // Mirrors the saved news on the play page, and blank news shows "Zatiaľ žiadne.".
            NewsText.Text = string.IsNullOrWhiteSpace(NewsBox.Text) ? "Zatiaľ žiadne." : NewsBox.Text.Trim();
            UpdLogLine("Novinky uložené.");
            ShowUpdateInfo();
        }

        // ---------- nastavenia ----------

        private void LoadSettings()
        {
            // bežné rozlíšenia, k nim rozlíšenie hlavného monitora a posledné uložené
            var n = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // The fixed list of common resolutions, each in WIDTHxHEIGHT form, which the sort and
            // SaveSettings_Click rely on.
            var resList = new[] { "1024x768", "1280x720", "1280x960", "1366x768", "1600x900", "1920x1080", "2560x1440", "3840x2160" }.ToList();
            var native = n.Width + "x" + n.Height;
            var saved = s.Width + "x" + s.Height;
            // The monitor size and the saved size are added only when they are missing, so no
            // entry appears twice.
            if (!resList.Contains(native)) resList.Add(native);
            if (!resList.Contains(saved)) resList.Add(saved);
            // Sorts numerically by width and then by height, for example 1280x720, then 1280x960,
            // then 1366x768.
            ResCombo.ItemsSource = resList
                .OrderBy(r => int.Parse(r.Split('x')[0])).ThenBy(r => int.Parse(r.Split('x')[1])).ToList();
            // The saved size was guaranteed a place in the list above, so this selection always
            // finds it.
            ResCombo.SelectedItem = saved;
            // Selects the mode item whose Tag equals s.WindowMode, or the first item when none
            // matches.
            ModeCombo.SelectedItem = ModeCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == s.WindowMode) ?? ModeCombo.Items[0];
            SensSlider.Value = s.Sensitivity;
            VolSlider.Value = s.Volume;
            ServerBox.Text = s.Server;
            UpdUrlBox.Text = s.UpdateUrl;
            AutoUpdBox.IsChecked = s.AutoUpdate;
            ProjectBox.Text = s.ProjectDir;
            // Reports whether the engine and the game data are installed, and is rebuilt after
            // CopyData_Click finishes.
            GameState.Text = "Priečinok hry: " + AppPaths.GameDir + "\n"
                + "Engine (Xash3D FWGS + cs16-client): " + (GameFiles.EngineInstalled ? "OK" : "CHÝBA – preinštaluj launcher") + "\n"
                + "Dáta CS 1.6: " + (GameFiles.DataInstalled ? "OK" : "CHÝBAJÚ – skopíruj ich z priečinka s tvojou CS 1.6");
        }

        private void SensSlider_ValueChanged(object o, RoutedPropertyChangedEventArgs<double> e) { if (SensVal != null) SensVal.Text = e.NewValue.ToString("0.0"); }
        private void VolSlider_ValueChanged(object o, RoutedPropertyChangedEventArgs<double> e) { if (VolVal != null) VolVal.Text = ((int)e.NewValue).ToString(); }

        private void SaveSettings_Click(object o, RoutedEventArgs e)
        {
            // Splits a selection such as "1920x1080" into Width 1920 and Height 1080.
            if (ResCombo.SelectedItem is string res && res.Contains("x")) { s.Width = int.Parse(res.Split('x')[0]); s.Height = int.Parse(res.Split('x')[1]); }
            // Falls back to the first mode when nothing is selected.
            s.WindowMode = (string)(((ComboBoxItem)ModeCombo.SelectedItem) ?? (ComboBoxItem)ModeCombo.Items[0]).Tag;
            // Rounded to one decimal, which matches what the slider label shows.
            s.Sensitivity = Math.Round(SensSlider.Value, 1);
            s.Volume = (int)VolSlider.Value;
            var srv = ServerBox.Text.Trim();
            // A blank field keeps the old address. A value without a colon gets ":27015" appended.
            if (srv.Length > 0) s.Server = srv.Contains(":") ? srv : srv + ":27015";
            s.UpdateUrl = UpdUrlBox.Text.Trim();
            s.AutoUpdate = AutoUpdBox.IsChecked == true;
            var proj = ProjectBox.Text.Trim();
            // Switches project only when the folder passes HostControl.IsProject and differs from
            // the current one. UseProject then recreates host and rcon and reloads the map list.
            if (proj.Length > 0 && HostControl.IsProject(proj) && proj != host?.ProjectDir) UseProject(proj);
            // Saved after UseProject, which sets s.ProjectDir itself.
            s.Save();
            ShowSrvAddr(); Poll();
            Dialog.Show(this, "Nastavenia", "Uložené.");
        }

        private void OpenGameDir_Click(object o, RoutedEventArgs e)
        {
            // The folder is created first so that explorer always has something to open.
            Directory.CreateDirectory(AppPaths.GameDir);
            Process.Start("explorer.exe", "\"" + AppPaths.GameDir + "\"");
        }

        private async void CopyData_Click(object o, RoutedEventArgs e)
        {
            string dir;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Priečinok s CS 1.6 (podpriečinky valve a cstrike)" })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                dir = dlg.SelectedPath;
            }
            // If the chosen folder is not a game root but its parent is, the parent is used
            // instead, so picking a subfolder also works.
            if (!GameData.IsHalfLife(dir) && GameData.IsHalfLife(Path.GetDirectoryName(dir) ?? "")) dir = Path.GetDirectoryName(dir);
            if (!GameData.IsHalfLife(dir)) { Dialog.Show(this, "CS 1.6", "V priečinku nie je CS 1.6 (chýba valve\\ alebo cstrike\\)."); return; }
            CopyProg.Visibility = Visibility.Visible;
            try
            {
                // The copy runs on a worker thread, with progress marshalled back through
                // BeginInvoke. The bar shows Done/Total, so Done 50 of Total 200 gives 0.25, and
                // Total 0 shows as full.
                await Task.Run(() => GameFiles.CopyFromFolder(dir, AppPaths.GameDir,
                    p => Dispatcher.BeginInvoke(new Action(() => { CopyProg.Value = p.Total == 0 ? 1 : (double)p.Done / p.Total; CopyText.Text = p.Files + " / " + p.FileCount + "  " + p.Current; })),
                    System.Threading.CancellationToken.None));
                CopyText.Text = "Hotovo.";
            }
            catch (Exception ex) { CopyText.Text = "Chyba: " + ex.Message; }
            // The bar is hidden after both success and error.
            CopyProg.Visibility = Visibility.Collapsed;
            // Reloads the settings page so the installed-data status line reflects the copy.
            LoadSettings();
        }

        private void BrowseProject_Click(object o, RoutedEventArgs e)
        {
            // The dialog opens at the folder currently typed in ProjectBox.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Priečinok projektu servera (s compose.local.yml)", SelectedPath = ProjectBox.Text })
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) ProjectBox.Text = dlg.SelectedPath;
            }
        }

        private void Uninstall_Click(object o, RoutedEventArgs e)
        {
            // Starts a new copy of this executable with --uninstall and then closes this window.
            // UseShellExecute false launches the exe directly.
            Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--uninstall") { UseShellExecute = false });
            Close();
        }
    }
}
