/*
 * Shows a full-screen overlay over the primary monitor that reads bot and server cvars through the
 * shared Rcon connection and sends commands back when the user clicks buttons or switches or
 * releases a slider. ShowOver sizes and shows the window, then Load copies the server values into
 * the controls while the loading flag is set, so switch clicks and slider releases during that
 * pass send nothing. Every command goes through Send, which reports the reply in the status line.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZpLauncher
{
    // Prekrývacie okno nad bežiacou hrou: cez RCON ovláda boty, hráča a prepínače servera.
    // Nastavenia idú za behu, tu sú sliderom a prepínačmi.
    public partial class OverlayWindow : Window
    {
        private readonly Rcon rcon;
        private readonly Func<string> nick;
        /// <summary>
        /// True while Load writes server values into the controls; Load awaits between queries, so
        /// user clicks can arrive meanwhile and the handlers skip them.
        /// </summary>
        private bool loading;

        internal OverlayWindow(Rcon rcon, Func<string> nick)
        {
            InitializeComponent();
            this.rcon = rcon;
            this.nick = nick;
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.F3) HideToGame(); };
        }

        // Roztiahne sa cez hlavný monitor a načíta stav z RCON.
        public async void ShowOver()
        {
            var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            var src = PresentationSource.FromVisual(Application.Current.MainWindow);
            // Screen bounds are in device pixels but WPF positions in device-independent units, so
            // the main window's scale converts them: at 150% scaling M11 is about 0.667 and a
            // 1920-pixel width becomes 1280. Without a presentation source the factor stays 1.
            double k = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            double kv = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
            Left = b.Left * k;
            Top = b.Top * kv;
            Width = b.Width * k;
            Height = b.Height * kv;

            NickText.Text = "hráč: " + nick();
            Show();
            Activate();
            Focus();
            await Load();
        }

        public void HideToGame()
        {
            Hide();
            var h = GameRunner.WindowHandle;
            // A zero handle means no game window is known; the overlay is then only hidden.
            if (h != IntPtr.Zero) SetForegroundWindow(h);
        }

        private void Close_Click(object s, RoutedEventArgs e) => HideToGame();

        private static readonly string[] DiffNames = { "Nováčik", "Ľahká", "Stredná", "Ťažká", "Expert" };

        // Zosúladí slidery a prepínače s reálnymi cvarmi na serveri.
        private async Task Load()
        {
            loading = true;
            try
            {
                Status.Text = "Načítavam nastavenia servera…";
                string q = Rcon.CvarValue(await rcon.SendAsync("yb_quota"));
                // A null reply to the first query counts as no server: the method stops there, and
                // the finally block still clears loading.
                if (q == null) { Status.Text = "Server neodpovedá."; return; }
                if (int.TryParse(q, out int qv)) Quota.Value = qv;
                if (int.TryParse(Rcon.CvarValue(await rcon.SendAsync("yb_difficulty")) ?? "", out int dv)) Diff.Value = dv;
                // Each switch's Tag holds its cvar name; a value counts as on unless it is
                // missing, empty or exactly "0".
                foreach (var cb in new[] { SwHide, SwFreeze, SwIgnore, SwChat, SwBack, SwLearn, SwLearnP })
                {
                    string v = Rcon.CvarValue(await rcon.SendAsync((string)cb.Tag));
                    cb.IsChecked = v != null && v.Length > 0 && v != "0";
                }
                QuotaVal.Text = ((int)Quota.Value).ToString();
                DiffVal.Text = DiffNames[(int)Diff.Value];
                Status.Text = "";
            }
            finally { loading = false; }
        }

        private async Task Send(string command)
        {
            string r = await rcon.SendAsync(command);
            // Shows only the first line of the trimmed reply, or a check mark for an empty reply,
            // e.g. "> yb_quota 5   ✓".
            Status.Text = r == null ? "Server neodpovedá." : "> " + command + (r.Trim().Length > 0 ? "   " + r.Trim().Split('\n')[0] : "   ✓");
        }

        private async void Cmd_Click(object s, RoutedEventArgs e)
            => await Send((string)((Button)s).Tag);

        private async void Me_Click(object s, RoutedEventArgs e)
        {
            // Quotes are stripped before the name is wrapped in quotes, so the nickname cannot end
            // the quoted argument early; an empty result sends nothing.
            string n = (nick() ?? "").Replace("\"", "").Trim();
            if (n.Length == 0) { Status.Text = "Chýba prezývka."; return; }
            await Send((string)((Button)s).Tag + " \"" + n + "\"");
        }

        private async void Switch_Click(object s, RoutedEventArgs e)
        {
            if (loading) return;
            var cb = (CheckBox)s;
            // Checked sends the box's Uid when set, otherwise 1; unchecked always sends 0.
            await Send(cb.Tag + " " + (cb.IsChecked == true ? (string.IsNullOrEmpty(cb.Uid) ? "1" : cb.Uid) : "0"));
        }

        /// <summary>
        /// ValueChanged can fire during InitializeComponent before the text block exists, hence the
        /// null check.
        /// </summary>
        private void Quota_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
        { if (QuotaVal != null) QuotaVal.Text = ((int)e.NewValue).ToString(); }

        private void Diff_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
        { if (DiffVal != null) DiffVal.Text = DiffNames[Math.Max(0, Math.Min(4, (int)e.NewValue))]; }

        // Hodnota slidera sa posiela až po pustení myši – inak by išla pri každom pixeli ťahania.
        private async void Quota_Apply(object s, MouseButtonEventArgs e)
        { if (!loading) await Send("yb_quota " + ((int)Quota.Value)); }

        private async void Diff_Apply(object s, MouseButtonEventArgs e)
        { if (!loading) await Send("yb_difficulty " + ((int)Diff.Value)); }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    }
}
