/*
 * Ties a global F3 hotkey to this window's handle and opens or closes the admin overlay when it
 * fires. Poll calls UpdateHotkey on every tick, turning the hotkey on only while the game runs for
 * a logged-in admin with rcon available. The hook installed in OnSourceInitialized catches
 * WM_HOTKEY and calls ToggleOverlay. hotkeyOn records whether registration succeeded, so system
 * calls happen only when the wanted state changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ZpLauncher
{
    // Skratka F3 zobrazí/skryje admin okno – globálne, kým beží hra.
    public partial class MainWindow
    {
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);

        private const int HotkeyId = 23103;
        private const int WM_HOTKEY = 0x0312;
        private const uint VK_F3 = 0x72;
        private const uint MOD_NOREPEAT = 0x4000;
        private bool hotkeyOn;
        private OverlayWindow overlay;

        /// <summary>
        /// Shows the admin UI under the saved nick, but does not set admin or adminPw and checks no
        /// password.
        /// </summary>
        internal void TestAdmin()
        {
            AdminName.Text = s.AdminNick;
            AdminOut.Visibility = Visibility.Collapsed;
            AdminIn.Visibility = Visibility.Visible;
            NavServer.Visibility = Visibility.Visible;
            NavBots.Visibility = Visibility.Visible;
            AdminUpdates.Visibility = Visibility.Visible;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook needs a window handle, which exists only from OnSourceInitialized on.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Matching HotkeyId lets other hotkey messages pass through unhandled.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                ToggleOverlay();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void UpdateHotkey(bool on)
        {
            if (on == hotkeyOn) return;
            var h = new WindowInteropHelper(this).Handle;
            // hotkeyOn takes the result of RegisterHotKey, so a failed registration stays false
            // and the next Poll tries again. MOD_NOREPEAT stops a held F3 from firing repeatedly.
            if (on) hotkeyOn = RegisterHotKey(h, HotkeyId, MOD_NOREPEAT, VK_F3);
            else
            {
                UnregisterHotKey(h, HotkeyId);
                hotkeyOn = false;
                if (overlay != null && overlay.IsVisible) overlay.Hide(); // bez admina sa panel schová aj sám
            }
        }

        private void ToggleOverlay()
        {
            if (!admin || rcon == null) return;
            // The overlay is created once and reused, and its nick is read through the lambda so
            // later nick changes are seen.
            if (overlay == null) overlay = new OverlayWindow(rcon, () => s.Nick);
            if (overlay.IsVisible) overlay.HideToGame();
            else overlay.ShowOver();
        }
    }
}
