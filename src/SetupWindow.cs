/*
 * Runs the install wizard: the user picks an install folder and, when no game data is bundled, a
 * folder holding CS 1.6; Install_Click validates both and runs Installer.Install on a worker
 * thread. Progress callbacks are posted back to the UI thread, clamped and turned into a stage
 * label by Phase. After success the project folder stored in Settings is refreshed, the finished
 * state is shown and Launch_Click may start the installed launcher; on failure the options step
 * comes back with the error message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ZpLauncher
{
    public partial class SetupWindow : Window
    {
        // Či launcher nesie vlastné herné dáta; inak treba zadať priečinok s CS 1.6.
        private readonly bool hasData = Payload.HasGameData;
        /// <summary>
        /// Set for the whole of Install_Click so Close_Click ignores the close button meanwhile.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Becomes true only after a successful install, together with installedDir; Launch_Click
        /// does nothing before that.
        /// </summary>
        private bool done;
        private string installedDir;

        public SetupWindow()
        {
            InitializeComponent();
            Bio.Data = Art.Biohazard();
            Slime.Data = Art.Drips(360, 70);
            VersionText.Text = "ZP Launcher " + AppPaths.AppVersionText;
            DirBox.Text = AppPaths.DefaultInstallDir;
            GameDataPanel.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Close_Click(object s, RoutedEventArgs e) { if (!installing) Close(); }

        // Trojkrokový sprievodca: 1) kam · 2) šírenie nákazy · 3) hotovo.
        private void Step(int n, string label)
        {
            // Dots up to step n are lit, e.g. Step(2, ...) lights Dot1 and Dot2 and leaves Dot3
            // dim.
            var on = (Brush)new BrushConverter().ConvertFrom("#9BDC3E");
            var off = (Brush)new BrushConverter().ConvertFrom("#26321D");
            Dot1.Background = n >= 1 ? on : off;
            Dot2.Background = n >= 2 ? on : off;
            Dot3.Background = n >= 3 ? on : off;
            StepLabel.Text = "KROK " + n + " / 3 · " + label;
        }

        private static string PickFolder(string start)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = start ?? "", ShowNewFolderButton = true })
            {
                // Returns null when the dialog is cancelled; callers then keep their current text.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        // Inštalácia ide vždy do vlastného podpriečinka „ZP Launcher“.
        private void BrowseDir_Click(object s, RoutedEventArgs e)
        {
            string p = PickFolder(DirBox.Text);
            if (p == null) return;
            // Appends the app folder unless the chosen folder already has that name, e.g. picking
            // C:\Games gives C:\Games plus AppName, while a folder already named after it is kept
            // as is.
            if (!Path.GetFileName(p).Equals(AppPaths.AppName, StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(p, AppPaths.AppName);
            DirBox.Text = p;
        }

        private void BrowseData_Click(object s, RoutedEventArgs e)
        {
            string p = PickFolder(DataBox.Text);
            if (p != null) DataBox.Text = p;
        }

        // Z textu priebehu inštalátora odvodí, ktorá fáza práve beží.
        private static string Phase(string text)
        {
            // Checks run in order on the lowercased text and the first match wins. Because &&
            // binds tighter than ||, the data branch matches any game\valve path, or a
            // game\cstrike\ path naming neither cl_dlls nor dlls\; so game\cstrike\cstrike.wad
            // gives the data label while game\cstrike\dlls\ falls through to the engine label.
            var t = text.ToLowerInvariant();
            if (t.StartsWith("kopírujem cs")) return "Infikujem tvoju CS 1.6…";
            if (t.Contains("zástupc")) return "Barikádujem vchody (zástupcovia)…";
            if (t.Contains("cstrike_downloads")) return "Rozmiestňujem zombíkov (modely, zvuky, mapa)…";
            if (t.Contains("game\\valve") || t.Contains("game\\cstrike\\") && !t.Contains("cl_dlls") && !t.Contains("dlls\\"))
                return "Nakazím dáta CS 1.6…";
            if (t.Contains("game\\")) return "Vypúšťam vírus (herný engine)…";
            return "Kopírujem launcher…";
        }

        private async void Install_Click(object s, RoutedEventArgs e)
        {
            var options = new InstallOptions
            {
                Dir = DirBox.Text.Trim(),
                Desktop = DesktopBox.IsChecked == true,
                StartMenu = StartBox.IsChecked == true,
            };
            // Rejects relative paths and anything shorter than four characters, so a bare drive
            // root such as C:\ (three characters) is refused.
            if (options.Dir.Length < 4 || !Path.IsPathRooted(options.Dir))
            {
                Dialog.Show(this, "Inštalácia", "Zadaj celý priečinok inštalácie.");
                return;
            }
            if (!hasData)
            {
                string from = DataBox.Text.Trim();
                // If the chosen folder is not a Half-Life folder but its parent is, for example
                // when the user picked a subfolder of the game, the parent is used instead.
                if (!GameData.IsHalfLife(from) && GameData.IsHalfLife(Path.GetDirectoryName(from) ?? ""))
                    from = Path.GetDirectoryName(from);
                if (!GameData.IsHalfLife(from))
                {
                    Dialog.Show(this, "CS 1.6", "V zadanom priečinku nie je CS 1.6 (chýba valve\\ alebo cstrike\\).");
                    return;
                }
                options.GameDataFrom = from;
            }

            // From here the options panel is hidden; only the catch path shows it again.
            installing = true;
            StepOptions.Visibility = Visibility.Collapsed;
            StepProgress.Visibility = Visibility.Visible;
            Step(2, "ŠÍRENIE NÁKAZY");
            try
            {
                // The installer runs off the UI thread, so each progress update is posted through
                // Dispatcher.BeginInvoke, since the controls may only be touched on the UI thread.
                await Task.Run(() => Installer.Install(options, (text, frac) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Clamps the fraction to 0..1 before it feeds the bar and the percent
                        // text, e.g. 0.625 shows 62 %.
                        frac = Math.Max(0, Math.Min(1, frac));
                        Prog.Value = frac;
                        ProgPct.Text = ((int)(frac * 100)) + " %";
                        ProgSub.Text = Phase(text);
                        ProgText.Text = text;
                    })), System.Threading.CancellationToken.None));
                // After the copy, the project folder from Settings is looked up again and saved
                // only when HostControl finds one.
                var settings = Settings.Load();
                string project = HostControl.FindProject(settings.ProjectDir);
                if (project != null) { settings.ProjectDir = project; settings.Save(); }
                installedDir = options.Dir;
                done = true;
                Step(3, "PREŽIL SI");
                ProgTitle.Text = "Prežil si inštaláciu.";
                ProgSub.Text = "Úkryt je pripravený. Bunker čaká – nenechaj zombíkov prejsť tunelom.";
                Prog.Value = 1;
                ProgPct.Text = "100 %";
                ProgText.Text = options.Dir;
                DonePanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Returns to step 1 with the exception message; the progress panel stays visible
                // next to the options.
                Step(1, "PRÍPRAVA ÚKRYTU");
                ProgTitle.Text = "Nákaza zlyhala";
                ProgSub.Text = ex.Message;
                ProgText.Text = "";
                StepOptions.Visibility = Visibility.Visible;
            }
            finally
            {
                // Cleared on success and failure alike so the window can be closed again.
                installing = false;
            }
        }

        private void Launch_Click(object s, RoutedEventArgs e)
        {
            if (!done) return;
            // Starts the installed executable directly, without the shell, with the install folder
            // as working directory, then closes the wizard.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Installer.ExeIn(installedDir))
            { WorkingDirectory = installedDir, UseShellExecute = false });
            Close();
        }

        // Náhľad stavov bez inštalácie – aby sa grafika dala zhodnotiť.
        internal void TestState(int step)
        {
            // Step 1 is the initial view, so nothing changes; 2 shows a sample mid-install state
            // and any other value the finished state.
            if (step == 1) return;
            StepOptions.Visibility = Visibility.Collapsed;
            StepProgress.Visibility = Visibility.Visible;
            if (step == 2)
            {
                Step(2, "ŠÍRENIE NÁKAZY");
                Prog.Value = 0.62; ProgPct.Text = "62 %";
                ProgSub.Text = "Nakazím dáta CS 1.6…";
                ProgText.Text = "Rozbaľujem game\\cstrike\\cstrike.wad";
            }
            else
            {
                Step(3, "PREŽIL SI");
                Prog.Value = 1; ProgPct.Text = "100 %";
                ProgTitle.Text = "Prežil si inštaláciu.";
                ProgSub.Text = "Úkryt je pripravený. Bunker čaká – nenechaj zombíkov prejsť tunelom.";
                ProgText.Text = AppPaths.DefaultInstallDir;
                DonePanel.Visibility = Visibility.Visible;
            }
        }
    }
}
