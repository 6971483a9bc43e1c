/*
 * Handles admin sign-in and sign-out. Login checks the nick and password with host.CheckAdmin, so
 * it only works where a server project folder gave a host. On success DoLogin sets the admin
 * fields and reveals the admin navigation, and Logout reverses both and forgets the remembered
 * password. The constructor also calls DoLogin when a remembered password still checks out.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace ZpLauncher
{
    public partial class MainWindow
    {
        private void ShowLogin_Click(object o, RoutedEventArgs e)
        {
            LoginErr.Text = "";
            // The hint depends on whether this machine has a server project folder.
            LoginHint.Text = host != null ? "Prezývka a heslo admina zo servera." : "Admin sa dá prihlásiť len na počítači, na ktorom beží server.";
            LoginOverlay.Visibility = Visibility.Visible;
            LoginPw.Password = "";
            (string.IsNullOrEmpty(LoginNick.Text) ? (UIElement)LoginNick : LoginPw).Focus();
        }
        private void HideLogin_Click(object o, RoutedEventArgs e) => LoginOverlay.Visibility = Visibility.Collapsed;
        private void LoginPw_KeyDown(object o, KeyEventArgs e)
        {
            // Enter submits the form and Escape closes it. Both pass e as null, and neither
            // handler reads it.
            if (e.Key == Key.Return) Login_Click(o, null);
            if (e.Key == Key.Escape) HideLogin_Click(o, null);
        }
        private void Login_Click(object o, RoutedEventArgs e)
        {
            if (host == null) { LoginErr.Text = "Na tomto počítači nie je server (priečinok projektu)."; return; }
            var nick = LoginNick.Text.Trim();
            var pw = LoginPw.Password;
            if (!host.CheckAdmin(nick, pw)) { LoginErr.Text = "Nesprávna prezývka alebo heslo."; return; }
            // With Remember ticked, the password is stored through Settings.Protect. Otherwise the
            // saved value is cleared.
            s.AdminPwSaved = LoginRemember.IsChecked == true ? Settings.Protect(pw) : "";
            DoLogin(nick, pw);
        }

        private void DoLogin(string nick, string pw)
        {
            // adminPw is kept in memory so that Play_Click can pass it to GameRunner.Start.
            admin = true; adminPw = pw; s.AdminNick = nick; s.Save();
            AdminName.Text = nick;
            AdminOut.Visibility = Visibility.Collapsed; AdminIn.Visibility = Visibility.Visible;
            NavServer.Visibility = Visibility.Visible; NavBots.Visibility = Visibility.Visible;
            AdminUpdates.Visibility = Visibility.Visible;
            LoginOverlay.Visibility = Visibility.Collapsed;
            // Fills the updates page, which has just become visible to the admin.
            ShowUpdateInfo();
        }
        private void Logout_Click(object o, RoutedEventArgs e)
        {
            admin = false; adminPw = null;
            // Logging out also forgets the remembered password, so the next start does not log in
            // again.
            s.AdminPwSaved = ""; s.Save();
            LoginRemember.IsChecked = false;
            AdminOut.Visibility = Visibility.Visible; AdminIn.Visibility = Visibility.Collapsed;
            NavServer.Visibility = Visibility.Collapsed; NavBots.Visibility = Visibility.Collapsed;
            AdminUpdates.Visibility = Visibility.Collapsed;
            // Leaves an admin-only page, which is now hidden, for the play page.
            if (NavServer.IsChecked == true || NavBots.IsChecked == true) NavPlay.IsChecked = true;
        }
    }
}
