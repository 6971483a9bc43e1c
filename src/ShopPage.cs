/*
 * Builds the shop screen as a WPF scroll view and talks to a JSON API under the settings' update
 * URL. Reload fetches the item list and, when a token is stored, the account. Fill then rebuilds
 * the account card and the three tab grids from the shared items and me fields. Login,
 * registration, buying and selecting each post through Call, replace me with the account the
 * server sends back, and call Fill again, so the screen is always redrawn from the last server
 * reply. Server-side failures arrive as an "error" key in the reply, while transport failures
 * throw and are caught into the status line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;

namespace ZpLauncher
{
    // Internetový obchod – hráč si za body z hry kupuje skiny zbraní.
    // Obsluhuje ho server: /api/shop · /api/me · /api/buy · /api/select. V hre si skin vyberá klávesou F4.
    internal class ShopPage : ScrollViewer
    {
        /// <summary>
        /// One client is shared by every request and has an 8 s timeout, which surfaces as
        /// TaskCanceledException.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        readonly Settings s;
        readonly StackPanel root = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        readonly StackPanel accountBox = new StackPanel();
        readonly WrapPanel weaponsGrid = new WrapPanel();
        readonly WrapPanel charsGrid = new WrapPanel();
        readonly WrapPanel upgGrid = new WrapPanel();
        readonly StackPanel weaponsBox = new StackPanel();
        readonly StackPanel charsBox = new StackPanel();
        readonly StackPanel upgBox = new StackPanel();
        readonly Button tabWeapons = new Button { Content = "ZBRANE",
            Margin = new Thickness(0, 0, 8, 0) };
        readonly Button tabChars = new Button { Content = "POSTAVY",
            Margin = new Thickness(0, 0, 8, 0) };
        readonly Button tabUpg = new Button { Content = "VYLEPŠENIA" };
        readonly TextBlock status = new TextBlock();
        /// <summary>
        /// Replaced as a whole in Reload. Fill, AddonTarget and Select all read it.
        /// </summary>
        List<Item> items = new List<Item>();
        /// <summary>
        /// Null means not logged in: Fill then shows the login form, and Card disables the buy
        /// buttons.
        /// </summary>
        Me me;
        /// <summary>
        /// Recreated each time LoginForm runs and stays null until it first runs. Auth treats null
        /// as checked.
        /// </summary>
        CheckBox remember;

        /// <summary>
        /// Filled from the entries in /api/shop. Fill and Card branch on weapon as a category key.
        /// p is compared with "-" and "" to pick texts, and for upgrade items it names the target
        /// passed to AddonTarget.
        /// </summary>
        class Item { public string id, weapon, name, v, p; public int price; }
        /// <summary>
        /// Account state exactly as the server returns it: owned lists the bought item ids, and sel
        /// maps a weapon key to the selected item id.
        /// </summary>
        class Me
        {
            public string name; public double points, earned;
            public List<string> owned = new List<string>();
            public Dictionary<string, string> sel = new Dictionary<string, string>();
        }
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        /// <summary>
        /// which is 0 for weapons, 1 for characters and 2 for upgrades. The chosen box is shown and
        /// the others are collapsed. Padding is a local value, so it overrides whatever padding
        /// either style sets and stays the same on every tab.
        /// </summary>
        void ShowSection(int which)
        {
            var boxes = new[] { weaponsBox, charsBox, upgBox };
            var tabs = new[] { tabWeapons, tabChars, tabUpg };
            for (int i = 0; i < 3; i++)
            {
                boxes[i].Visibility = i == which ? Visibility.Visible : Visibility.Collapsed;
                tabs[i].Style = St(i == which ? "BtnPrimary" : "BtnBase");
                tabs[i].Padding = new Thickness(22, 8, 22, 8);
            }
        }

        /// <summary>
        /// Looks up application-wide resources by key, so each key used on this page must exist in
        /// the application's resource dictionary.
        /// </summary>
        static Brush R(string k) { return (Brush)Application.Current.Resources[k]; }

        static Style St(string k) { return (Style)Application.Current.Resources[k]; }

        /// <summary>
        /// Only builds the layout and makes no network call; the cards appear after Reload runs.
        /// The order of root's children sets the vertical order: heading, hint, account card, tab
        /// row, the three sections, then the status line.
        /// </summary>
        internal ShopPage(Settings s)
        {
            this.s = s;
            Margin = new Thickness(44, 56, 30, 20);
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            root.Children.Add(new TextBlock { Text = "Obchod", Style = St("H1") });
            root.Children.Add(new TextBlock
            {
                Text = "Za body z hry si kúp skiny zbraní a postáv. V hre ich vyberieš klávesou F4.",
                Style = St("Hint"), Margin = new Thickness(0, 4, 0, 20)
            });

            var accountCard = new Border
            {
                Style = St("CardBorder"),
                Margin = new Thickness(0, 0, 0, 16),
                Child = accountBox
            };
            root.Children.Add(accountCard);

            var tabs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 14)
            };
            tabWeapons.Click += (_, __) => ShowSection(0);
            tabChars.Click += (_, __) => ShowSection(1);
            tabUpg.Click += (_, __) => ShowSection(2);
            tabs.Children.Add(tabWeapons);
            tabs.Children.Add(tabChars);
            tabs.Children.Add(tabUpg);
            root.Children.Add(tabs);

            weaponsBox.Children.Add(weaponsGrid);
            charsBox.Children.Add(new TextBlock
            {
                Text = "Ako vyzeráš ty, keď si človek (CT). Zombíci a špeciálne triedy (Survivor, Predátor…) majú svoje modely.",
                Style = St("Hint"), Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });
            charsBox.Children.Add(charsGrid);
            upgBox.Children.Add(new TextBlock
            {
                Text = "Vylepšenia špeciálnych tried. Platia, keď v hre hráš za tú triedu – netreba ich vyberať.",
                Style = St("Hint"), Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });
            upgBox.Children.Add(upgGrid);
            root.Children.Add(weaponsBox);
            root.Children.Add(charsBox);
            root.Children.Add(upgBox);
            // Leaves the weapons section visible and the other two collapsed before the first
            // Reload.
            ShowSection(0);

            status.Style = St("Hint");
            status.Margin = new Thickness(0, 10, 0, 0);
            status.TextWrapping = TextWrapping.Wrap;
            root.Children.Add(status);
            Content = root;
        }

        /// <summary>
        /// Trailing slashes are trimmed first, so a base URL ending in "/" and the same URL without
        /// it give the same prefix, base + "/api/".
        /// </summary>
        string Api { get { return s.EffectiveUpdateUrl.TrimEnd('/') + "/api/"; } }

        // Jedna neúspešná požiadavka GET nesmie hneď ukázať používateľovi „chybu“ —
        // po chvíli sa raz zopakuje.
        async Task<Dictionary<string, object>> Call(string path, object body = null)
        {
            // A first failure of a GET caused by a network error or timeout (TaskCanceledException
            // is also what an HttpClient timeout raises) is retried once after 1.5 s; the second
            // attempt's exception propagates to the caller. A POST (buy, select, login, register)
            // may already have reached the server, so it is never sent twice. Non-success status
            // codes do not throw here, so they are never retried.
            try { return await CallOnce(path, body); }
            catch (Exception ex) when (body == null && (ex is HttpRequestException || ex is TaskCanceledException))
            {
                await Task.Delay(1500);
                return await CallOnce(path, body);
            }
        }

        /// <summary>
        /// Sends a GET when body is null and otherwise a POST with a JSON body. The stored token,
        /// if any, goes in a bearer header.
        /// </summary>
        async Task<Dictionary<string, object>> CallOnce(string path, object body)
        {
            var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Api + path);
            if (!String.IsNullOrEmpty(s.ShopToken))
                req.Headers.Add("Authorization", "Bearer " + s.ShopToken);
            if (body != null)
                req.Content = new StringContent(Js.Serialize(body), Encoding.UTF8, "application/json");
            // Exceptions from sending or reading are not caught here; they reach Call, which may
            // retry a GET.
            var r = await Http.SendAsync(req);
            var txt = await r.Content.ReadAsStringAsync();
            Dictionary<string, object> d;
            // The body is parsed whatever the status code. A null result becomes an empty
            // dictionary, and unparsable text becomes an error entry.
            try { d = Js.Deserialize<Dictionary<string, object>>(txt) ?? new Dictionary<string, object>(); }
            catch { d = new Dictionary<string, object> { { "error", "Server odpovedal neočakávane." } }; }
            // A failed status without its own message gets one built from the code, e.g. 500 gives
            // "Chyba 500". Callers therefore only need to check the "error" key.
            if (!r.IsSuccessStatusCode && !d.ContainsKey("error"))
                d["error"] = "Chyba " + (int)r.StatusCode;
            if (r.StatusCode == HttpStatusCode.Unauthorized && path == "me")
            {
                // neplatné/expirované prihlásenie → zabudni ho a ponúkni nové prihlásenie
                s.ShopToken = ""; s.Save(); me = null;
            }
            return d;
        }

        static Me ToMe(Dictionary<string, object> d)
        {
            var m = new Me { name = d.TryGetValue("name", out var n) ? n as string : "" };
            if (d.TryGetValue("points", out var p)) m.points = Convert.ToDouble(p, CultureInfo.InvariantCulture);
            if (d.TryGetValue("earned", out var e)) m.earned = Convert.ToDouble(e, CultureInfo.InvariantCulture);
            if (d.TryGetValue("owned", out var o) && o is ArrayList ol)
                m.owned = ol.Cast<object>().Select(x => x.ToString()).ToList();
            if (d.TryGetValue("sel", out var sv) && sv is Dictionary<string, object> sd)
                m.sel = sd.ToDictionary(k => k.Key, k => k.Value?.ToString() ?? "");
            return m;
        }

        /// <summary>
        /// Runs from outside this class and from the Obnoviť button. Any exception, including a GET
        /// that fails twice, ends in a status message showing the API URL. Fill runs in every case,
        /// so the page always reflects whatever was loaded.
        /// </summary>
        public async Task Reload()
        {
            status.Text = "Načítavam obchod zo servera…";
            try
            {
                var d = await Call("shop");
                // items is cleared before parsing, so a reply without an "items" array leaves no
                // cards.
                items = new List<Item>();
                if (d.TryGetValue("items", out var iv) && iv is ArrayList arr)
                    foreach (Dictionary<string, object> o in arr)
                        items.Add(new Item
                        {
                            id = o["id"] as string, weapon = o["weapon"] as string,
                            name = o["name"] as string, price = Convert.ToInt32(o["price"]),
                            v = o["v"] as string, p = o["p"] as string
                        });
                // me is cleared before /me is asked. A rejected or failed account call therefore
                // leaves the page logged out, and a 401 also clears the token inside CallOnce.
                me = null;
                if (!String.IsNullOrEmpty(s.ShopToken))
                {
                    var m = await Call("me");
                    if (!m.ContainsKey("error")) me = ToMe(m);
                }
                // On success the status is empty, or it shows the empty-shop message when zero
                // items arrived.
                status.Text = items.Count == 0 ? "Obchod je prázdny alebo server nebeží." : "";
            }
            catch (Exception ex) { status.Text = "Obchod nie je dostupný (" + Api + "): " + ex.Message; }
            Fill();
        }

        /// <summary>
        /// Cards are grouped by weapon in first-seen order, so cards for the same weapon sit
        /// together. player and predskin go to the characters grid; predator, upgrade and gloves go
        /// to the upgrades grid; anything else goes to weapons. Example: items with weapons ak,
        /// player, ak put both ak cards next to each other in the weapons grid and the player card
        /// in the characters grid.
        /// </summary>
        void Fill()
        {
            accountBox.Children.Clear();
            if (me == null) LoginForm(); else AccountInfo();
            weaponsGrid.Children.Clear();
            charsGrid.Children.Clear();
            upgGrid.Children.Clear();
            foreach (var w in items.Select(i => i.weapon).Distinct())
                foreach (var it in items.Where(i => i.weapon == w))
                    (w == "player" || w == "predskin" ? charsGrid
                        : w == "predator" || w == "upgrade" || w == "gloves" ? upgGrid : weaponsGrid)
                        .Children.Add(Card(it));
        }

        // Prihlasovací formulár: účet v obchode je na serveri, takže body
        // z hry na každom PC pristanú tomu istému účtu.
        void LoginForm()
        {
            accountBox.Children.Add(new TextBlock
            {
                Text = "TVOJ ÚČET", Style = St("Caption"), Margin = new Thickness(0, 0, 0, 10)
            });
            accountBox.Children.Add(new TextBlock
            {
                Text = "Body z hry sa pripisujú na účet. Urob si ho raz a prihlás sa ním na každom PC.",
                Style = St("Hint"), Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap
            });
            var row = new WrapPanel();
            // Prefilled with the last shop login name, then the game nick, then empty.
            var nick = new TextBox { Width = 200, Margin = new Thickness(0, 0, 10, 8),
                Text = String.IsNullOrEmpty(s.ShopName) ? (s.Nick ?? "") : s.ShopName };
            var pass = new PasswordBox { Width = 200, Margin = new Thickness(0, 0, 10, 8) };
            var nickCol = new StackPanel();
            nickCol.Children.Add(new TextBlock { Text = "Meno", Foreground = R("Muted"), FontSize = 12 });
            nickCol.Children.Add(nick);
            var passCol = new StackPanel();
            passCol.Children.Add(new TextBlock { Text = "Heslo", Foreground = R("Muted"), FontSize = 12 });
            passCol.Children.Add(pass);
            row.Children.Add(nickCol);
            row.Children.Add(passCol);

            var login = new Button { Content = "PRIHLÁSIŤ", Style = St("BtnPrimary"),
                Margin = new Thickness(0, 16, 8, 8) };
            var reg = new Button { Content = "Vytvoriť účet", Margin = new Thickness(0, 16, 0, 8) };
            // All three triggers trim the name but send the password exactly as typed.
            login.Click += async (_, __) => await Auth("login", nick.Text.Trim(), pass.Password);
            reg.Click += async (_, __) => await Auth("register", nick.Text.Trim(), pass.Password);
            pass.KeyDown += async (_, e) =>
            { if (e.Key == Key.Return) await Auth("login", nick.Text.Trim(), pass.Password); };
            row.Children.Add(login);
            row.Children.Add(reg);
            accountBox.Children.Add(row);
            remember = new CheckBox { Content = "Zapamätať prihlásenie", IsChecked = s.ShopRemember,
                Foreground = R("Text"), Margin = new Thickness(0, 0, 0, 4) };
            accountBox.Children.Add(remember);
        }

        /// <summary>
        /// what is both the API path ("login" or "register") and the switch for the status texts. A
        /// server error returns before any setting changes. On success, the token, the name and the
        /// remember flag are saved before me is set and the page is redrawn.
        /// </summary>
        async Task Auth(string what, string name, string pw)
        {
            status.Text = what == "login" ? "Prihlasujem…" : "Vytváram účet…";
            try
            {
                var d = await Call(what, new { name, pw });
                if (d.TryGetValue("error", out var er)) { status.Text = er.ToString(); return; }
                s.ShopToken = d["token"] as string;
                // Remember is false only when the box is explicitly unchecked; checked,
                // indeterminate or no box all count as true.
                s.ShopName = name; s.ShopRemember = remember == null || remember.IsChecked != false;
                s.Save();
                me = ToMe(d);
                status.Text = what == "login" ? "Prihlásený. Hraj a zbieraj body." : "Účet je hotový. Body získaš v hre.";
                Fill();
            }
            catch (Exception ex) { status.Text = "Server neodpovedá: " + ex.Message; }
        }

        /// <summary>
        /// Relies on me being non-null, which Fill ensures. The star column holds the name and
        /// explanation, and the auto column holds the balance and buttons aligned right.
        /// </summary>
        void AccountInfo()
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = "TVOJ ÚČET", Style = St("Caption"), Margin = new Thickness(0, 0, 0, 6)
            });
            left.Children.Add(new TextBlock
            {
                Text = me.name,
                FontFamily = (FontFamily)Application.Current.Resources["Display"],
                FontSize = 20, Foreground = R("Text")
            });
            left.Children.Add(new TextBlock
            {
                Text = "Zabitie zombie 0,5 b · headshot 0,7 b · vyhrané kolo 2 b. Spolu získaných: " + Pts(me.earned),
                Style = St("Hint"), TextWrapping = TextWrapping.Wrap
            });
            g.Children.Add(left);

            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var val = new TextBlock
            {
                FontFamily = (FontFamily)Application.Current.Resources["DisplayBold"],
                FontSize = 34, Foreground = R("Accent"), HorizontalAlignment = HorizontalAlignment.Right
            };
            val.Inlines.Add(new Run(Pts(me.points)));
            val.Inlines.Add(new Run(" bodov") { FontSize = 14, Foreground = R("Muted") });
            right.Children.Add(val);
            var actions = new StackPanel {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right
            };
            var refresh = new Button { Content = "Obnoviť", Margin = new Thickness(0, 6, 8, 0) };
            refresh.Click += async (_, __) => await Reload();
            var logout = new Button { Content = "Odhlásiť", Style = St("BtnGhost"), Margin = new Thickness(0, 6, 0, 0) };
            // Logout is local only: no server call is made. The stored token and me are cleared,
            // and Fill shows the login form again.
            logout.Click += (_, __) => { s.ShopToken = ""; s.Save(); me = null; Fill(); status.Text = "Odhlásený."; };
            actions.Children.Add(refresh);
            actions.Children.Add(logout);
            right.Children.Add(actions);
            Grid.SetColumn(right, 1);
            g.Children.Add(right);
            accountBox.Children.Add(g);
        }

        /// <summary>
        /// Whole values show no decimals, and others show one decimal with the Slovak comma, e.g.
        /// 12.0 gives "12" and 3.5 gives "3,5".
        /// </summary>
        static string Pts(double v) { return v.ToString(v % 1 == 0 ? "0" : "0.0", CultureInfo.GetCultureInfo("sk-SK")); }

        // Názov cieľa vylepšenia – položka s id p, inak názov zbrane.
        string AddonTarget(string p)
        {
            // Only a non-upgrade item with that id counts. Otherwise the raw key is formatted,
            // e.g. "knife" with no matching item gives "nôž".
            var owner = items.FirstOrDefault(i => i.id == p && i.weapon != "upgrade");
            return owner != null ? owner.name : WeaponName(p);
        }

        /// <summary>
        /// Picks a text by id suffix: "sil", then "mag", and anything else gets the sight text.
        /// Card calls it only for upgrades whose p is neither "-" nor empty.
        /// </summary>
        static string AddonHint(Item it)
        {
            if (it.id.EndsWith("sil")) return "tlmič – tichý výstrel, bez záblesku; /tlmic nasadí/zloží";
            if (it.id.EndsWith("mag")) return "dvojitý zásobník – väčší zásobník";
            return "kolimátor na zbrani – mieri sa cez neho pravým tlačidlom";
        }

        static string WeaponName(string w)
        {
            // The special keys map to fixed Slovak phrases. Other keys are upper-cased, e.g.
            // "ak47" gives "AK47", and null gives "".
            switch (w)
            {
                case "predator": return "Predátora"; case "player": return "postavu"; case "predskin": return "Predátora";
                case "knife": return "nôž"; case "gloves": return "rúk"; default: return (w ?? "").ToUpperInvariant();
            }
        }

        // Karta položky: kliknutím si skin obleč alebo vráť pôvodný.
        // Práve používaný skin má zvýraznený okraj.
        Border Card(Item it)
        {
            bool owned = me != null && me.owned.Contains(it.id);
            string sw; bool equipped = me != null && me.sel.TryGetValue(it.weapon, out sw) && sw == it.id;
            var b = new Border
            {
                Width = it.weapon == "player" ? 200 : 250, Margin = new Thickness(0, 0, 14, 14),
                Padding = new Thickness(16, 14, 16, 14), CornerRadius = new CornerRadius(10),
                Background = R("Card"),
                BorderBrush = equipped ? R("Accent") : R("Line"), BorderThickness = new Thickness(equipped ? 2 : 1)
            };
            var st = new StackPanel();
            bool charSkin = it.weapon == "player" || it.weapon == "predskin";
            var band = new Border
            {
                Height = charSkin ? 220 : 104, CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 10),
                Background = new LinearGradientBrush((Color)Application.Current.Resources["CCardHi"],
                    (Color)Application.Current.Resources["CPanel"], 0)
            };
            var bandGrid = new Grid();
            bandGrid.Children.Add(new TextBlock
            {
                Text = "\uE7FC", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 30, Foreground = R("AccentDark"), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), Opacity = 0.8
            });
            // The preview is loaded from base URL + "/shop/" + the escaped id + ".png". If
            // building the URI or bitmap throws, the card is still shown without an image.
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(s.EffectiveUpdateUrl.TrimEnd('/') + "/shop/" + Uri.EscapeDataString(it.id) + ".png");
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                var iv = new Image { Source = img, Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(6, 4, 6, 4) };
                RenderOptions.SetBitmapScalingMode(iv, BitmapScalingMode.HighQuality);
                img.DownloadCompleted += (_, __) =>
                {
                    // Index 0 is the placeholder glyph because it was added first. It is hidden
                    // only once a download completes, so it stays visible when the image never
                    // loads.
                    if (bandGrid.Children.Count > 0)
                        bandGrid.Children[0].Visibility = Visibility.Collapsed;
                };
                bandGrid.Children.Add(iv);
            }
            catch { }
            // Caption in the band's bottom-right corner naming what the item applies to; upgrades
            // with no target say "pre CT".
            bandGrid.Children.Add(new TextBlock
            {
                Text = it.weapon == "predskin" ? "skin Predátora"
                    : charSkin ? "postava CT"
                    : it.weapon == "gloves" ? "rukavice"
                    : it.weapon == "predator" ? "pre Predátora"
                    : it.weapon == "upgrade" ? (it.p != "-" && it.p != "" ? "na " + AddonTarget(it.p) : "pre CT")
                    : "na " + WeaponName(it.weapon),
                FontSize = 11, Foreground = R("Muted"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 6)
            });
            band.Child = bandGrid;
            st.Children.Add(band);
            st.Children.Add(new TextBlock
            {
                Text = it.name,
                FontFamily = (FontFamily)Application.Current.Resources["Display"],
                FontSize = 16, Foreground = R("Text"), TextWrapping = TextWrapping.Wrap
            });
            // Describes the item's effect by category; for plain weapon skins, p equal to "-"
            // means a first-person-only description.
            st.Children.Add(new TextBlock
            {
                Text = it.weapon == "predskin" ? "model, keď sa staneš Predátorom – vidia ho všetci"
                    : it.weapon == "gloves" ? "rukavice na rukách pri každej zbrani – vidíš ich len ty, od ďalšieho spustenia hry"
                    : it.weapon == "predator" ? "keď si Predátor, dostaneš luk – silný proti Alienovi"
                    : it.weapon == "upgrade" ? (it.p != "-" && it.p != "" ? AddonHint(it) : "červený laser a bodka, menší spätný ráz; F4 alebo /laser zapne/vypne")
                    : charSkin ? "model hráča – vidia ho všetci"
                    : (it.p != "-" ? "pohľad z prvej osoby aj v rukách pre ostatných" : "pohľad z prvej osoby"),
                Style = St("Hint"), FontSize = 11, Margin = new Thickness(0, 2, 0, 10)
            });
            var row = new DockPanel();
            var price = new TextBlock
            {
                Text = it.price.ToString() + " b",
                FontFamily = (FontFamily)Application.Current.Resources["DisplayBold"],
                FontSize = 18, Foreground = owned ? R("Muted") : R("Warn"), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(price, Dock.Left);
            row.Children.Add(price);
            // Not logged in gives a disabled button. Not owned gives a buy button enabled only if
            // points ≥ price, e.g. 40 points against price 50 shows a disabled "Málo bodov". Owned
            // predator and upgrade items cannot be selected. Owned but unequipped items select
            // themselves, and the equipped item selects "" to go back to the default look.
            Button act;
            if (me == null)
                act = new Button { Content = "Prihlás sa", IsEnabled = false };
            else if (!owned)
            {
                bool canBuy = me.points >= it.price;
                act = new Button { Content = canBuy ? "KÚPIŤ" : "Málo bodov",
                    Style = canBuy ? St("BtnPrimary") : St("BtnBase"), IsEnabled = canBuy };
                act.Click += async (_, __) => await Buy(it);
            }
            else if (it.weapon == "predator" || it.weapon == "upgrade")
                act = new Button { Content = "Máš ✓", Style = St("BtnGhost"), IsEnabled = false };
            else if (!equipped)
            {
                act = new Button { Content = "Používať" };
                act.Click += async (_, __) => await Select(it.weapon, it.id);
            }
            else
            {
                act = new Button { Content = "Používaš ✓", Style = St("BtnGhost") };
                act.ToolTip = "Kliknutím vrátiš pôvodný vzhľad " + WeaponName(it.weapon);
                act.Click += async (_, __) => await Select(it.weapon, "");
            }
            act.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(act);
            st.Children.Add(row);
            b.Child = st;
            return b;
        }

        /// <summary>
        /// Nothing is sent unless the confirmation dialog returns true. Only the id is posted, and
        /// the new balance and owned list come from the server's reply rather than being computed
        /// here.
        /// </summary>
        async Task Buy(Item it)
        {
            if (!Dialog.Confirm(Window.GetWindow(this), "Kúpiť skin", it.name + " na " + WeaponName(it.weapon) + " za " + it.price + " bodov?", "Kúpiť")) return;
            try
            {
                var d = await Call("buy", new { id = it.id });
                if (d.TryGetValue("error", out var er)) { status.Text = er.ToString(); return; }
                me = ToMe(d);
                status.Text = "Kúpené: " + it.name + ". V hre ho máš na " + WeaponName(it.weapon) + " (F4 = výber skinov).";
                Fill();
            }
            catch (Exception ex) { status.Text = "Server neodpovedá: " + ex.Message; }
        }

        /// <summary>
        /// Posts the weapon key with an item id, where "" means the default look. The returned
        /// account becomes me, and the success message takes the item's name from items.
        /// </summary>
        async Task Select(string weapon, string item)
        {
            try
            {
                var d = await Call("select", new { weapon, item });
                if (d.TryGetValue("error", out var er)) { status.Text = er.ToString(); return; }
                me = ToMe(d);
                status.Text = item == ""
                    ? "Pôvodný vzhľad " + WeaponName(weapon) + "."
                    : "Na " + WeaponName(weapon) + " používaš " + items.First(i => i.id == item).name + ". V hre sa prejaví po ďalšom pripojení alebo cez F4.";
                Fill();
            }
            catch (Exception ex) { status.Text = "Server neodpovedá: " + ex.Message; }
        }
    }
}
