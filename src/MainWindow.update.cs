/*
 * Fetches the update manifest and first replaces the launcher itself when a newer one is
 * published. Otherwise it downloads outdated game files and reports progress in UpdateBox.
 * updating blocks overlapping runs and keeps PlayBtn disabled while they last, and Poll and
 * Play_Click read the flag too. ShowLocalState turns a manifest into the summary line shown on the
 * updates page.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZpLauncher
{
    public partial class MainWindow
    {

        private void SetUpdate(string text, double frac = -1)
        {
            // Empty or null text hides the box, and a negative frac hides the bar. For example,
            // SetUpdate(null) hides both, and SetUpdate("x", 0.5) shows the text with the bar at
            // half.
            UpdateBox.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            UpdateText.Text = text ?? "";
            UpdateProg.Visibility = frac < 0 ? Visibility.Collapsed : Visibility.Visible;
            if (frac >= 0) UpdateProg.Value = frac;
        }

        private async Task CheckUpdates(bool userInitiated, bool onlyFetch = false)
        {
            if (updating) return;
            updating = true;
            PlayBtn.IsEnabled = false;
            try
            {
                Manifest m;
                // Any fetch exception is treated the same as a missing manifest, and the user can
                // still play.
                try { m = await Updater.Fetch(s.EffectiveUpdateUrl); }
                catch { m = null; }
                if (m == null)
                {
                    LocalUpdText.Text = "Aktualizácie teraz nie sú dostupné (" + s.EffectiveUpdateUrl + "). Hrať sa dá aj tak.";
                    if (userInitiated) Dialog.Show(this, "Aktualizácie", LocalUpdText.Text);
                    // This return still runs finally, so the updating flag is cleared.
                    return;
                }
                lastManifest = m;
                if (!string.IsNullOrWhiteSpace(m.News)) NewsText.Text = m.News.Trim();
                // onlyFetch stops after refreshing the news and the summary, without downloading
                // anything.
                if (onlyFetch) { ShowLocalState(m, null); return; }
                // Launcher updates take priority. The new exe has then already been started with
                // --updated, so this one shuts down and game files wait for that start.
                if (Updater.LauncherIsNewer(m))
                {
                    SetUpdate("Sťahujem nový launcher " + m.Launcher.Version + "…", 0);
                    // The progress fraction is d/t, with a total of 0 shown as 0.
                    await Updater.UpdateLauncher(s.EffectiveUpdateUrl, m,
                        (d, t) => SetUpdate("Sťahujem nový launcher " + m.Launcher.Version + "…", t == 0 ? 0 : (double)d / t),
                        System.Threading.CancellationToken.None);
                    s.Save();
                    // Settings are saved before the shutdown so nothing is lost when this instance
                    // exits.
                    Application.Current.Shutdown();
                    return;
                }
                // Outdated runs off the UI thread and returns the manifest files that need
                // downloading.
                var todo = await Task.Run(() => Updater.Outdated(m));
                if (todo.Count > 0)
                {
                    // Byte total converted to MB for the progress text, for example 3145728 bytes
                    // gives "3.0".
                    var mb = todo.Sum(f => f.Size) / 1048576.0;
                    // Progress arrives through BeginInvoke, so the callback may run off the UI
                    // thread.
                    await Updater.DownloadFiles(s.EffectiveUpdateUrl, todo,
                        (d, t, name) => Dispatcher.BeginInvoke(new Action(() => SetUpdate("Aktualizujem herné súbory (" + mb.ToString("0.0") + " MB): " + name,
                            t == 0 ? 0.0 : (double)d / t))),
                        System.Threading.CancellationToken.None);
                    SetUpdate("Herné súbory sú aktuálne (" + todo.Count + " nových).");
                }
                else SetUpdate(null);
                // Passing 0 adds "všetky aktuálne" to the summary.
                ShowLocalState(m, 0);
                if (userInitiated) Dialog.Show(this, "Aktualizácie", "Launcher aj herné súbory sú aktuálne.");
            }
            catch (Exception ex) { SetUpdate("Aktualizácia zlyhala: " + ex.Message); if (userInitiated) Dialog.Show(this, "Aktualizácie", ex.Message); }
            finally { updating = false; PlayBtn.IsEnabled = !GameRunner.IsRunning; }
        }

        /// <summary>
        /// Tolerates a null manifest, which shows 0 files. The "all current" note appears only when
        /// outdated is 0, and a null outdated leaves it out.
        /// </summary>
        private void ShowLocalState(Manifest m, int? outdated)
        {
            LocalUpdText.Text = "Launcher " + AppPaths.AppVersionText
                + (m?.Launcher != null && m.Launcher.Size > 0 ? " (na serveri " + m.Launcher.Version + ")" : "")
                + " · herné súbory: " + (m?.Files?.Count ?? 0) + (outdated == 0 ? " – všetky aktuálne" : "")
                + (string.IsNullOrEmpty(m?.Published) ? "" : " · zverejnené " + m.Published);
        }

        private async void CheckUpdates_Click(object o, RoutedEventArgs e) => await CheckUpdates(true);
    }
}
