/*
 * Shows photos and videos in a WebView2 page and drives that page with JSON messages. The form
 * keeps the media list (files, index, currentDir) and sends "show", "meta", "welcome", "edge",
 * "motion" and "fullscreen" messages through Post. The page answers with plain strings that
 * HandleCommand turns into navigation, settings, clipboard and shell actions. Data the page cannot
 * load from a file URL comes from a virtual origin that OnResourceRequested serves, only for files
 * under currentDir. Background rescans and motion probes are tagged with scanVersion or showSeq,
 * so a result that arrives after the view has moved on is dropped. Post sends nothing until the
 * page reports "ready", so a start path waits in startPath until then.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PicView
{
    /// <summary>
    /// Das Hauptfenster. Die Bilddarstellung selbst macht die Weboberfläche
    /// (<c>web/viewer.html</c>).
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Targets of the link:web, link:home and link:donate commands, opened in the default
        /// browser through OpenExternal.
        /// </summary>
        const string WebsiteUrl = "https://author.example";
        const string HomepageUrl = "https://homepage.example";
        const string DonateUrl = "https://www.paypal.com/donate/?business=donate%40mail.example&item_name=PicView&currency_code=EUR";
        /// <summary>
        /// Offered only when creating the WebView2 environment reports a missing runtime.
        /// </summary>
        const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

        /// <summary>
        /// Virtuelle WebView2-Herkunft für Daten, die das Fenster selbst liefert
        /// (loop, wic, raw, motion). Adressen sind immer
        /// https://app.picview.invalid/&lt;Art&gt;?p=&lt;Pfad&gt;.
        /// </summary>
        const string VirtualOrigin = "https://app.picview.invalid/";

        /// <summary>
        /// Window title on its own, and the suffix of every file title built by UpdateTitle.
        /// </summary>
        const string TITLE = "PicView";

        readonly WebView2 web;
        readonly string dataDir;
        readonly Settings settings;
        /// <summary>
        /// Name passed to SingleInstance.Listen; when null, the window does not listen for later
        /// launches.
        /// </summary>
        readonly string channel;
        /// <summary>
        /// File URL of web/viewer.html next to the executable; ViewerAddress adds a query and a
        /// fragment to it for every navigation.
        /// </summary>
        readonly string viewerUrl;
        readonly Random random = new Random();

        /// <summary>
        /// Sent to the page in the URL fragment; the setting "auto" resolves to the two-letter code
        /// of the UI culture.
        /// </summary>
        string langCode = "en";
        /// <summary>
        /// Translated strings the page sends as "text:key=value"; cleared whenever the language
        /// changes, after which Txt returns the English fallbacks until new texts arrive.
        /// </summary>
        readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// Path to open once the page sends "ready"; it is consumed once and then set to null.
        /// </summary>
        string startPath;
        /// <summary>
        /// True only between the page's "ready" message and the next ReloadViewer; while false,
        /// Post drops every message.
        /// </summary>
        bool webReady;
        /// <summary>
        /// Counts navigations so that each viewer address carries a different r= query value.
        /// </summary>
        int reloads;

        /// <summary>
        /// Ordered media paths; whenever the list is not empty, index points into it. OpenPath,
        /// Rescan and DeleteCurrent replace or change it.
        /// </summary>
        List<string> files = new List<string>();
        int index;
        /// <summary>
        /// Open folder without a trailing backslash; it is the root for InCurrentFolder and the
        /// folder that Rescan reads.
        /// </summary>
        string currentDir;
        /// <summary>
        /// Bumped by OpenPath, DeleteCurrent and every Rescan; a finished background scan applies
        /// its list only if the version it captured is still the current one.
        /// </summary>
        int scanVersion;
        /// <summary>
        /// Set while a rescan is outstanding; GoTo uses it to restart the scan with the newly shown
        /// file.
        /// </summary>
        bool scanPending;
        /// <summary>
        /// Bumped by every ShowCurrent and ShowWelcome and sent with show, meta and motion
        /// messages, so late motion results for an earlier file are discarded.
        /// </summary>
        int showSeq;

        bool fullscreen;
        /// <summary>
        /// Window state and bounds from before fullscreen; ToggleFullscreen and SaveWindowState
        /// read them while fullscreen is true.
        /// </summary>
        FormWindowState restoreState;
        Rectangle restoreBounds;

        /// <summary>
        /// Used for the form and for the WebView2 default background, so the window shows the same
        /// color before the page paints.
        /// </summary>
        static readonly Color Background = Color.FromArgb(14, 14, 17);

        public MainForm(string dataDir, Settings settings, string path, string channel)
        {
            this.dataDir = dataDir;
            this.settings = settings;
            this.channel = channel;
            this.startPath = path;
            // Must run before ViewerAddress, because the address carries langCode.
            UpdateLanguage();
            viewerUrl = Media.FileUrl(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "viewer.html"));

            Text = TITLE;
            BackColor = Background;
            MinimumSize = new Size(480, 300);
            // Defaults to false when the setting is absent.
            TopMost = settings.On("topmost", false);
            try
            {
                // The icon is an embedded resource named after the namespace plus ".icon.ico"; a
                // null stream leaves the default icon.
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream(typeof(MainForm).Namespace + ".icon.ico"))
                    if (s != null) Icon = new Icon(s);
            }
            catch { /* ohne Symbol tut es auch das Standardsymbol */ }
            // Runs after MinimumSize is set, because saved bounds smaller than MinimumSize are
            // rejected there.
            LoadWindowState();

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Background };
            Controls.Add(web);

            // InitWebViewAsync handles its own failures and closes the form, so nothing escapes
            // this async handler.
            Load += async delegate { await InitWebViewAsync(); };
            Shown += delegate
            {
                // OnOtherInstance receives the paths of later launches once the window is visible.
                if (this.channel != null) SingleInstance.Listen(this.channel, OnOtherInstance);
                if (settings.On("startFullscreen", false)) ToggleFullscreen();
            };
            Activated += delegate
            {
                // Tastatur und Rad reagieren nur, wenn die Webansicht den Fokus hat.
                if (webReady) web.Focus();
                // Picks up folder changes made while the window was inactive; Rescan returns at
                // once when nothing is open.
                Rescan();
            };
            // Saves the window position at every close, including closes triggered from the page.
            FormClosing += delegate { SaveWindowState(); };
        }

        // -----------------------------------------------------------------
        // Sprache und Texte
        // -----------------------------------------------------------------

        void UpdateLanguage()
        {
            // Read with "auto" as the default.
            string lang = settings.Get("lang", "auto");
            langCode = lang == "auto"
                ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                : lang;
            // The old language's texts no longer match, so Txt falls back to English until the
            // page sends new ones.
            texts.Clear();
        }

        /// <summary>Übersetzter Text der angegebenen Sprache oder ersatzweise der englische.</summary>
        string Txt(string key, string fallback) { string v; return texts.TryGetValue(key, out v) && v.Length > 0 ? v : fallback; }

        /// <summary>Deutscher Text bei deutscher Oberflächensprache, sonst der englische.</summary>
        string L(string de, string en) { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? de : en; }

        /// <summary>
        /// Builds the viewer URL, for example viewerUrl + "?r=3#de;" plus the three-part assembly
        /// version (major.minor.build) on the third call with German selected.
        /// </summary>
        string ViewerAddress()
        {
            // Increments before use, so no two navigations share the same query.
            string cachebuster = "r=" + (++reloads);
            string version = typeof(MainForm).Assembly.GetName().Version.ToString(3);
            return viewerUrl + "?" + cachebuster + "#" + langCode + ";" + version;
        }

        // -----------------------------------------------------------------
        // WebView2-Start
        // -----------------------------------------------------------------

        async Task InitWebViewAsync()
        {
            // Creates the WebView2 environment with its user data in dataDir\WebView2, locks down
            // browser features, wires the events and loads the viewer page. On failure it shows a
            // message and closes the form.
            try
            {
                // The user data folder lies inside dataDir, so dataDir is created first.
                Directory.CreateDirectory(dataDir);
                // Lets videos start playing without a click inside the page.
                var opts = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "WebView2"), opts);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Missing runtime: asks whether to open the download page, then closes in either
                // case.
                if (MessageBox.Show(this, L(
                        "PicView benötigt die Microsoft Edge WebView2-Laufzeit, die auf diesem Computer fehlt.\n\nSoll die Download-Seite von Microsoft geöffnet werden?",
                        "PicView needs the Microsoft Edge WebView2 Runtime, which is missing on this computer.\n\nOpen Microsoft's download page?"),
                        TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    OpenExternal(WebView2DownloadUrl);
                Close();
                return;
            }
            catch (Exception ex)
            {
                // Any other start failure shows the exception message and closes.
                MessageBox.Show(this, L("Die Anzeige konnte nicht gestartet werden:\n\n", "The viewer could not be started:\n\n") + ex.Message,
                    TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var core = web.CoreWebView2;
            CoreWebView2Settings s = core.Settings;
            // Turns off browser menus, tools, zoom, swipe, autofill and the error page; with
            // accelerator keys off, browser shortcuts do not fire and key presses reach the page.
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.IsReputationCheckingRequired = false;

            core.WebMessageReceived += OnWebMessage;
            // Every request to the virtual origin, of any resource type, is routed to
            // OnResourceRequested.
            core.AddWebResourceRequestedFilter(VirtualOrigin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnResourceRequested;
            // Marking every new-window request as handled means no popup window is ever opened.
            core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e)
            {
                string u = e.Uri.Split('#')[0].Split('?')[0];
                if (!u.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                    !u.EndsWith("/web/viewer.html", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            // Refocuses after every navigation, so keys and the wheel go to the page.
            core.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs e) { web.Focus(); };
            // Only a renderer that exited or hangs triggers a reload; BeginInvoke runs
            // ReloadViewer on the UI thread.
            core.ProcessFailed += delegate(object o, CoreWebView2ProcessFailedEventArgs e)
            {
                // Beendete oder hängende Anzeige neu aufbauen.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    BeginInvoke(new Action(ReloadViewer));
            };

            // First load; the page then sends "ready", which delivers settings and the first file.
            core.Navigate(ViewerAddress());
        }

        /// <summary>
        /// Does nothing before the core exists. It clears webReady so Post discards messages until
        /// the reloaded page sends "ready", which replays settings and the current file.
        /// </summary>
        void ReloadViewer()
        {
            if (web.CoreWebView2 == null) return;
            webReady = false;
            try { web.CoreWebView2.Navigate(ViewerAddress()); }
            catch { /* die Ansicht kommt beim nächsten Anlauf */ }
        }

        /// <summary>
        /// Sends a JSON message to the page; when the page is not ready, or posting throws, the
        /// message is lost without notice.
        /// </summary>
        void Post(string json)
        {
            if (!webReady || web.CoreWebView2 == null) return;
            try { web.CoreWebView2.PostWebMessageAsJson(json); } catch { }
        }

        // -----------------------------------------------------------------
        // Nachrichten aus der Weboberfläche
        // -----------------------------------------------------------------

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            // Messages that are not strings make this call throw and are ignored.
            try { msg = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (string.IsNullOrEmpty(msg)) return;

            // A dropped file arrives as a CoreWebView2File in AdditionalObjects; only the first
            // one is opened.
            if (msg == "drop")
            {
                string dropped = null;
                foreach (object o in e.AdditionalObjects)
                {
                    var f = o as CoreWebView2File;
                    if (f != null) { dropped = f.Path; break; }
                }
                // BeginInvoke runs the handling after the event callback has returned.
                if (dropped != null) BeginInvoke(new Action(delegate { OpenPath(dropped); }));
                return;
            }
            // Every other message is handled the same way, deferred onto the UI thread.
            BeginInvoke(new Action(delegate { HandleCommand(msg); }));
        }

        /// <summary>
        /// Handles page commands: prefixed messages (nav:, set:, text:) first, then exact command
        /// words. Unknown messages are ignored.
        /// </summary>
        void HandleCommand(string msg)
        {
            // Queued through BeginInvoke, so the call can arrive after the form has closed.
            if (IsDisposed) return;

            if (msg.StartsWith("nav:", StringComparison.Ordinal))
            {
                // "nav:-1" steps back by one; "nav:5:wrap" moves five ahead and wraps even when
                // the wrap setting is off. The prefix guarantees a[1] exists.
                string[] a = msg.Split(':');
                int delta;
                if (int.TryParse(a[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out delta))
                    Step(delta, a.Length > 2 && a[2] == "wrap");
                return;
            }
            if (msg.StartsWith("set:", StringComparison.Ordinal))
            {
                // "set:sort=date" gives eq = 8, key "sort" and value "date"; eq > 4 rejects an
                // empty key. ApplySetting runs only when settings.Set returns true.
                int eq = msg.IndexOf('=');
                if (eq > 4)
                {
                    string key = msg.Substring(4, eq - 4);
                    string val = msg.Substring(eq + 1);
                    if (settings.Set(key, val)) ApplySetting(key);
                }
                return;
            }
            if (msg.StartsWith("text:", StringComparison.Ordinal))
            {
                int eq2 = msg.IndexOf('=');
                // Same scheme for texts, key after "text:"; messages of 400 characters or more are
                // ignored.
                if (eq2 > 5 && msg.Length < 400) texts[msg.Substring(5, eq2 - 5)] = msg.Substring(eq2 + 1);
                return;
            }

            switch (msg)
            {
                case "ready":
                    // Settings and fullscreen state go out first. Then a pending start path opens
                    // (cleared before OpenPath), an open list is shown again after a reload, or
                    // the welcome screen appears.
                    webReady = true;
                    web.Focus();
                    Post("{\"type\":\"settings\",\"values\":" + settings.ToJson() +
                         ",\"fullscreen\":" + (fullscreen ? "true" : "false") + "}");
                    if (startPath != null) { string p = startPath; startPath = null; OpenPath(p); }
                    else if (files.Count > 0) ShowCurrent();
                    else Post("{\"type\":\"welcome\"}");
                    break;
                case "first":
                    // Direction 1: if the first file is gone, GoTo moves forward to the next one
                    // that exists.
                    GoTo(0, 1);
                    break;
                case "last":
                    // Direction -1 searches backwards from the last file.
                    GoTo(files.Count - 1, -1);
                    break;
                case "random":
                    if (files.Count > 1)
                    {
                        // Draws among count-1 slots and shifts the slots at or after index up by
                        // one, so the current file is never picked: count 5, index 2 gives r in
                        // 0..3; r = 2 becomes 3, r = 1 stays 1.
                        int r = random.Next(files.Count - 1);
                        GoTo(r >= index ? r + 1 : r, 1);
                    }
                    break;
                case "reload":
                    if (files.Count > 0) ShowCurrent();
                    break;
                case "open":
                    ShowOpenDialog();
                    break;
                case "fullscreen":
                    ToggleFullscreen();
                    break;
                case "escape":
                    // Escape leaves fullscreen first and closes the window only when it is not
                    // fullscreen.
                    if (fullscreen) ToggleFullscreen(); else Close();
                    break;
                case "close":
                    Close();
                    break;
                case "delete":
                    DeleteCurrent();
                    break;
                case "reveal":
                    // Explorer opens the folder with the file selected.
                    WithCurrent(delegate(string p) { Process.Start("explorer.exe", "/select,\"" + p + "\""); });
                    break;
                case "openwith":
                    WithCurrent(delegate(string p) { Process.Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + p); });
                    break;
                case "props":
                    WithCurrent(ShowProperties);
                    break;
                case "copyfile":
                    WithCurrent(delegate(string p)
                    {
                        // Puts the one path on the clipboard as a file drop.
                        var dropList = new StringCollection();
                        dropList.Add(p);
                        Clipboard.SetFileDropList(dropList);
                    });
                    break;
                case "copypath":
                    WithCurrent(delegate(string p) { Clipboard.SetText(p); });
                    break;
                case "reset":
                    // Returns to defaults: TopMost matches the default false, the language is
                    // recomputed, the page reloads and the folder is rescanned with default scan
                    // options.
                    settings.Reset();
                    TopMost = false;
                    UpdateLanguage();
                    ReloadViewer();
                    Rescan();
                    break;
                case "link:web": OpenExternal(WebsiteUrl); break;
                case "link:home": OpenExternal(HomepageUrl); break;
                case "link:donate": OpenExternal(DonateUrl); break;
            }
        }

        /// <summary>
        /// Applies a setting that was just stored. Scan options trigger a rescan, a language change
        /// reloads the page because langCode sits in the URL fragment, and other keys need no
        /// action here.
        /// </summary>
        void ApplySetting(string key)
        {
            switch (key)
            {
                case "topmost":
                    TopMost = settings.On("topmost", false);
                    break;
                case "sort":
                case "sortDesc":
                case "recursive":
                case "includeVideos":
                    Rescan();
                    break;
                case "lang":
                    UpdateLanguage();
                    ReloadViewer();
                    break;
            }
        }

        void WithCurrent(Action<string> action)
        {
            // With an empty list nothing happens; exceptions from the action, such as a failed
            // process start, are swallowed.
            if (files.Count == 0) return;
            try { action(files[index]); }
            catch { }
        }

        static void OpenExternal(string url)
        {
            // Shell execution opens the URL in its default handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* kein Browser verfügbar */ }
        }

        /// <summary>
        /// Called by the single-instance listener, possibly off the UI thread. BeginInvoke marshals
        /// the work and throws once the handle is gone, which the catch absorbs.
        /// </summary>
        void OnOtherInstance(string path)
        {
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed) return;
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Before the page is ready, the path waits in startPath for the "ready"
                        // command.
                        if (webReady) OpenPath(path); else startPath = path;
                    }
                    // A minimized window is restored before it is activated and brought to the
                    // front.
                    if (WindowState == FormWindowState.Minimized) ShowWindow(Handle, SW_RESTORE);
                    Activate();
                    SetForegroundWindow(Handle);
                    web.Focus();
                }));
            }
            catch { /* Oberfläche wird gerade geschlossen */ }
        }

        // -----------------------------------------------------------------
        // Daten über virtuelle Adressen
        // -----------------------------------------------------------------

        async void OnResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The response is set after an await, so a deferral holds the request open; the
            // finally block always completes it.
            var deferral = e.GetDeferral();
            CoreWebView2Environment env = web.CoreWebView2.Environment;
            try
            {
                Uri uri;
                // A URL that cannot be parsed gets 404.
                try { uri = new Uri(e.Request.Uri); }
                catch { e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", Cors); return; }

                // The path segment selects the data kind: ".../loop?p=…" gives "loop".
                string mode = uri.AbsolutePath.Trim('/');
                string path = QueryValue(uri, "p");
                // Only files in the open folder or its subfolders are served; a missing p value or
                // any other path gets 404.
                if (!InCurrentFolder(path))
                {
                    e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
                    return;
                }

                byte[] data = null;
                string mime = null;
                // Reading and decoding run on the thread pool, off the UI thread.
                await Task.Run(delegate
                {
                    switch (mode)
                    {
                        case "loop": data = LoopPatcher.GetPatched(path, out mime); break;
                        case "raw": data = File.ReadAllBytes(path); mime = LoopPatcher.SniffMime(path); break;
                        case "motion": data = MotionPhoto.Extract(path); mime = "video/mp4"; break;
                        // "wic" and any unknown kind are decoded through Media.DecodeWithWic.
                        default: data = Media.DecodeWithWic(path, out mime); break;
                    }
                });
                // no-store keeps WebView2 from reusing old bytes; the CORS header lets the
                // file-origin page read the response from the virtual origin.
                e.Response = env.CreateWebResourceResponse(new MemoryStream(data), 200, "OK",
                    "Content-Type: " + mime + "\r\nCache-Control: no-store\r\n" + Cors);
            }
            catch
            {
                // Any failure, including in the decoders, becomes 404; creating that response can
                // fail too, hence the inner try.
                try { e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", Cors); }
                catch { }
            }
            finally { deferral.Complete(); }
        }

        /// <summary>
        /// CORS header sent with every response of the virtual origin.
        /// </summary>
        const string Cors = "Access-Control-Allow-Origin: *";

        /// <summary>
        /// Compares the file's folder with currentDir case-insensitively. With currentDir C:\Pics,
        /// C:\Pics\2020\a.jpg passes through the backslash prefix, while C:\Pictures\a.jpg fails
        /// both tests. At a drive root, "C:\" trims to "C:" on both sides.
        /// </summary>
        bool InCurrentFolder(string path)
        {
            if (path == null || currentDir == null) return false;
            char sep = Path.DirectorySeparatorChar;
            string dir = (Path.GetDirectoryName(path) ?? "").TrimEnd(sep);
            string cur = currentDir.TrimEnd(sep);
            return dir.Equals(cur, StringComparison.OrdinalIgnoreCase) ||
                   dir.StartsWith(cur + sep, StringComparison.OrdinalIgnoreCase);
        }

        static string QueryValue(Uri uri, string key)
        {
            // Returns the first pair whose key matches exactly, unescaped: "?p=C%3A%5Ca.jpg&t=5"
            // with key "p" gives "C:\a.jpg". Pairs without '=' or with an empty key are skipped,
            // and null means absent.
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                int i = pair.IndexOf('=');
                if (i > 0 && pair.Substring(0, i) == key)
                    return Uri.UnescapeDataString(pair.Substring(i + 1));
            }
            return null;
        }

        /// <summary>Virtuelle Adresse für eine Datenart; der Zeitstempel hält WebView2s Zwischenspeicher sauber.</summary>
        static string VirtualUrl(string mode, string path)
        {
            // Rewriting the file changes the tick count and so the URL; an unreadable time leaves
            // t=0.
            long stamp = 0;
            try { stamp = File.GetLastWriteTimeUtc(path).Ticks; } catch { }
            return VirtualOrigin + mode + "?p=" + Uri.EscapeDataString(path) + "&t=" + stamp;
        }

        // -----------------------------------------------------------------
        // Dateien, Ordner, Start
        // -----------------------------------------------------------------

        sealed class Source
        {
            /// <summary>
            /// Primary address the page loads.
            /// </summary>
            public string Url;
            /// <summary>
            /// WIC-decoded address for the page to use when the primary one fails; null for videos
            /// and WIC-only formats.
            /// </summary>
            public string Fallback;
            /// <summary>
            /// Unchanged file bytes through the virtual origin; set only for animated files.
            /// </summary>
            public string Raw;
            /// <summary>
            /// "image" or "video".
            /// </summary>
            public string Kind = "image";
        }

        /// <summary>Das, was die Oberfläche für eine Datei laden soll.</summary>
        static Source Resolve(string path)
        {
            // Videos get a direct file URL. WIC-only formats get the wic address and no fallback.
            // Other files are probed only if animatable: they get the loop address when patching
            // is needed and the direct file URL otherwise, always with a wic fallback.
            string ext = Path.GetExtension(path);
            var s = new Source();
            if (Media.Video.Contains(ext)) { s.Kind = "video"; s.Url = Media.FileUrl(path); return s; }
            if (Media.Wic.Contains(ext))
            {
                s.Url = VirtualUrl("wic", path);
                return s;
            }
            // Non-animatable files skip the probe and use a default Info.
            LoopPatcher.Info info = Media.Animatable.Contains(ext) ? LoopPatcher.Probe(path) : new LoopPatcher.Info();
            s.Url = info.NeedsPatch ? VirtualUrl("loop", path) : Media.FileUrl(path);
            s.Fallback = VirtualUrl("wic", path);
            if (info.Animated) s.Raw = VirtualUrl("raw", path);
            return s;
        }

        Media.ScanOptions ScanOptions()
        {
            // Defaults when unset: not recursive, videos included, sorted by name, ascending.
            return new Media.ScanOptions
            {
                Recursive = settings.On("recursive", false),
                IncludeVideos = settings.On("includeVideos", true),
                Sort = settings.Get("sort", "name"),
                Descending = settings.On("sortDesc", false)
            };
        }

        /// <summary>
        /// Opens a folder or a file. A folder is scanned synchronously and shown from its first
        /// entry. A file is shown alone at once, and Rescan then fills in its folder and finds its
        /// position. A path that does not exist keeps the current view.
        /// </summary>
        void OpenPath(string path)
        {
            try { path = Path.GetFullPath(path); }
            catch { return; }

            // Makes any running rescan of the previous folder discard its result.
            scanVersion++;
            if (Directory.Exists(path))
            {
                // Trimmed so InCurrentFolder compares like with like; a drive root keeps its
                // backslash, as "C:" alone names the current folder on that drive.
                currentDir = path.Length > Path.GetPathRoot(path).Length ? path.TrimEnd('\\') : path;
                files = Media.ScanFolder(path, ScanOptions());
                index = 0;
                if (files.Count > 0) ShowCurrent(); else ShowWelcome();
                return;
            }
            if (!File.Exists(path))
            {
                // The welcome screen appears only when nothing is open yet.
                if (files.Count == 0) ShowWelcome();
                return;
            }
            currentDir = Path.GetDirectoryName(path);
            files = new List<string> { path };
            index = 0;
            ShowCurrent();
            Rescan();
        }

        void ShowWelcome()
        {
            // The new sequence makes a pending motion result for the previous file stale.
            showSeq++;
            Text = TITLE;
            Post("{\"type\":\"welcome\"}");
        }

        /// <summary>Den geöffneten Ordner im Hintergrund erneut einlesen.</summary>
        void Rescan()
        {
            // Scans the open folder on the thread pool and applies the result on the UI thread,
            // keeping the displayed file selected. Nothing happens without a folder or with an
            // empty list.
            if (currentDir == null || files.Count == 0) return;
            // Folder, current file and options are captured now, so later changes cannot mix into
            // this scan.
            int version = ++scanVersion;
            string dir = currentDir;
            string current = files[index];
            Media.ScanOptions options = ScanOptions();
            scanPending = true;
            Task.Run(delegate { return Media.ScanFolder(dir, options); })
                .ContinueWith(delegate(Task<List<string>> t)
                {
                    // A stale scan returns before clearing scanPending, leaving the flag to the
                    // newer scan.
                    if (IsDisposed || version != scanVersion) return;
                    scanPending = false;
                    // A failed scan keeps the old list.
                    if (t.IsFaulted) return;
                    List<string> list = t.Result;
                    int i = list.FindIndex(delegate(string f) { return string.Equals(f, current, StringComparison.OrdinalIgnoreCase); });
                    if (i < 0)
                    {
                        // Die angezeigte Datei fehlt in der neuen Liste; sie bleibt trotzdem darin.
                        list.Add(current);
                        Media.Sort(list, options);
                        i = list.FindIndex(delegate(string f) { return string.Equals(f, current, StringComparison.OrdinalIgnoreCase); });
                    }
                    files = list;
                    index = i;
                    UpdateTitle();
                    // A meta message updates index, count and preloads without reloading the
                    // image, tagged with the current showSeq.
                    Post("{\"type\":\"meta\",\"seq\":" + showSeq + ",\"index\":" + index + ",\"count\":" + files.Count +
                         ",\"preload\":" + PreloadJson() + "}");
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ShowOpenDialog()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = Txt("hOpen", "Open image");
                // Filter string "media label|patterns|all label|*.*" gives two entries, media
                // first.
                dlg.Filter = Txt("hMedia", "Images and videos") + "|" + Media.OpenDialogPattern() +
                             "|" + Txt("hAll", "All files") + "|*.*";
                if (currentDir != null && Directory.Exists(currentDir)) dlg.InitialDirectory = currentDir;
                if (dlg.ShowDialog(this) == DialogResult.OK) OpenPath(dlg.FileName);
            }
            // The modal dialog took the focus, so it is handed back to the page.
            web.Focus();
        }

        /// <summary>
        /// Removes the current file from the list and shows the next one before sending the file to
        /// the Recycle Bin. Deleting index 2 of 3 leaves count 2 and index 1.
        /// </summary>
        async void DeleteCurrent()
        {
            if (files.Count == 0) return;
            string path = files[index];
            if (settings.On("confirmDelete", true))
            {
                var result = MessageBox.Show(this,
                    Txt("hDelAsk", "Move “{0}” to the Recycle Bin?").Replace("{0}", Path.GetFileName(path)),
                    TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                web.Focus();
                if (result != DialogResult.Yes) return;
            }
            // A running rescan would still list the deleted path, so its result is invalidated.
            scanVersion++;
            files.RemoveAt(index);
            if (index >= files.Count) index = Math.Max(0, files.Count - 1);
            if (files.Count > 0) ShowCurrent(); else ShowWelcome();

            // Einen Augenblick warten, bis die Ansicht ihre Verbindung zur Datei gelöst hat.
            await Task.Delay(350);
            // UIOption.OnlyErrorDialogs shows shell dialogs only for errors; exceptions are
            // reported in a message box, and the Rescan below brings the list back in line with
            // the disk.
            try { FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
            catch (Exception ex)
            {
                MessageBox.Show(this, Txt("hDelFail", "The file could not be deleted:") + "\n\n" + ex.Message,
                    TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                web.Focus();
            }
            Rescan();
        }

        /// <summary>
        /// ShellExecuteEx with the "properties" verb and SEE_MASK_INVOKEIDLIST opens the Explorer
        /// properties dialog owned by this window; cbSize must equal the struct size. The return
        /// value is not checked.
        /// </summary>
        void ShowProperties(string path)
        {
            var info = new SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(info);
            info.fMask = SEE_MASK_INVOKEIDLIST;
            info.hwnd = Handle;
            info.lpVerb = "properties";
            info.lpFile = path;
            info.nShow = SW_SHOW;
            ShellExecuteEx(ref info);
        }

        // -----------------------------------------------------------------
        // Anzeige des aktuellen Bildes
        // -----------------------------------------------------------------

        void Step(int delta, bool alwaysWrap)
        {
            // Moves by delta. Inside the range it goes straight to GoTo. Past an end without
            // forced or configured wrap, it only posts "edge" (end true when moving forward). With
            // wrap: count 5, index 4, delta 3 gives 7, which becomes 2; index 1, delta -7 gives
            // -6, which becomes 4.
            int count = files.Count;
            if (count == 0 || delta == 0) return;
            int target = index + delta;
            if (target < 0 || target >= count)
            {
                if (!alwaysWrap && !settings.On("wrap", true))
                {
                    Post("{\"type\":\"edge\",\"end\":" + (delta > 0 ? "true" : "false") + "}");
                    return;
                }
                target = ((target % count) + count) % count;
            }
            // Only the sign of delta is passed on, so missing files are skipped in the direction
            // of travel.
            GoTo(target, delta > 0 ? 1 : -1);
        }

        /// <summary>Springt zur Datei; fehlt sie (gelöscht), geht es in Blätterrichtung zur nächsten.</summary>
        void GoTo(int target, int dir)
        {
            // Normalizes the target and tries at most count positions, showing the first that
            // still exists on disk. For files 0..3, target 2 missing and dir -1, it shows 1. If
            // none exist, nothing changes.
            int count = files.Count;
            if (count == 0) return;
            int i = ((target % count) + count) % count;
            for (int tries = 0; tries < count; tries++)
            {
                if (File.Exists(files[i]))
                {
                    index = i;
                    ShowCurrent();
                    // The pending scan would reset index to the file it captured, so it is
                    // restarted around the new file.
                    if (scanPending) Rescan();
                    return;
                }
                i = ((i + dir) % count + count) % count;
            }
        }

        /// <summary>
        /// Sends a "show" message for files[index] under a new sequence number, with size and date
        /// in the current culture's short format. Non-animated images with a motion-capable
        /// extension are then probed for an embedded or sibling video.
        /// </summary>
        void ShowCurrent()
        {
            if (files.Count == 0) return;
            string path = files[index];
            int seq = ++showSeq;
            Source src = Resolve(path);

            // A file that vanished still gets a message, with size 0 and an empty date.
            long bytes = 0;
            string date = "";
            try
            {
                var fi = new FileInfo(path);
                bytes = fi.Length;
                date = fi.LastWriteTime.ToString("g", CultureInfo.CurrentCulture);
            }
            catch { /* Datei gerade verschwunden */ }
            UpdateTitle();

            // Animated files (Raw set) and videos are never probed.
            bool probeMotion = src.Kind == "image" && src.Raw == null && Media.MotionCapable.Contains(Path.GetExtension(path));

            var sb = new StringBuilder(640);
            sb.Append("{\"type\":\"show\"");
            sb.Append(",\"seq\":").Append(seq);
            sb.Append(",\"kind\":").Append(Json(src.Kind));
            sb.Append(",\"url\":").Append(Json(src.Url));
            sb.Append(",\"fallback\":").Append(src.Fallback != null ? Json(src.Fallback) : "null");
            sb.Append(",\"raw\":").Append(src.Raw != null ? Json(src.Raw) : "null");
            sb.Append(",\"name\":").Append(Json(Path.GetFileName(path)));
            sb.Append(",\"index\":").Append(index);
            sb.Append(",\"count\":").Append(files.Count);
            sb.Append(",\"bytes\":").Append(bytes.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"date\":").Append(Json(date));
            sb.Append(",\"probe\":").Append(probeMotion ? "true" : "false");
            sb.Append(",\"preload\":").Append(PreloadJson());
            sb.Append('}');
            Post(sb.ToString());

            if (probeMotion)
            {
                Task.Run(delegate { return MotionPhoto.Probe(path); })
                    .ContinueWith(delegate(Task<MotionPhoto.Result> t)
                    {
                        // Any show or welcome after this one changed showSeq, and then the result
                        // is dropped.
                        if (IsDisposed || seq != showSeq) return;   // längst ist ein anderes Bild zu sehen
                        if (t.IsFaulted || t.Result == null)
                        {
                            // A null url tells the page that this file has no motion video.
                            Post("{\"type\":\"motion\",\"seq\":" + seq + ",\"url\":null}");
                            return;
                        }
                        MotionPhoto.Result r = t.Result;
                        // A sibling video loads by file URL (blob false); an embedded one is
                        // extracted through the motion address (blob true).
                        string url = r.SiblingPath != null ? Media.FileUrl(r.SiblingPath) : VirtualUrl("motion", path);
                        Post("{\"type\":\"motion\",\"seq\":" + seq + ",\"url\":" + Json(url) +
                             ",\"blob\":" + (r.SiblingPath == null ? "true" : "false") + "}");
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>Nachbarbilder vorladen: nur Bilder mit reinen Dateiadressen.</summary>
        string PreloadJson()
        {
            // Collects the next and the previous neighbor, in that order. With two files both
            // neighbors are the same file, so -1 is skipped: count 2, index 0 yields only position
            // 1. Only non-animated images with plain file URLs are kept; a neighbor that throws is
            // left out. The result is "[]" or a JSON array of URLs.
            var sb = new StringBuilder("[");
            int count = files.Count;
            if (count > 1)
            {
                foreach (int d in new[] { 1, -1 })
                {
                    int pos = ((index + d) % count + count) % count;
                    if (pos == index || (d == -1 && count == 2)) continue;
                    try
                    {
                        Source s = Resolve(files[pos]);
                        if (s.Kind != "image" || s.Raw != null || !s.Url.StartsWith("file:", StringComparison.Ordinal)) continue;
                        if (sb.Length > 1) sb.Append(',');
                        sb.Append(Json(s.Url));
                    }
                    catch { }
                }
            }
            return sb.Append(']').ToString();
        }

        void UpdateTitle()
        {
            // Example: "b.jpg  (3/12) – PicView", or "b.jpg – PicView" for a single file.
            if (files.Count == 0) { Text = TITLE; return; }
            string name = Path.GetFileName(files[index]);
            Text = files.Count > 1 ? name + "  (" + (index + 1) + "/" + files.Count + ") – " + TITLE : name + " – " + TITLE;
        }

        // -----------------------------------------------------------------
        // JSON-Zeichenketten für Ausgabe, Vollbild- und Fensterverwaltung
        // -----------------------------------------------------------------

        static string Json(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == 0x2028 || c == 0x2029 || char.IsSurrogate(c))
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Entering fullscreen remembers the state (minimized counts as normal) and the normal
        /// bounds, then covers the whole monitor including the taskbar area. Leaving restores the
        /// border, then the bounds, then the state, so a maximized window returns maximized.
        /// </summary>
        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                restoreState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
                // When maximized, RestoreBounds holds the normal-size rectangle.
                restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Rectangle full = Screen.FromControl(this).Bounds;
                fullscreen = true;
                FormBorderStyle = FormBorderStyle.None;
                // The window is set to Normal first so the full-screen bounds apply to the visible
                // window, not to its restore size.
                WindowState = FormWindowState.Normal;
                Bounds = full;
            }
            else
            {
                fullscreen = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = restoreBounds;
                WindowState = restoreState;
            }
            // The page is told the new state in both directions.
            Post("{\"type\":\"fullscreen\",\"on\":" + (fullscreen ? "true" : "false") + "}");
            web.Focus();
        }

        // -----------------------------------------------------------------
        // Fensterlage merken
        //
        // Zeile aus fünf Feldern: maximiert;links;oben;Breite;Höhe.
        // -----------------------------------------------------------------

        string WindowStateFile { get { return Path.Combine(dataDir, "window.txt"); } }

        /// <summary>
        /// Defaults to the middle three quarters of the primary working area, maximized: a
        /// 1920×1040 area gives 240,130 and 1440×780. A saved line such as "0;100;80;1200;800"
        /// replaces them. Bounds smaller than MinimumSize or off-screen are rejected, but the saved
        /// maximized flag still applies; a parse error keeps all defaults.
        /// </summary>
        void LoadWindowState()
        {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Rectangle bounds = new Rectangle(
                work.X + work.Width / 8, work.Y + work.Height / 8, work.Width * 3 / 4, work.Height * 3 / 4);
            bool maximized = true;
            try
            {
                if (settings.On("rememberWindow", true) && File.Exists(WindowStateFile))
                {
                    string[] f = File.ReadAllText(WindowStateFile).Trim().Split(';');
                    if (f.Length == 5)
                    {
                        var b = new Rectangle(
                            int.Parse(f[1], CultureInfo.InvariantCulture),
                            int.Parse(f[2], CultureInfo.InvariantCulture),
                            int.Parse(f[3], CultureInfo.InvariantCulture),
                            int.Parse(f[4], CultureInfo.InvariantCulture));
                        maximized = f[0] == "1";
                        if (b.Width >= MinimumSize.Width && b.Height >= MinimumSize.Height && IsOnScreen(b)) bounds = b;
                    }
                }
            }
            catch { }
            // Manual start position keeps Windows from overriding the bounds set here.
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            if (maximized) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// A rectangle counts as visible if it overlaps some screen's working area by at least
        /// 120×80 pixels.
        /// </summary>
        static bool IsOnScreen(Rectangle r)
        {
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle overlap = Rectangle.Intersect(s.WorkingArea, r);
                if (overlap.Width >= 120 && overlap.Height >= 80) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes "maximized;left;top;width;height" with invariant numbers. In fullscreen it stores
        /// the state from before fullscreen. Otherwise it stores the normal-size bounds, using
        /// RestoreBounds when the window is maximized or minimized. Bounds below MinimumSize are
        /// not written, and errors are ignored.
        /// </summary>
        void SaveWindowState()
        {
            if (!settings.On("rememberWindow", true)) return;
            try
            {
                FormWindowState state = fullscreen ? restoreState : WindowState;
                Rectangle b = fullscreen ? restoreBounds : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                if (b.Width < MinimumSize.Width || b.Height < MinimumSize.Height) return;
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(WindowStateFile, string.Join(";", new[] {
                    state == FormWindowState.Maximized ? "1" : "0",
                    b.X.ToString(CultureInfo.InvariantCulture), b.Y.ToString(CultureInfo.InvariantCulture),
                    b.Width.ToString(CultureInfo.InvariantCulture), b.Height.ToString(CultureInfo.InvariantCulture) }));
            }
            catch { }
        }

        #region Windows-API

        /// <summary>
        /// Field order must match the native SHELLEXECUTEINFO; Unicode marshals the strings as
        /// UTF-16 for ShellExecuteEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        /// <summary>
        /// Windows flag for ShellExecuteEx that allows context-menu verbs such as "properties".
        /// </summary>
        const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;
        /// <summary>
        /// ShowWindow commands: show, and restore from minimized.
        /// </summary>
        const int SW_SHOW = 5;
        const int SW_RESTORE = 9;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr handle, int command);

        #endregion
    }
}
