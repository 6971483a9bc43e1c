using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZpLauncher
{
    // --render DIR [--admin]: stránky okna uložené ako obrázky, aby sa grafika dala posúdiť bez klikania.
    internal static class Shots
    {
        public static void RenderPages(Window w, string dir, bool admin)
        {
            Directory.CreateDirectory(dir);
            if (w is MainWindow mw)
            {
                if (admin) mw.TestAdmin();
                foreach (var (nav, page) in new[] { (mw.NavPlay, "play"), (mw.NavShop, "shop"), (mw.NavServer, "server"),
                                                   (mw.NavBots, "bots"), (mw.NavUpdates, "updates"), (mw.NavSettings, "settings") })
                {
                    if (nav.Visibility != Visibility.Visible) continue;
                    nav.IsChecked = true;
                    Save(w, Path.Combine(dir, page + ".png"));
                }
            }
            else if (w is SetupWindow sw)
                for (int i = 1; i <= 3; i++)
                {
                    sw.TestState(i);
                    Save(w, Path.Combine(dir, "setup-" + i + ".png"));
                }
            Application.Current.Shutdown();
        }

        private static void Save(Window w, string file)
        {
            // rozloženie a vykreslenie sa dokončia, kým dispečer nie je voľný
            w.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(w);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(file)) enc.Save(f);
        }
    }
}
