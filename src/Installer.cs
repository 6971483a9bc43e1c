using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace ZpLauncher
{
    // Setup = tento istý exe s priečinkom payload vedľa seba, rozloženým ako inštalácia (game\xash3d.exe, game\cstrike\cl_dlls…, game\cstrike_downloads).
    internal static class Payload
    {
        public static string Dir => Path.Combine(AppPaths.InstallDir, "payload");
        public static bool Exists => Directory.Exists(Dir);
        public static bool HasGameData => GameData.IsHalfLife(Path.Combine(Dir, "game"));
    }

    public class InstallOptions
    {
        public string Dir;
        public bool Desktop, StartMenu;
        public bool Register = true;
        public string GameDataFrom; // null = bez dát CS 1.6
    }

    internal static class Installer
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZPLauncher";
        private static string Shortcut(Environment.SpecialFolder f) => Path.Combine(Environment.GetFolderPath(f), "ZP Launcher.lnk");

        public static string ExeIn(string dir) => Path.Combine(dir, "ZpLauncher.exe");

        public static void Install(InstallOptions o, Action<string, double> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(o.Dir);
            string exe = ExeIn(o.Dir);
            progress("Kopírujem launcher…", 0);
            File.Copy(typeof(Installer).Assembly.Location, exe, true);
            if (Payload.Exists)
            {
                string root = Payload.Dir;
                var files = new DirectoryInfo(root).GetFiles("*", SearchOption.AllDirectories);
                long total = files.Sum(f => f.Length), done = 0;
                foreach (var f in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = f.FullName.Substring(root.Length + 1), to = Path.Combine(o.Dir, rel);
                    progress(rel.Replace('/', '\\'), total == 0 ? 1 : (double)done / total);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    f.CopyTo(to, true);
                    done += f.Length;
                }
            }
            if (o.GameDataFrom != null)
                GameFiles.CopyFromFolder(o.GameDataFrom, Path.Combine(o.Dir, "game"),
                    p => progress("Kopírujem CS 1.6: " + p.Current, p.Total == 0 ? 1 : (double)p.Done / p.Total), ct);
            if (o.Desktop || o.StartMenu)
            {
                progress("Vytváram zástupcov…", 1);
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                void Link(Environment.SpecialFolder f)
                {
                    dynamic lnk = shell.CreateShortcut(Shortcut(f));
                    lnk.TargetPath = exe;
                    lnk.WorkingDirectory = o.Dir;
                    lnk.Save();
                }
                if (o.Desktop) Link(Environment.SpecialFolder.DesktopDirectory);
                if (o.StartMenu) Link(Environment.SpecialFolder.Programs);
            }
            if (o.Register)
                using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", AppPaths.AppName);
                    k.SetValue("DisplayVersion", AppPaths.AppVersionText);
                    k.SetValue("InstallLocation", o.Dir);
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                }
        }

        public static void Uninstall()
        {
            File.Delete(Shortcut(Environment.SpecialFolder.DesktopDirectory));
            File.Delete(Shortcut(Environment.SpecialFolder.Programs));
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (Directory.Exists(AppPaths.GameDir)) Directory.Delete(AppPaths.GameDir, true);
            // bežiaci exe je v InstallDir – priečinok zmaže cmd až po jeho skončení
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + AppPaths.InstallDir + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
    }
}
