/*
 * Draws a usage meter in a borderless, always-available window. It reads a JSON usage file and a
 * folder of per-session context files, draws them as a horizontal strip, standing bars or one
 * rotating ring, and shows tray balloons when thresholds are crossed, windows reset or the pace
 * would exhaust a limit. A one-second DispatcherTimer calls Refresh, which is Draw followed by
 * SizeToFit, on every tick and ReadSessions on every third tick. A 250 ms timer pulses the
 * elements in blinkTargets, and a third timer runs the optional update check. RenderUsage always
 * runs first and fills usageGauges and usageWidth for the session and compact renderers. The
 * dictionaries keyed by kind or session id remember what has already been announced, and the
 * silent flag mutes balloons while that memory is primed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Path = System.IO.Path;

namespace AIUsageMeter
{
    public class Strip : Window
    {
        /// <summary>
        /// Static initializers run in textual order, so this must stay above DataFile and
        /// ContextDir; both combine it with Program.DemoDir, and Path.Combine would get null here
        /// if it came later. The settings file always lives in this folder, even when DemoDir
        /// redirects the data.
        /// </summary>
        static readonly string ClaudeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
        static readonly string DataFile = Path.Combine(Program.DemoDir ?? ClaudeDir, "usage-meter.json");
        static readonly string SettingsFile = Path.Combine(ClaudeDir, "usage-meter-settings.json");
        /// <summary>
        /// Autostart has no setting of its own: IsAutostart only checks whether this shortcut
        /// exists in the per-user Startup folder, and SetAutostart creates or deletes it.
        /// </summary>
        static readonly string StartupLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "AI Usage Meter.lnk");

        /// <summary>
        /// Short captions for the horizontal strip, keyed by the "kind" of each usage window. A
        /// kind that is not listed is shown by its raw kind string.
        /// </summary>
        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "five_hour", "5h" }, { "seven_day", "Week" }, { "spend_limit", "Spend" }
        };
        /// <summary>
        /// Names used in tooltips and balloons. An unlisted kind becomes its short label plus "
        /// limit".
        /// </summary>
        static readonly Dictionary<string, string> LongLabels = new Dictionary<string, string>
        {
            { "five_hour", "5-hour limit" }, { "seven_day", "Weekly limit" }, { "spend_limit", "Spend limit" }
        };

        const string Dot = "· ";
        const string DefaultTip = "Right-click for menu";
        static readonly Brush Track = Hex("#3A3A3A");
        static readonly Brush Dim = Hex("#9A9A9A");
        static readonly Brush White = Hex("#EDEDED");
        static readonly string ContextDir = Path.Combine(Program.DemoDir ?? ClaudeDir, "usage-meter-context");
        static readonly Brush Yellow = Hex("#E3B341");
        /// <summary>
        /// Captions under the vertical bars and above the square ring. An unlisted kind falls back
        /// to its short label.
        /// </summary>
        static readonly Dictionary<string, string> GaugeTitles = new Dictionary<string, string>
        {
            { "five_hour", "Session" }, { "seven_day", "Week" }, { "spend_limit", "Spend" }
        };

        /// <summary>
        /// Every drawn element goes into this one panel, which is cleared and rebuilt on each
        /// Refresh.
        /// </summary>
        readonly StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
        readonly Border border;
        readonly Forms.NotifyIcon tray;
        /// <summary>
        /// The stored value is the threshold percentage itself (Warn1, Warn2 or 0), not a level
        /// index, so "level &gt; prev" only fires on an upward crossing. It is set back to 0 when a
        /// window has passed, which re-arms the warnings for the next window.
        /// </summary>
        readonly Dictionary<string, int> warned = new Dictionary<string, int>();   // limit level already notified
        /// <summary>
        /// Readings of percent used over time, per kind, for BurnRate. Each list belongs to the
        /// reset instant kept in historyWindow, and readings from two different windows are never
        /// mixed.
        /// </summary>
        readonly Dictionary<string, List<Reading>> history = new Dictionary<string, List<Reading>>();
        readonly Dictionary<string, DateTimeOffset> historyWindow = new Dictionary<string, DateTimeOffset>();
        /// <summary>
        /// Both hold the reset instant of the window for which the reset or burn-rate balloon has
        /// already been shown, so each balloon appears at most once per window.
        /// </summary>
        readonly Dictionary<string, DateTimeOffset> resetFired = new Dictionary<string, DateTimeOffset>();
        readonly Dictionary<string, DateTimeOffset> burnFired = new Dictionary<string, DateTimeOffset>();
        /// <summary>
        /// Bars and percentage texts that are dimmed to 0.6 opacity when the figures are stale.
        /// RenderUsage rebuilds this list on every draw.
        /// </summary>
        readonly List<UIElement> dimmable = new List<UIElement>();
        Settings settings;
        /// <summary>
        /// The last updatedAt value from the data file that was accepted. A reading enters the
        /// history only when updatedAt changes, so re-reading the same file every second adds no
        /// duplicates.
        /// </summary>
        DateTimeOffset? lastUpdatedAt;
        /// <summary>
        /// Minutes since the data file's updatedAt, or null when there is no time. RefreshNow reads
        /// it right after Refresh to decide whether to warn that the figures are old.
        /// </summary>
        double? ageMinutes;
        bool silent = true;   // no notifications while priming from the file
        bool placed;          // window position set on first render
        string updateVersion;             // set when a newer version exists, e.g. "1.7"
        string updatePage;                // where to send people for it
        /// <summary>
        /// The version for which the "available" balloon has already been shown, so the daily check
        /// does not repeat it.
        /// </summary>
        string notifiedUpdate = null;
        /// <summary>
        /// Text shown in the Settings dialog under the update checkbox. CheckForUpdate and
        /// ReadUpdateInfo overwrite it.
        /// </summary>
        string updateStatus = "Not checked yet";
        /// <summary>
        /// ReadSessions replaces this list wholesale and only adds sessions whose ToCompact has a
        /// value, so the render code can read ToCompact.Value without checks.
        /// </summary>
        List<SessionInfo> sessions = new List<SessionInfo>();
        readonly Dictionary<string, int> sessWarned = new Dictionary<string, int>();      // highest session level notified, per sessionId
        readonly Dictionary<string, DateTimeOffset> compactSeen = new Dictionary<string, DateTimeOffset>(); // last compactedAt seen, per sessionId
        /// <summary>
        /// Draw clears this list and the renderers refill it with the elements lit at the red
        /// level. ApplyBlink toggles their opacity.
        /// </summary>
        readonly List<UIElement> blinkTargets = new List<UIElement>();
        /// <summary>
        /// Filled by RenderUsage, one gauge per usage window. RenderCompact copies it to build the
        /// vertical or square view.
        /// </summary>
        readonly List<Gauge> usageGauges = new List<Gauge>();
        /// <summary>
        /// MinValue means "Show usage" is not active. While now is before this instant, the red
        /// session level does not hold the display.
        /// </summary>
        DateTimeOffset showUsageUntil = DateTimeOffset.MinValue;
        /// <summary>
        /// Desired width of the horizontal usage row, measured in Draw before the session view may
        /// replace it. RenderSession uses it as the row's MinWidth, and StretchBar uses it as the
        /// target width.
        /// </summary>
        double usageWidth;
        /// <summary>
        /// Counts one-second ticks, so session files are re-read only every third tick.
        /// </summary>
        int tick;

        public Strip()
        {
            // Settings must be loaded first, because Topmost below and the first Refresh both read
            // them.
            settings = LoadSettings();

            Title = "AI Usage Meter";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // With the default borderless, transparent style, only the border's own background and
            // the drawn elements are visible.
            Topmost = settings.AlwaysOnTop;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Manual;   // we measure the content ourselves
            ResizeMode = ResizeMode.NoResize;

            // Any border change made here is partly overwritten by Draw, which sets Padding again
            // for each layout.
            border = new Border
            {
                Background = Hex("#E61E1E1E"),          // ~90% black
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 5, 12, 5),
                BorderThickness = new Thickness(1),
                BorderBrush = Hex("#444444"),
                ToolTip = DefaultTip,
                Child = row
            };
            Content = border;

            // Window-level right-click menu: works on the bar AND the Session box (both child
            // elements of this border), so there is a visible, known-good way to reach every option.
            var ctx = new ContextMenu();
            // These entries mirror the tray menu below, so every action can be reached from either
            // the strip or the notification-area icon.
            ctx.Items.Add(Item("Refresh now", () => RefreshNow()));
            ctx.Items.Add(Item("Show usage (10 min)", () => ShowUsageForAWhile()));
            ctx.Items.Add(Item("Settings...", () => ShowSettings()));
            ctx.Items.Add(Item("Move to top centre", () => SnapTop()));
            ctx.Items.Add(Item("About", () => ShowAbout()));
            ctx.Items.Add(new Separator());
            ctx.Items.Add(Item("Close AI Usage Meter", () => Close()));
            border.ContextMenu = ctx;

            // The tray icon carries the menu and all balloons. The Closed handler further down
            // hides and disposes it.
            tray = new Forms.NotifyIcon
            {
                Visible = true,
                Text = "AI Usage Meter"
            };
            try
            {
                tray.Icon = Drawing.Icon.ExtractAssociatedIcon(Installer.ExePath);      // the robot, not a generic icon
            }
            catch
            {
                tray.Icon = Drawing.SystemIcons.Information;                            // still there if the file vanished
            }
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Refresh now", null, (s, e) => RefreshNow());
            menu.Items.Add("Show usage (10 min)", null, (s, e) => ShowUsageForAWhile());
            menu.Items.Add("Settings...", null, (s, e) => ShowSettings());
            // Unlike the strip's own menu, this one first shows and activates the window, so
            // snapping from the tray also brings the strip forward.
            menu.Items.Add("Move to top centre", null, (s, e) => { Show(); Activate(); SnapTop(); });
            menu.Items.Add("About", null, (s, e) => ShowAbout());
            menu.Items.Add("-");
            menu.Items.Add("Close AI Usage Meter", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => { Show(); Activate(); };

            // DragMove throws when the left button is no longer down by the time it runs, so the
            // exception is swallowed to keep a quick click from ending the program.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            // Placement waits for the first render, because ActualWidth is only known then.
            // PlaceSaved uses it for its reachability test and SnapTop uses it for centring. The
            // placed flag limits this to the first render only.
            ContentRendered += (s, e) =>
            {
                if (!placed)
                {
                    if (!PlaceSaved()) SnapTop();
                    placed = true;
                }
            };
            // The native window handle only exists from SourceInitialized on, so the message hook
            // that lifts the minimum size is attached here rather than in the constructor body.
            SourceInitialized += (s, e) =>
            {
                var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (src != null) src.AddHook(AllowSmallWindow);
            };
            Closed += (s, e) => { tray.Visible = false; tray.Dispose(); };

            // The first pass runs with silent still true: every level, reset and compaction
            // already on disk is recorded without a balloon, and only changes after start-up
            // notify.
            ReadSessions();
            Refresh();
            silent = false;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The tick counter is incremented before the modulus, so the first timed ReadSessions
            // happens on the third tick, about three seconds after the constructor's own read.
            timer.Tick += (s, e) => { if (++tick % 3 == 0) ReadSessions(); Refresh(); };
            timer.Start();

            // pulses the red level by toggling opacity - no storyboard
            var blinker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            blinker.Tick += (s, e) => ApplyBlink();
            blinker.Start();

            // A single timer serves both the first check and the daily checks: its first tick
            // comes after ten seconds, and that tick stretches the interval to 24 hours for every
            // later one.
            var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            updateTimer.Tick += (s, e) =>
            {
                updateTimer.Interval = TimeSpan.FromHours(24);      // first check soon after start, then daily
                CheckForUpdate(manual: false, done: null);
            };
            updateTimer.Start();
        }


        // Reads a small JSON file on a web server - whatever UpdateSource() in Program.cs is
        // set to - and decides whether a newer version is out. Everything off the Internet is
        // optional: no update source, or the Settings switch off, and this costs nothing.
        void CheckForUpdate(bool manual, Action done)
        {
            // Every path calls done exactly once: the early return, the completion handler and the
            // catch. The Settings dialog relies on this to re-enable its "Check now" button. A
            // manual check ignores the CheckUpdates setting, and an empty source always skips.
            string src = Program.UpdateSource();
            if (src.Length == 0 || (!manual && !settings.CheckUpdates)) { if (done != null) done(); return; }
            try
            {
                // The OR adds TLS 1.2 to the protocols already allowed instead of replacing them.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                var wc = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 };
                wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "AIUsageMeter/" + Program.Version;
                // WebClient's event-based pattern raises this event through the synchronization
                // context captured when the download started, here the dispatcher, so it can set
                // fields and call Refresh directly.
                wc.DownloadStringCompleted += (s, e) =>
                {
                    wc.Dispose();
                    if (e.Error != null) updateStatus = "Couldn't check for updates (" + e.Error.Message + ")";
                    else ReadUpdateInfo(e.Result, src);
                    // Refresh redraws the strip, so a newly found version shows up as the blue
                    // "update" text at once.
                    Refresh();
                    if (done != null) done();
                };
                // A malformed source address throws here rather than in the event, and the catch
                // below turns it into the status text.
                wc.DownloadStringAsync(new Uri(src));
            }
            catch (Exception ex)
            {
                updateStatus = "Couldn't check for updates (" + ex.Message + ")";
                if (done != null) done();
            }
        }

        /// <summary>
        /// Compares the "version" field of the downloaded JSON with Program.Version using
        /// System.Version. For example, a file saying 1.7 against a running 1.6 gives latest &gt;
        /// current and marks an update available. An equal or lower version clears any earlier
        /// offer.
        /// </summary>
        void ReadUpdateInfo(string json, string src)
        {
            try
            {
                Dictionary<string, object> obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object v, page;
                Version latest;
                // A missing or unparseable version returns before anything else changes, so a
                // previously found updateVersion and updatePage are kept.
                if (!obj.TryGetValue("version", out v) || !Version.TryParse(Convert.ToString(v), out latest)) { updateStatus = "Couldn't check for updates (unexpected answer)"; return; }
                string when = DateTime.Now.ToString("ddd HH:mm");
                if (latest <= Version.Parse(Program.Version))
                {
                    updateVersion = null; updatePage = null;
                    updateStatus = "Up to date (checked " + when + ")";
                    return;
                }
                string url = obj.TryGetValue("url", out page) ? Convert.ToString(page) : null;
                // Only follow a page on the source's own site; otherwise use the folder
                // the version file is hosted in.
                updatePage = SameSite(url, src) ? url : new Uri(new Uri(src), ".").ToString();
                updateVersion = Convert.ToString(v);
                updateStatus = "Version " + updateVersion + " is available (checked " + when + ")";
                // Each version causes one balloon during the program's run. Later daily checks
                // that find the same version only refresh the status text.
                if (notifiedUpdate != updateVersion)
                {
                    notifiedUpdate = updateVersion;
                    if (settings.Notify) Notify("AI Usage Meter", "Version " + updateVersion + " is available. Right-click the strip > Settings > Download update.", Forms.ToolTipIcon.Info);
                }
            }
            catch { updateStatus = "Couldn't check for updates (unexpected answer)"; }
        }

        /// <summary>
        /// Two addresses count as the same site when both parse as absolute URIs with the same
        /// scheme and host; the host comparison ignores case and ports are not compared. A null,
        /// relative or unparseable page yields false, which sends ReadUpdateInfo to the folder
        /// fallback.
        /// </summary>
        static bool SameSite(string page, string src)
        {
            Uri a, b;
            return Uri.TryCreate(page, UriKind.Absolute, out a) && Uri.TryCreate(src, UriKind.Absolute, out b)
                && a.Scheme == b.Scheme && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Process.Start on an address string hands it to the shell, which opens the default
        /// browser. Any failure is ignored and nothing is shown.
        /// </summary>
        void OpenUpdatePage()
        {
            if (updatePage == null) return;
            try { Process.Start(updatePage); } catch { }
        }
        /// <summary>
        /// Builds a new brush from a colour string in the #RRGGBB or #AARRGGBB forms that
        /// BrushConverter accepts. The border's "#E61E1E1E" carries an alpha byte of E6. Each call
        /// creates a separate brush, so the colour helpers return new objects on every redraw.
        /// </summary>
        static Brush Hex(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Wraps a WPF menu item so the menu can be built from plain actions, matching the tray
        /// menu's lambda style.
        /// </summary>
        static MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            return item;
        }

        /// <summary>
        /// Same layout as the Win32 POINT structure, two 32-bit integers, so it can be marshalled
        /// inside MinMaxInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Must keep the Win32 MINMAXINFO field order, because Marshal.PtrToStructure reads the
        /// fields sequentially from the message's lParam buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MinMaxInfo
        {
            public NativePoint Reserved;
            public NativePoint MaxSize;
            public NativePoint MaxPosition;
            public NativePoint MinTrackSize;
            public NativePoint MaxTrackSize;
        }

        /// <summary>
        /// Hooked into the window procedure. For WM_GETMINMAXINFO it copies the native structure
        /// out, lowers the minimum tracking size to 1 x 1, and writes it back into the same buffer.
        /// Marking the message handled stops WPF from re-imposing its own minimum. Without this,
        /// small sizes such as the 72 x 72 square would not be applied.
        /// </summary>
        static IntPtr AllowSmallWindow(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0024)  // WM_GETMINMAXINFO - sizes below the minimum track size are otherwise refused and ignored
            {
                var info = (MinMaxInfo)Marshal.PtrToStructure(lParam, typeof(MinMaxInfo));
                info.MinTrackSize.X = 1;
                info.MinTrackSize.Y = 1;
                Marshal.StructureToPtr(info, lParam, false);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Applies the saved position only if the strip stays reachable on the virtual screen,
        /// which spans all monitors. For example, with a screen from 0 to 1920 and a 400-pixel
        /// strip, x = -370 gives -370 + 400 = 30 &lt; 40 and is refused. A false return makes the
        /// caller fall back to SnapTop.
        /// </summary>
        bool PlaceSaved()
        {
            if (!settings.HasPosition) return false;
            double x = settings.PosX, y = settings.PosY;
            double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
            double vr = vl + SystemParameters.VirtualScreenWidth, vb = vt + SystemParameters.VirtualScreenHeight;
            // keep it reachable: at least 40 px visible horizontally, title row on screen
            if (x + ActualWidth < vl + 40 || x > vr - 40 || y < vt || y > vb - 20) return false;
            Left = x; Top = y;
            return true;
        }

        /// <summary>
        /// Centres the strip in the work area, the screen minus the taskbar, 4 pixels below its
        /// top. With a work area 1920 wide and a strip 500 wide, Left = (1920 - 500) / 2 = 710.
        /// </summary>
        void SnapTop()
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top + 4;
        }

        /// <summary>
        /// The danger threshold is tested first, so a value at or above Warn2 never gets the
        /// warning colour. With thresholds of 70 and 90, 85% gives the warning colour and 95% the
        /// danger colour.
        /// </summary>
        Brush ColorFor(double pct)
        {
            if (pct >= settings.Warn2) return Hex(settings.ColorDanger);
            if (pct >= settings.Warn1) return Hex(settings.ColorWarn);
            return Hex(settings.ColorOk);
        }

        // ---------- Session view (v1.4): per-session context fullness ----------

        // One ISO-8601 time -> DateTimeOffset, or null. Never throws: odd timestamps
        // just read as "no time" rather than taking the strip down.
        static DateTimeOffset? ParseTime(object iso)
        {
            // Uses the invariant culture, so the timestamps parse the same on every regional
            // setting. A value without an offset is taken as local time, as
            // DateTimeOffset.TryParse does. Non-string values are parsed through their ToString
            // text.
            DateTimeOffset t;
            if (iso != null && DateTimeOffset.TryParse(iso.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out t))
                return t;
            return null;
        }

        // Minutes as the biggest two units, for tooltips: 4d 13h, 3h 36m, 42m.
        static string Span(double minutes)
        {
            // The cast truncates and negatives become 0. For example, 6576 minutes gives 4d (6576
            // / 1440) and 13h (816 remaining minutes / 60), and 216 minutes gives 3h 36m. A reset
            // already in the past reads "0m".
            int m = Math.Max(0, (int)minutes);
            if (m >= 60 * 24) return (m / (60 * 24)) + "d " + ((m % (60 * 24)) / 60) + "h";
            if (m >= 60) return (m / 60) + "h " + (m % 60) + "m";
            return m + "m";
        }

        // One unit only: how fresh (3h) / stale (14d) a figure is.
        static string Ago(double minutes)
        {
            // Truncates to the largest whole unit: 20160 minutes gives 14d, 95 gives 1h and 59.9
            // gives 59m.
            int m = Math.Max(0, (int)minutes);
            if (m >= 60 * 24) return (m / (60 * 24)) + "d";
            if (m >= 60) return (m / 60) + "h";
            return m + "m";
        }

        // A usage window is identified by its reset instant; the API emits it with millisecond
        // jitter, so equality is the wrong test.
        static bool SameWindow(DateTimeOffset a, DateTimeOffset b)
        {
            // Resets less than five minutes apart count as the same window. The reset, burn and
            // history logic all use this test, so they agree on when a new window begins.
            return Math.Abs((a - b).TotalMinutes) < 5;
        }

        // Times in tooltips are shown in this PC's own clock and zone.
        static string Local(DateTimeOffset t)
        {
            return t.ToLocalTime().ToString("ddd HH:mm");
        }

        /// <summary>
        /// Appends the text to row and returns it, so callers can add a tooltip or put it in
        /// dimmable or blinkTargets. The 6-pixel right margin gives the spacing between items.
        /// </summary>
        TextBlock AddText(string text, Brush brush, bool bold = false)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = brush,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                Margin = new Thickness(0, 0, 6, 0),
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
            row.Children.Add(tb);
            return tb;
        }

        /// <summary>
        /// Layers a full-width track and a left-aligned fill in one Grid. StretchBar later relies
        /// on the fill being Children[1]. The fill width is clamped, so 150% draws a full bar and a
        /// negative value an empty one.
        /// </summary>
        Grid AddBar(double pct, Brush brush, double width = 110)
        {
            var bar = new Grid { Width = width, Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            bar.Children.Add(new Rectangle { Fill = Track, RadiusX = 4, RadiusY = 4 });
            bar.Children.Add(new Rectangle
            {
                Fill = brush,
                RadiusX = 4,
                RadiusY = 4,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(0, Math.Min(width, width * pct / 100.0))
            });
            row.Children.Add(bar);
            return bar;
        }

        void Notify(string title, string text, Forms.ToolTipIcon icon)
        {
            tray.ShowBalloonTip(5000, title, text, icon);
        }

        /// <summary>
        /// The order matters: SizeToFit measures what Draw has just built, so calling it first
        /// would size the window to the previous picture.
        /// </summary>
        void Refresh()
        {
            Draw();
            SizeToFit();
        }

        // Fit the window to the content. Because the window doesn't auto-size
        // (SizeToContent.Manual), it must be given its size explicitly here.
        void SizeToFit()
        {
            if (SizeToContent != SizeToContent.Manual)
                SizeToContent = SizeToContent.Manual;

            // The window is resized to fit what is drawn, except in Square mode where it is a
            // 72x72 square and the picture goes inside. The minimum track size is released
            // (AllowSmallWindow), otherwise WPF silently ignores the new Width.
            double w = 72, h = 72;
            if (settings.Layout != "square")
            {
                // Measuring against infinite space gives the border's natural width and height,
                // including padding and the 1-pixel border.
                border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                w = Math.Ceiling(border.DesiredSize.Width);
                h = Math.Ceiling(border.DesiredSize.Height);      // border + content, so it follows the selected layout too
            }
            // Width starts as NaN (unset), which forces the first assignment. After that, only
            // changes of more than half a pixel are applied, so an unchanged layout doesn't
            // reassign Width every second.
            if (Math.Abs(Width - w) > 0.5 || double.IsNaN(Width)) Width = w;
            if (Math.Abs(Height - h) > 0.5 || double.IsNaN(Height)) Height = h;
        }

        /// <summary>
        /// RenderUsage always runs first, even when the session view or a compact layout will
        /// replace its output, because it also fires the usage notifications and fills usageGauges.
        /// In the horizontal layout it then measures the usage row, and may replace it with the
        /// session view.
        /// </summary>
        void Draw()
        {
            RenderUsage();
            blinkTargets.Clear();
            if (settings.Layout == "vertical" || settings.Layout == "square") { RenderCompact(); return; }

            border.Padding = new Thickness(12, 5, 12, 5);
            row.MinWidth = 0;
            row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            usageWidth = row.DesiredSize.Width;

            // Without the session view or any live session, the usage row drawn above stays as it
            // is.
            if (!settings.SessionView || sessions.Count == 0) return;
            var now = DateTimeOffset.Now;
            var shown = PickSession();

            // At the red level the session view stays, unless "Show usage" was chosen from the menu.
            bool alarm = shown.ToCompact.Value >= settings.SessLevel2;
            bool usageTime = now < showUsageUntil;          // "Show usage" from the menu, 10 minutes
            bool showSession;
            if (alarm && !usageTime) showSession = true;    // the red level holds the session view
            else if (settings.SwitchSeconds <= 0) showSession = false;
            else showSession = ((now.ToUnixTimeSeconds() / settings.SwitchSeconds) % 2) == 1;
            if (!showSession) return;

            // Pinned means the red level is holding the view; only then does RenderSession add the
            // "Start a new session" label and the blink.
            RenderSession(shown, now, pinned: alarm && !usageTime);
        }

        // The session to focus on: the fullest one, or the one you last typed in (falling back
        // to its last update when no activity time is known).
        SessionInfo PickSession()
        {
            // Callers only call this when sessions is non-empty, since First throws on an empty
            // sequence. Any mode other than "fullest" picks the most recently active session.
            // OrderByDescending is stable, so ties go to the earlier file in directory order.
            if (settings.SessionMode == "fullest")
                return sessions.OrderByDescending(s => s.ToCompact.Value).First();
            return sessions.OrderByDescending(s => s.LastActiveAt ?? s.UpdatedAt ?? DateTimeOffset.MinValue).First();
        }

        // Shows one session: how full its context is, measured against compaction (or the
        // whole window), its folder, and any other session at the red level.
        void RenderSession(SessionInfo shown, DateTimeOffset now, bool pinned)
        {
            // Discards the usage row that RenderUsage built. Its notifications have already fired,
            // and its width was saved in usageWidth.
            row.Children.Clear();
            dimmable.Clear();
            row.MinWidth = usageWidth;      // hold the usage layout's width, so the usage and the
                                            // session views don't change the window

            double pct = shown.ToCompact.Value;
            // The middle level uses the fixed Yellow brush instead of the configurable warning
            // colour. Only the ok and danger colours come from the settings here.
            Brush color = pct >= settings.SessLevel2 ? Hex(settings.ColorDanger)
                        : pct >= settings.SessLevel1 ? Yellow : Hex(settings.ColorOk);

            AddText("Context", White, false);
            var bar = AddBar(pct, color, 200);
            // The percentage turns bold at the red level, matching how the usage view bolds values
            // at Warn2.
            AddText(Math.Round(pct) + "% " + (shown.Basis == "window" ? "of window" : "to compaction"), color, pct >= settings.SessLevel2);
            AddText(Dot + shown.Folder, Dim);
            // The count of sessions not shown, so "(+2)" means three live sessions.
            if (sessions.Count > 1)
                AddText("(+" + (sessions.Count - 1) + ")", Dim);

            if (pinned)
            {
                var label = AddText("Start a new session", Hex(settings.ColorDanger), true);
                if (settings.Blink)
                {
                    blinkTargets.Add(bar);
                    blinkTargets.Add(label);
                }
            }
            // If another session is the one at the red level, say so, too.
            var other = sessions.Where(s => s != shown && s.ToCompact.Value >= settings.SessLevel2)
                                .OrderByDescending(s => s.ToCompact.Value).FirstOrDefault();
            if (other != null)
                AddText("· other: " + other.Folder + " " + Math.Round(other.ToCompact.Value) + "%", Hex(settings.ColorDanger));


            // Must run after every other element is added, because it measures them to work out
            // how much width is left for the bar.
            StretchBar(bar, pct);

            // Lists every live session, fullest first. A session with no UpdatedAt reads "0m ago",
            // because the missing time falls back to now.
            border.ToolTip = string.Join("\n", sessions.OrderByDescending(s => s.ToCompact.Value)
                .Select(s => string.Format("{0}: {1}% of {2}, updated {3} ago{4}",
                    s.Folder, Math.Round(s.ToCompact.Value),
                    s.Basis == "window" ? "the window" : "compaction",
                    Ago((now - (s.UpdatedAt ?? now)).TotalMinutes),
                    s == shown ? "  (shown)" : "")));
            // Called at once so newly created targets start in the current blink phase, instead of
            // at full opacity until the next 250 ms tick.
            ApplyBlink();
        }

        // Vertical and square layouts: the usage gauges plus, when the Session view is on,
        // one gauge for the session. Vertical shows them all as standing bars; square shows
        // one ring at a time. Hover for the full names.
        void RenderCompact()
        {
            // Clears the horizontal output of RenderUsage again. Only the gauges it captured are
            // reused.
            row.Children.Clear();
            dimmable.Clear();
            row.MinWidth = 0;
            var now = DateTimeOffset.Now;
            var ring = new List<Gauge>(usageGauges);     // captured by RenderUsage a moment ago

            Gauge sessionGauge = null;
            if (settings.SessionView && sessions.Count > 0)
            {
                var shown = PickSession();
                double pct = shown.ToCompact.Value;
                // Same rule as the horizontal view: the red level holds the display unless "Show
                // usage" is still in effect.
                bool pinned = pct >= settings.SessLevel2 && now >= showUsageUntil;
                sessionGauge = new Gauge
                {
                    Title = "Compress",
                    Pct = pct,
                    Color = pct >= settings.SessLevel2 ? Hex(settings.ColorDanger)
                          : pct >= settings.SessLevel1 ? Yellow : Hex(settings.ColorOk),
                    Blink = pinned && settings.Blink,
                    Tip = (pinned ? "Start a new session.\n" : "") + string.Join("\n",
                        sessions.OrderByDescending(s => s.ToCompact.Value).Select(s =>
                            string.Format("{0}: {1}% of {2}{3}", s.Folder, Math.Round(s.ToCompact.Value),
                                s.Basis == "window" ? "the window" : "compaction", s == shown ? "  (shown)" : "")))
                };
                ring.Add(sessionGauge);
            }
            // The compact layouts have no room for the "update" text, so the border tooltip
            // announces a new version instead.
            border.ToolTip = updateVersion != null
                ? "Version " + updateVersion + " is available (Settings > Download update)"
                : DefaultTip;

            // With no usage data and no session, a placeholder gauge without Pct is shown. Both
            // gauge renderers draw it as "?".
            if (ring.Count == 0)
                ring.Add(new Gauge { Title = "Usage", Tip = "Open a Claude Code session to start." });

            // Square: one ring at a time, rotating through the gauges.
            if (settings.Layout == "square")
            {
                border.Padding = new Thickness(4);
                Gauge g;
                // The ring index follows the same wall-clock slots as the strip. With three gauges
                // and 5 seconds, a Unix time of 1000 gives 200 % 3 = 2, the third gauge. A
                // SwitchSeconds of 0 always shows the first gauge.
                if (sessionGauge != null && sessionGauge.Pct.HasValue && sessionGauge.Pct.Value >= settings.SessLevel2 && now >= showUsageUntil)
                    g = sessionGauge;                           // the red level holds the square, as it holds the bar
                else if (settings.SwitchSeconds <= 0)
                    g = ring[0];
                else
                    g = ring[(int)((now.ToUnixTimeSeconds() / settings.SwitchSeconds) % ring.Count)];
                row.Children.Add(SquareGauge(g));
                ApplyBlink();
                return;
            }
            // The vertical layout puts every gauge side by side as a standing bar.
            border.Padding = new Thickness(6, 8, 6, 6);
            foreach (var g in ring) row.Children.Add(ColumnGauge(g));
            ApplyBlink();
        }

        // One ring: circle track (thin) with the arc for the percentage, color per its level,
        // percent in the middle.
        FrameworkElement SquareGauge(Gauge g)
        {
            // Draws a 46-pixel ring with a 6-pixel stroke under a small title, inside a 62-pixel
            // tile that fits the 72-pixel square with the 4-pixel padding set by RenderCompact.
            const double size = 46, thick = 6;
            const double win = 62;            // 62 of 72: nearly the whole square
            var tile = new StackPanel { Width = win, Height = win, ToolTip = g.Tip };
            tile.Children.Add(new TextBlock { Text = g.Title, Foreground = White, FontSize = 10,
                FontFamily = new FontFamily("Segoe UI"), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2) });
            var ring = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
            ring.Children.Add(new Ellipse { Stroke = Track, StrokeThickness = thick });
            // No arc is drawn for 0% or an unknown value, and values above 100 are capped so the
            // arc never wraps around.
            if (g.Pct.HasValue && g.Pct.Value > 0)
                ring.Children.Add(Arc(size, thick, Math.Min(100, g.Pct.Value), g.Color));
            ring.Children.Add(new TextBlock
            {
                Text = g.Pct.HasValue ? Math.Round(g.Pct.Value) + "%" : "?",
                Foreground = g.Pct.HasValue ? g.Color : Dim,
                FontSize = 12, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            // Stale figures are dimmed the same way as in the horizontal view. Only the ring
            // fades, not its title.
            if (g.Stale) ring.Opacity = 0.6;
            if (g.Blink) blinkTargets.Add(ring);
            tile.Children.Add(ring);
            return tile;
        }

        /// <summary>
        /// Draws an 80-pixel-high track with a fill anchored to the bottom, so it grows upward: 45%
        /// gives 80 x 0.45 = 36 pixels. The percentage and the title sit below it.
        /// </summary>
        FrameworkElement ColumnGauge(Gauge g)
        {
            var col = new StackPanel { Margin = new Thickness(6, 0, 6, 0), ToolTip = g.Tip };
            var bar = new Grid { Width = 14, Height = 80, HorizontalAlignment = HorizontalAlignment.Center };
            bar.Children.Add(new Rectangle { Fill = Track, RadiusX = 4, RadiusY = 4 });
            if (g.Pct.HasValue)
                bar.Children.Add(new Rectangle
                {
                    Fill = g.Color, RadiusX = 4, RadiusY = 4,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = Math.Max(0, Math.Min(80, 80 * g.Pct.Value / 100.0))
                });
            var pct = new TextBlock
            {
                Text = g.Pct.HasValue ? Math.Round(g.Pct.Value) + "%" : "?",
                Foreground = g.Pct.HasValue ? g.Color : Dim,
                FontSize = 12, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };

            col.Children.Add(bar);
            col.Children.Add(pct);
            col.Children.Add(new TextBlock
            {
                Text = g.Title,
                Foreground = White, FontSize = 10,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            if (g.Stale)
            {
                bar.Opacity = 0.6;
                pct.Opacity = 0.6;
            }
            // Both the bar and its percentage go into blinkTargets, so they pulse together.
            if (g.Blink)
            {
                blinkTargets.Add(bar);
                blinkTargets.Add(pct);
            }
            return col;
        }
        // Filled clockwise arc for percent 0..100, 12 o'clock start.
        static UIElement Arc(double size, double thick, double pct, Brush color)
        {
            // A full circle is drawn as an Ellipse, because an ArcSegment whose end point equals
            // its start point renders nothing.
            if (pct >= 99.9) return new Ellipse { Stroke = color, StrokeThickness = thick };
            // The radius is pulled in by half the stroke, so the stroke stays inside the square.
            // With size 46 and thickness 6, r = 20 and c = 23, so the arc starts at (23, 3). At
            // 25%, the angle is π/2 and the arc ends at (43, 23).
            double r = (size - thick) / 2, c = size / 2, ang = (pct / 100.0) * 2 * Math.PI;
            var fig = new PathFigure { StartPoint = new Point(c, c - r), IsClosed = false };
            fig.Segments.Add(new ArcSegment(new Point(c + r * Math.Sin(ang), c - r * Math.Cos(ang)),
                new Size(r, r), 0, pct > 50, SweepDirection.Clockwise, true));
            var geo = new PathGeometry(); geo.Figures.Add(fig);
            return new System.Windows.Shapes.Path { Data = geo, Stroke = color, StrokeThickness = thick };
        }

        // Sizes the session bar to the usage view's width: context gets the room the usage
        // layout has, so switching views neither grows nor shrinks the window.
        void StretchBar(Grid bar, double pct)
        {
            // Sums the natural widths of every other element in the row; their DesiredSize
            // includes the 6-pixel margins. The bar takes the rest, minus its own 6-pixel margin,
            // with a floor of 120. For example, usageWidth 600 and others 330 give a width of 264.
            double others = 0;
            foreach (UIElement e in row.Children)
                if (e != bar)
                {
                    e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    others += e.DesiredSize.Width;
                }
            double w = Math.Max(120, usageWidth - others - 6);
            bar.Width = w;
            // Depends on AddBar's order: child 0 is the track and child 1 is the fill, whose width
            // is recomputed for the new bar width.
            var fill = (Rectangle)bar.Children[1];
            fill.Width = Math.Max(0, Math.Min(w, w * pct / 100.0));
        }

        // The red alarm blinks across everything it lit: gauges and the label together.
        void ApplyBlink()
        {
            // The phase comes from the wall clock: full opacity in the first half of each second,
            // 0.25 in the second. A 250 ms timer therefore sees each phase on about two ticks, and
            // every renderer's direct call lands in the same phase.
            bool show = DateTime.Now.Millisecond < 500;
            foreach (UIElement e in blinkTargets) e.Opacity = show ? 1.0 : 0.25;
        }

        // Menu: show usage for ten minutes, even while a session is at the red level.
        void ShowUsageForAWhile()
        {
            // Lasts ten minutes from now. Choosing it again restarts the ten minutes, and Refresh
            // applies it at once.
            showUsageUntil = DateTimeOffset.Now.AddMinutes(10);
            Refresh();
        }

        // ---------- Session view data ----------

        // Reads every fresh .json in %USERPROFILE%\.claude\usage-meter-context (one per session)
        // and runs the session logic from the v1.4 spec: multiple sessions, per-session levels
        // and notifications, compaction notification.
        void ReadSessions()
        {
            // Files not written for seven days are deleted. Parsed sessions that have ended, or
            // whose LastSeen is more than twelve hours old, are skipped. SessionAlerts runs before
            // the ToCompact filter, so compaction notices also come from sessions without a
            // fullness figure, but only sessions with one are drawn.
            var now = DateTimeOffset.Now;
            var live = new List<SessionInfo>();
            try
            {
                if (Directory.Exists(ContextDir))
                    foreach (string file in Directory.GetFiles(ContextDir, "*.json"))
                    {
                        try
                        {
                            // The delete sits inside the per-file try, so a file that cannot be
                            // deleted is skipped like any unreadable one.
                            if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-7)) { File.Delete(file); continue; }
                            SessionInfo s = ParseSession(File.ReadAllText(file),
                                                         Path.GetFileNameWithoutExtension(file));
                            if (s == null || s.Ended || (now - s.LastSeen).TotalHours > 12) continue;
                            SessionAlerts(s, now);
                            if (s.ToCompact.HasValue) live.Add(s);
                        }
                        catch { }   // one unreadable file shouldn't hide the others
                    }
            }
            catch { }
            // Replacing the list means a session drops out of every view as soon as its file is
            // gone, has ended or has gone quiet.
            sessions = live;
        }

        /// <summary>
        /// The file name is the default id, and a "sessionId" field overrides it. Folder falls back
        /// to the id, and Basis to "compaction". A missing "toCompact" leaves the value null, and
        /// ReadSessions then leaves the session out of the views.
        /// </summary>
        static SessionInfo ParseSession(string json, string fileId)
        {
            Dictionary<string, object> o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (o == null) return null;         // `null` as the whole file deserialises fine
            object v;
            var s = new SessionInfo { Id = fileId };
            if (o.TryGetValue("sessionId", out v) && v != null) s.Id = Convert.ToString(v);
            s.Folder = o.TryGetValue("folder", out v) && v != null ? Convert.ToString(v) : s.Id;
            if (o.TryGetValue("toCompact", out v) && v != null) s.ToCompact = Convert.ToDouble(v);
            s.Basis = o.TryGetValue("basis", out v) && v != null ? Convert.ToString(v) : "compaction";
            if (o.TryGetValue("updatedAt", out v)) s.UpdatedAt = ParseTime(v);
            if (o.TryGetValue("lastActiveAt", out v)) s.LastActiveAt = ParseTime(v);
            if (o.TryGetValue("compactedAt", out v)) s.CompactedAt = ParseTime(v);
            if (o.TryGetValue("ended", out v) && v != null) s.Ended = Convert.ToBoolean(v);
            return s;
        }

        // The v1.4 session notification spec, per sessionId:
        //   level 1 crossed -> one balloon (only upward crossings notify)
        //   level 2 crossed -> one balloon; above it, no more balloons for that session
        void SessionAlerts(SessionInfo s, DateTimeOffset now)
        {
            // Levels are 0, 1 or 2. The stored level always follows the current value, so a drop
            // re-arms the balloon: with levels 80 and 90, 85 stores 1, a fall to 50 stores 0, and
            // a rise to 82 notifies again. A jump straight past both levels gives only the level-2
            // balloon.
            if (s.ToCompact.HasValue)
            {
                double pct = s.ToCompact.Value;
                int level = pct >= settings.SessLevel2 ? 2 : pct >= settings.SessLevel1 ? 1 : 0;
                int prev;
                sessWarned.TryGetValue(s.Id, out prev);
                if (level > prev && !silent && settings.Notify)
                {
                    if (level == 2)
                        Notify("AI Usage Meter", string.Format(
                            "Session at {0} % of compaction in {1}. Stop new work: update Session_Notes.md and start a new session.",
                            settings.SessLevel2, s.Folder), Forms.ToolTipIcon.Warning);
                    else
                        Notify("AI Usage Meter", string.Format(
                            "Session at {0} % of compaction in {1}. Finish this task, then update Session_Notes.md.",
                            settings.SessLevel1, s.Folder), Forms.ToolTipIcon.Warning);
                }
                sessWarned[s.Id] = level;
            }

            // Compaction: a new compactedAt notifies - but only if the compaction happened while
            // the strip was running (a first sighting of an old compaction stays quiet).
            if (s.CompactedAt.HasValue)
            {
                // A session seen for the first time only notifies if its compaction is under five
                // minutes old. A strip started two hours after a compaction records it quietly,
                // while a later, newer compactedAt for a known session always counts.
                DateTimeOffset prevCompact;
                bool known = compactSeen.TryGetValue(s.Id, out prevCompact);
                if (!known || s.CompactedAt.Value > prevCompact)
                {
                    compactSeen[s.Id] = s.CompactedAt.Value;
                    bool midSession = known || (now - s.CompactedAt.Value).TotalMinutes < 5;
                    if (midSession && !silent && settings.Notify && settings.NotifyCompaction)
                        Notify("AI Usage Meter", "Compaction ran in " + s.Folder +
                            ". Older details are now a summary - check Session_Notes.md before you trust the next answers.",
                            Forms.ToolTipIcon.Info);
                }
            }
        }

        // ---------- Usage data ----------

        void RenderUsage()
        {
            // Everything is rebuilt each second from the file on disk. Gauges, dimmable and the
            // tooltip are reset first, so nothing from the previous draw survives when the file is
            // missing or unreadable.
            row.Children.Clear();
            dimmable.Clear();
            usageGauges.Clear();
            ageMinutes = null;
            border.ToolTip = DefaultTip;

            DateTimeOffset now = DateTimeOffset.Now;

            string json = null;
            try
            {
                if (File.Exists(DataFile)) json = File.ReadAllText(DataFile);
            }
            catch { }

            // No data file, or an empty one, leaves usageGauges empty, so the compact layouts fall
            // back to their placeholder gauge.
            if (string.IsNullOrWhiteSpace(json))
            {
                AddText("Usage: open a Claude Code session to start", Dim);
                return;
            }

            // A parse failure leaves windows null and shows the same "waiting" text as an empty
            // list.
            System.Collections.ArrayList windows = null;
            DateTimeOffset? updatedAt = null;
            try
            {
                var ser = new JavaScriptSerializer();
                var obj = ser.Deserialize<Dictionary<string, object>>(json);
                object v;
                if (obj.TryGetValue("windows", out v)) windows = v as System.Collections.ArrayList;
                if (obj.TryGetValue("updatedAt", out v)) updatedAt = ParseTime(v);
            }
            catch { }
            if (windows == null || windows.Count == 0)
            {
                AddText("Usage: waiting for first reply", Dim);
                return;
            }

            // Stale means older than StaleMinutes. With 60 and a file updated 75 minutes ago, the
            // bars are dimmed and no burn-rate forecast is made.
            if (updatedAt.HasValue) ageMinutes = (now - updatedAt.Value).TotalMinutes;
            bool stale = ageMinutes.HasValue && ageMinutes.Value > settings.StaleMinutes;
            // Fresh is true only on the first draw that sees a new updatedAt, so each file write
            // adds one history reading per window.
            bool fresh = updatedAt.HasValue && (!lastUpdatedAt.HasValue || updatedAt.Value != lastUpdatedAt.Value);
            if (fresh) lastUpdatedAt = updatedAt;

            bool first = true;
            // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and arrays
            // as ArrayList, which is why each element is cast this way.
            foreach (Dictionary<string, object> w in windows)
            {
                string kind = Convert.ToString(w["kind"]);
                double pct = Convert.ToDouble(w["percentUsed"]);
                string label;
                if (!Labels.TryGetValue(kind, out label)) label = kind;
                string longName;
                if (!LongLabels.TryGetValue(kind, out longName)) longName = label + " limit";

                object resetVal;
                w.TryGetValue("resetsAt", out resetVal);
                DateTimeOffset? resetsAt = ParseTime(resetVal);
                bool windowPassed = resetsAt.HasValue && resetsAt.Value <= now;

                // A new window invalidates the old reading history (it mixes two quotas
                // otherwise), and re-arms the "has reset" balloon.
                DateTimeOffset seenWindow;
                // A different reset instant for the same kind means a new window: the old readings
                // are dropped so the pace is not computed across two quotas.
                if (resetsAt.HasValue && historyWindow.TryGetValue(kind, out seenWindow) && !SameWindow(seenWindow, resetsAt.Value))
                {
                    history.Remove(kind);
                    historyWindow.Remove(kind);
                }
                // updatedAt.Value is safe here, because fresh is only true when updatedAt has a
                // value.
                if (fresh && resetsAt.HasValue) Remember(kind, resetsAt.Value, updatedAt.Value, pct);

                // A reset time in the past means the figure belongs to a finished window. The
                // balloon is recorded against that reset, so it fires once even though the stale
                // figure is seen every second.
                if (windowPassed)
                {
                    DateTimeOffset done;
                    if (!resetFired.TryGetValue(kind, out done) || !SameWindow(done, resetsAt.Value))
                    {
                        resetFired[kind] = resetsAt.Value;
                        if (!silent && settings.Notify && settings.NotifyReset)
                            Notify(longName + " has reset", "New usage figures appear after your next Claude Code reply.",
                                Forms.ToolTipIcon.Info);
                    }
                }

                if (!first) AddText("  ", Dim);
                first = false;
                AddText(label, White);

                string gaugeTitle;
                if (!GaugeTitles.TryGetValue(kind, out gaugeTitle)) gaugeTitle = label;

                // A passed window is drawn as an empty bar with "?". Its warning level is set back
                // to 0, so the next window's warnings fire again, and its gauge has no Pct, so the
                // compact views show "?".
                if (windowPassed)
                {
                    AddBar(0, Track);
                    AddText("?", Dim);
                    warned[kind] = 0;
                    usageGauges.Add(new Gauge { Title = gaugeTitle,
                        Tip = longName + " has reset; the new figure comes with your next Claude Code reply."});
                    continue;
                }

                Brush color = ColorFor(pct);
                var gauge = new Gauge
                {
                    Title = gaugeTitle,
                    Pct = pct,
                    Color = color,
                    Stale = stale,
                    Tip = longName + ": " + pct + "% used" + (resetsAt.HasValue ? ", resets in " + Span((resetsAt.Value - now).TotalMinutes) : "")
                };
                if (stale && updatedAt.HasValue) gauge.Tip += "\nFigures from " + Local(updatedAt.Value) + "; they refresh when a Claude Code session starts or replies.";
                usageGauges.Add(gauge);

                dimmable.Add(AddBar(pct, color));
                // The percentage text turns bold from the second warning threshold on.
                dimmable.Add(AddText(pct + "%", color, pct >= settings.Warn2));
                if (resetsAt.HasValue) AddText(Dot + Span((resetsAt.Value - now).TotalMinutes), Dim);

                // Stale figures get no forecast, since a pace measured before the data stopped
                // would no longer describe the present.
                if (!stale && resetsAt.HasValue && BurnRate(kind, pct, resetsAt.Value, now, out double toFull, out DateTimeOffset since))
                {
                    var burn = AddText("· 100% in " + Span(toFull), Hex(settings.ColorWarn));
                    burn.ToolTip = string.Format("At your pace since {0} you reach 100% before the reset at {1}.",
                        Local(since), Local(resetsAt.Value));
                    gauge.Tip += "\nAt this pace you hit 100% in " + Span(toFull) + ", before the reset.";
                    DateTimeOffset soon;
                    // Like the reset balloon, the burn-rate balloon fires once per window, while
                    // the warning text and tooltip stay as long as the forecast holds.
                    if (!burnFired.TryGetValue(kind, out soon) || !SameWindow(soon, resetsAt.Value))
                    {
                        burnFired[kind] = resetsAt.Value;
                        if (!silent && settings.Notify)
                            Notify("AI Usage Meter", longName + ": at this pace you hit 100% in " + Span(toFull), Forms.ToolTipIcon.Warning);
                    }
                }

                // The level is the threshold value crossed. With thresholds of 70 and 90, 75%
                // gives 70; with a previous value of 0 that notifies once, and the next tick finds
                // 70 stored and stays quiet.
                int level = pct >= settings.Warn2 ? settings.Warn2 : pct >= settings.Warn1 ? settings.Warn1 : 0;
                int prev;
                warned.TryGetValue(kind, out prev);
                if (level > prev && !silent && settings.Notify)
                    Notify("AI Usage Meter", label + " usage at " + pct + "%", Forms.ToolTipIcon.Warning);
                warned[kind] = level;
            }

            // The age is only shown from ten minutes on, so routine delays between replies don't
            // clutter the strip.
            if (ageMinutes.HasValue && ageMinutes.Value >= 10)
                AddText("· updated " + Ago(ageMinutes.Value) + " ago", Dim);

            if (updateVersion != null)
            {
                var upd = AddText("· update " + updateVersion, Hex("#58A6FF"));
                upd.ToolTip = "Version " + updateVersion + " is available. Right-click > Settings > Download update.";
            }

            // Stale rendering and the tooltip below share one condition. Stale implies that
            // ageMinutes and therefore updatedAt have values, so updatedAt.Value cannot fail here.
            foreach (UIElement b in dimmable) b.Opacity = stale ? 0.6 : 1.0;
            if (stale) border.ToolTip = string.Format("Figures from {0}. They refresh when a Claude Code session starts or replies. Chat usage counts toward the limits but doesn't update the strip.", Local(updatedAt.Value));
        }

        /// <summary>
        /// Starts a new list when the kind has no history or its window differs. At most 50
        /// readings are kept and the oldest is dropped first, so BurnRate's first reading moves
        /// forward in long windows.
        /// </summary>
        void Remember(string kind, DateTimeOffset resetsAt, DateTimeOffset at, double pct)
        {
            List<Reading> list;
            DateTimeOffset window;
            if (!history.TryGetValue(kind, out list) || !historyWindow.TryGetValue(kind, out window) || !SameWindow(window, resetsAt))
            {
                list = new List<Reading>();
                history[kind] = list;
            }
            historyWindow[kind] = resetsAt;
            list.Add(new Reading { At = at, Pct = pct });
            if (list.Count > 50) list.RemoveAt(0);
        }

        // The pace from the first to the last reading of this window. It only answers when,
        // at that pace, you would reach 100% before the reset.
        bool BurnRate(string kind, double pct, DateTimeOffset resetsAt, DateTimeOffset now,
                      out double minsTo100, out DateTimeOffset since)
        {
            minsTo100 = 0;
            since = now;
            List<Reading> list;
            if (pct >= 100 || !history.TryGetValue(kind, out list) || list.Count < 3) return false;

            Reading first = list[0], last = list[list.Count - 1];
            double dt = (last.At - first.At).TotalMinutes;
            if (dt < 15 || last.Pct <= first.Pct) return false;     // too little data, or quiet

            double rate = (last.Pct - first.Pct) / dt;              // % per minute while work is happening
            DateTimeOffset at100 = last.At.AddMinutes((100 - last.Pct) / rate);
            if (at100 >= resetsAt) return false;                    // the reset comes first

            minsTo100 = (at100 - now).TotalMinutes;
            since = first.At;
            return true;
        }

        /// <summary>
        /// Redraws at once and, if the figures are still old, explains by balloon how to get new
        /// ones. The check runs after Refresh so ageMinutes reflects the file as just read.
        /// </summary>
        void RefreshNow()
        {
            Refresh();
            if (ageMinutes.HasValue && ageMinutes.Value > settings.StaleMinutes)
                Notify("Figures are " + Ago(ageMinutes.Value) + " old",
                    "Start a Claude Code session or send it a message to update them.", Forms.ToolTipIcon.Info);
        }

        // ---------- Settings ----------

        static Settings LoadSettings()
        {
            // Starts from the defaults and overrides only the keys present. Because s is changed
            // in place, an exception part way through keeps the keys already read and the defaults
            // for the rest. Out-of-range numbers are clamped, and inverted session levels fall
            // back to 80 and 90. Only "fullest" and the "vertical" and "square" layouts are
            // accepted from the file; other values keep the default.
            Settings s = Settings.Defaults();
            try
            {
                if (!File.Exists(SettingsFile)) return s;
                var ser = new JavaScriptSerializer();
                var obj = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile));
                object v;
                if (obj.TryGetValue("warn1", out v)) s.Warn1 = Convert.ToInt32(v);
                if (obj.TryGetValue("warn2", out v)) s.Warn2 = Convert.ToInt32(v);
                if (obj.TryGetValue("notify", out v)) s.Notify = Convert.ToBoolean(v);
                if (obj.TryGetValue("notifyReset", out v)) s.NotifyReset = Convert.ToBoolean(v);
                if (obj.TryGetValue("staleMinutes", out v)) s.StaleMinutes = Math.Max(10, Math.Min(1440, Convert.ToInt32(v)));
                if (obj.TryGetValue("alwaysOnTop", out v)) s.AlwaysOnTop = Convert.ToBoolean(v);
                if (obj.TryGetValue("checkUpdates", out v)) s.CheckUpdates = Convert.ToBoolean(v);
                if (obj.TryGetValue("sessionView", out v)) s.SessionView = Convert.ToBoolean(v);
                if (obj.TryGetValue("sessionMode", out v) && Convert.ToString(v) == "fullest") s.SessionMode = "fullest";
                if (obj.TryGetValue("switchSeconds", out v)) s.SwitchSeconds = Math.Max(0, Math.Min(99, Convert.ToInt32(v)));
                if (obj.TryGetValue("sessLevel1", out v)) s.SessLevel1 = Math.Max(1, Math.Min(100, Convert.ToInt32(v)));
                if (obj.TryGetValue("sessLevel2", out v)) s.SessLevel2 = Math.Max(1, Math.Min(100, Convert.ToInt32(v)));
                if (s.SessLevel1 >= s.SessLevel2) { s.SessLevel1 = 80; s.SessLevel2 = 90; }
                if (obj.TryGetValue("blink", out v)) s.Blink = Convert.ToBoolean(v);
                if (obj.TryGetValue("notifyCompaction", out v)) s.NotifyCompaction = Convert.ToBoolean(v);
                if (obj.TryGetValue("layout", out v))
                {
                    if (Convert.ToString(v) == "vertical" || Convert.ToString(v) == "square") s.Layout = Convert.ToString(v);
                }
                object px, py;
                // A position counts only when both coordinates are present and non-null. Otherwise
                // HasPosition stays false and the strip snaps to the top centre.
                if (obj.TryGetValue("posX", out px) && obj.TryGetValue("posY", out py) && px != null && py != null)
                {
                    s.HasPosition = true;
                    s.PosX = Convert.ToDouble(px);
                    s.PosY = Convert.ToDouble(py);
                }
                if (obj.TryGetValue("colorOk", out v)) s.ColorOk = Convert.ToString(v);
                if (obj.TryGetValue("colorWarn", out v)) s.ColorWarn = Convert.ToString(v);
                if (obj.TryGetValue("colorDanger", out v)) s.ColorDanger = Convert.ToString(v);
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Writes all settings at once, always to the profile folder, which it creates if needed.
        /// Positions are rounded to whole pixels. The file is UTF-8 without a byte-order mark, and
        /// any I/O exception reaches the caller, which reports it in the dialog.
        /// </summary>
        static void SaveSettings(Settings s)
        {
            Directory.CreateDirectory(ClaudeDir);
            var dict = new Dictionary<string, object>
            {
                { "warn1", s.Warn1 }, { "warn2", s.Warn2 }, { "notify", s.Notify },
                { "notifyReset", s.NotifyReset }, { "staleMinutes", s.StaleMinutes }, { "alwaysOnTop", s.AlwaysOnTop },
                { "checkUpdates", s.CheckUpdates }, { "sessionView", s.SessionView }, { "sessionMode", s.SessionMode },
                { "switchSeconds", s.SwitchSeconds }, { "sessLevel1", s.SessLevel1 },
                { "sessLevel2", s.SessLevel2 }, { "blink", s.Blink }, { "notifyCompaction", s.NotifyCompaction },
                { "layout", s.Layout },
                { "colorOk", s.ColorOk }, { "colorWarn", s.ColorWarn }, { "colorDanger", s.ColorDanger }
            };
            if (s.HasPosition) { dict["posX"] = Math.Round(s.PosX); dict["posY"] = Math.Round(s.PosY); }
            File.WriteAllText(SettingsFile, new JavaScriptSerializer().Serialize(dict), new System.Text.UTF8Encoding(false));
        }

        static bool IsAutostart()
        {
            return File.Exists(StartupLnk);
        }

        /// <summary>
        /// Switching autostart off when no shortcut exists does nothing.
        /// </summary>
        static void SetAutostart(bool on)
        {
            if (on) Installer.Shortcut(StartupLnk, Installer.ExePath);
            else if (File.Exists(StartupLnk)) File.Delete(StartupLnk);
        }

        /// <summary>
        /// Builds the dialog from the settings file rather than from the live settings field, and
        /// changes nothing until Save. The grid has 18 fixed rows. Rows 13 to 15 hold the update
        /// section and row 17 the uninstall button, and they stay empty when those features are not
        /// offered.
        /// </summary>
        void ShowSettings()
        {
            Settings cur = LoadSettings();
            var dlg = new Window
            {
                Title = "AI Usage Meter - Settings",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };
            var grid = new Grid { Margin = new Thickness(16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 18; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Places one element in the grid at a row and column with a column span. Every control
            // in the dialog goes through this.
            Action<UIElement, int, int, int> put = (el, r, c, span) =>
            {
                Grid.SetRow(el, r);
                Grid.SetColumn(el, c);
                Grid.SetColumnSpan(el, span);
                grid.Children.Add(el);
            };
            Action<string, int> label = (t, r) => put(new TextBlock
            {
                Text = t,
                Margin = new Thickness(0, 6, 12, 6),
                VerticalAlignment = VerticalAlignment.Center
            }, r, 0, 1);
            Func<int, int, TextBox> number = (v, r) =>
            {
                var tb = new TextBox { Text = v.ToString(), Width = 60, Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
                put(tb, r, 1, 1);
                return tb;
            };
            // A colour button keeps its current colour as a hex string in Tag, which Save reads
            // back. Picking a colour updates Tag and the swatch together.
            Func<string, int, Button> color = (hex, r) =>
            {
                var button = new Button
                {
                    Width = 60,
                    Height = 22,
                    Margin = new Thickness(0, 6, 0, 6),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = Hex(hex),
                    Tag = hex,
                    ToolTip = "Click to choose a colour"
                };
                button.Click += (s, e) =>
                {
                    var dlgc = new Forms.ColorDialog
                    {
                        FullOpen = true,
                        Color = Drawing.ColorTranslator.FromHtml((string)button.Tag)
                    };
                    if (dlgc.ShowDialog() == Forms.DialogResult.OK)
                    {
                        // The colour dialog's choice is stored as #RRGGBB, so any alpha byte is
                        // dropped and saved colours are always opaque.
                        string picked = string.Format("#{0:X2}{1:X2}{2:X2}", dlgc.Color.R, dlgc.Color.G, dlgc.Color.B);
                        button.Tag = picked;
                        button.Background = Hex(picked);
                    }
                };
                put(button, r, 1, 1);
                return button;
            };

            label("First warning at (%)", 0);
            TextBox w1 = number(cur.Warn1, 0);
            label("Second warning at (%)", 1);
            TextBox w2 = number(cur.Warn2, 1);

            var nt = new CheckBox { Content = "Show a Windows notification at each warning", IsChecked = cur.Notify, Margin = new Thickness(0, 6, 0, 6) };
            put(nt, 2, 0, 2);
            var nr = new CheckBox { Content = "Notify when a limit resets", IsChecked = cur.NotifyReset, Margin = new Thickness(0, 6, 0, 6) };
            put(nr, 3, 0, 2);

            label("Mark figures as old after (minutes)", 4);
            TextBox sm = number(cur.StaleMinutes, 4);

            label("Normal colour", 5);
            Button c1 = color(cur.ColorOk, 5);
            label("First warning colour", 6);
            Button c2 = color(cur.ColorWarn, 6);
            label("Second warning colour", 7);
            Button c3 = color(cur.ColorDanger, 7);

            var autostart = new CheckBox { Content = "Start automatically when I log in to Windows", IsChecked = IsAutostart(), Margin = new Thickness(0, 6, 0, 6) };
            put(autostart, 8, 0, 2);

            var onTop = new CheckBox { Content = "Always on top of other windows", IsChecked = cur.AlwaysOnTop, Margin = new Thickness(0, 6, 0, 6) };
            var layout = new ComboBox { Width = 260, Margin = new Thickness(0, 0, 0, 6) };
            layout.Items.Add("Horizontal strip");
            layout.Items.Add("Vertical: standing bars side by side");
            layout.Items.Add("Square: one ring at a time (72 x 72)");
            layout.SelectedIndex = cur.Layout == "vertical" ? 1 : cur.Layout == "square" ? 2 : 0;
            var layoutRow = new StackPanel { Orientation = Orientation.Horizontal };
            layoutRow.Children.Add(new TextBlock { Text = "Layout", Width = 50, VerticalAlignment = VerticalAlignment.Center });
            layoutRow.Children.Add(layout);
            var startup = new StackPanel();
            startup.Children.Add(onTop);
            startup.Children.Add(layoutRow);
            put(startup, 9, 0, 2);

            // Start position (v1.1)
            bool hasPos = cur.HasPosition;
            double posX = cur.PosX, posY = cur.PosY;
            label("Start position", 10);
            var posText = new TextBlock { Margin = new Thickness(0, 6, 0, 6), VerticalAlignment = VerticalAlignment.Center };
            put(posText, 10, 1, 1);
            // Shows either the pending saved coordinates, rounded, or the top-centre fallback.
            // Each position button calls it again.
            Action showPos = () => posText.Text = hasPos
                ? string.Format("saved ({0:0}, {1:0})", posX, posY)
                : "top centre";
            showPos();
            var posButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var btnSave = new Button { Content = "Save current position", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Drag the strip where you want it first, then click this and Save" };
            var btnCenter = new Button { Content = "Use top centre", Padding = new Thickness(8, 1, 8, 1) };
            posButtons.Children.Add(btnSave);
            posButtons.Children.Add(btnCenter);
            put(posButtons, 11, 0, 2);
            btnSave.Click += (s, e) => { hasPos = true; posX = Left; posY = Top; showPos(); };
            btnCenter.Click += (s, e) => { hasPos = false; showPos(); };

            // v1.4 Session view
            var sess = new GroupBox
            {
                Header = "Session view (context window of Claude Code sessions)",
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(8, 4, 8, 4)
            };
            var sessPanel = new StackPanel();
            sess.Content = sessPanel;
            put(sess, 12, 0, 2);

            // Each sessRow(...) call adds one row of controls to the session group.
            Func<UIElement[], StackPanel> sessRow = els =>
            {
                var r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                foreach (UIElement e in els) r.Children.Add(e);
                sessPanel.Children.Add(r);
                return r;
            };
            Func<string, TextBlock> txt = t => new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            Func<int, TextBox> smallNumber = v => new TextBox { Text = v.ToString(), Width = 40, Margin = new Thickness(0, 0, 6, 0) };

            var sessView = new CheckBox { Content = "Show the Session view", IsChecked = cur.SessionView };
            sessRow(new UIElement[] { sessView });
            var mode = new ComboBox { Width = 190, Margin = new Thickness(0, 0, 6, 0) };
            mode.Items.Add("the session I last typed in");
            mode.Items.Add("the fullest session");
            mode.SelectedIndex = cur.SessionMode == "fullest" ? 1 : 0;
            sessRow(new UIElement[] { txt("Show"), mode });
            var sw = smallNumber(cur.SwitchSeconds);
            sessRow(new UIElement[] { txt("Switch views every"), sw, txt("seconds (0 = don't switch)") });
            var l1 = smallNumber(cur.SessLevel1);
            var l2 = smallNumber(cur.SessLevel2);
            sessRow(new UIElement[] { txt("Yellow at"), l1, txt("% and red at"), l2, txt("% of the compaction point") });
            sessRow(new UIElement[] { txt("At red the strip stays on the Session view (\"Show usage\" in the menu pauses that for 10 minutes).") });
            var blink = new CheckBox { Content = "Blink at the red level", IsChecked = cur.Blink };
            sessRow(new UIElement[] { blink });
            var notifComp = new CheckBox { Content = "Notify when compaction runs", IsChecked = cur.NotifyCompaction };
            sessRow(new UIElement[] { notifComp });

            // Buttons
            var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var reset = new Button { Content = "Defaults", Width = 75, Margin = new Thickness(0, 0, 8, 0) };
            var save = new Button { Content = "Save", Width = 75, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };
            bottom.Children.Add(reset);
            bottom.Children.Add(save);
            bottom.Children.Add(cancel);
            put(bottom, 16, 0, 2);

            // v1.5: updates (only offered when a source has been set in Program.cs)
            string updSource = Program.UpdateSource();
            CheckBox chkUpdates = null;
            // The checkbox, status text and buttons only exist when an update source is
            // configured. Otherwise chkUpdates stays null, and Save keeps the current CheckUpdates
            // value.
            if (updSource.Length > 0)
            {
                // A malformed address is shown as it is, instead of throwing out of the dialog;
                // the check itself then reports it as an error.
                Uri updUri;
                chkUpdates = new CheckBox
                {
                    Content = "Check for updates once a day (" + (Uri.TryCreate(updSource, UriKind.Absolute, out updUri) ? updUri.Host : updSource) + ")",
                    IsChecked = cur.CheckUpdates,
                    Margin = new Thickness(0, 6, 0, 6)
                };
                put(chkUpdates, 13, 0, 2);
                var updStatus = new TextBlock { Text = "Version " + Program.Version + ": " + updateStatus, Margin = new Thickness(0, 2, 0, 6),
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Left };
                put(updStatus, 14, 0, 2);
                var updButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
                var checkNow = new Button { Content = "Check now", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 8, 0) };
                var download = new Button { Content = "Download update", Padding = new Thickness(8, 1, 8, 1), IsEnabled = updateVersion != null,
                    ToolTip = "Opens the download page in your browser" };
                updButtons.Children.Add(checkNow);
                updButtons.Children.Add(download);
                put(updButtons, 15, 0, 2);
                // Disables the button while the check runs. The done callback rewrites the status,
                // enables "Download update" only when a newer version was found, and re-enables
                // the button.
                checkNow.Click += delegate
                {
                    checkNow.IsEnabled = false;
                    updStatus.Text = "Checking...";
                    CheckForUpdate(true, () => { updStatus.Text = "Version " + Program.Version + ": " + updateStatus; download.IsEnabled = updateVersion != null; checkNow.IsEnabled = true; });
                };
                download.Click += (s, e) => OpenUpdatePage();
            }

            if (Installer.IsInstalledCopy)
            {
                var uninstall = new Button { Content = "Uninstall...", Width = 90, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                put(uninstall, 17, 0, 1);
                uninstall.Click += (s, e) => Uninstall(dlg);
            }

            // Resets the controls only; nothing is saved until Save. Several checkboxes are set to
            // true directly rather than read from the defaults object, and the layout and session
            // mode go back to their first entries.
            reset.Click += (s, e) =>
            {
                Settings d = Settings.Defaults();
                w1.Text = d.Warn1.ToString();
                w2.Text = d.Warn2.ToString();
                sm.Text = d.StaleMinutes.ToString();
                nt.IsChecked = true;
                nr.IsChecked = true;
                onTop.IsChecked = true;
                layout.SelectedIndex = 0;
                if (chkUpdates != null) chkUpdates.IsChecked = true;
                sessView.IsChecked = true;
                mode.SelectedIndex = 0;
                sw.Text = d.SwitchSeconds.ToString();
                l1.Text = d.SessLevel1.ToString();
                l2.Text = d.SessLevel2.ToString();
                blink.IsChecked = true;
                notifComp.IsChecked = true;
                hasPos = false;
                showPos();
                c1.Tag = d.ColorOk;
                c1.Background = Hex(d.ColorOk);
                c2.Tag = d.ColorWarn;
                c2.Background = Hex(d.ColorWarn);
                c3.Tag = d.ColorDanger;
                c3.Background = Hex(d.ColorDanger);
            };

            // The checks run in a fixed order and the first failure shows a message and keeps the
            // dialog open. For example, a first warning of 90 with a second of 80 is refused
            // because the first must be lower.
            save.Click += (s, e) =>
            {
                int a, b;
                if (!int.TryParse(w1.Text, out a) || !int.TryParse(w2.Text, out b) || a < 1 || b > 100 || a >= b)
                {
                    MessageBox.Show(dlg, "Warnings must be whole numbers from 1 to 100, and the first must be lower than the second.", "AI Usage Meter");
                    return;
                }
                int seconds;
                if (!int.TryParse(sw.Text, out seconds) || seconds < 0 || seconds > 99)
                {
                    MessageBox.Show(dlg, "\"Switch views every\" must be a whole number of seconds from 0 to 99.", "AI Usage Meter");
                    return;
                }
                int sl1, sl2;
                if (!int.TryParse(l1.Text, out sl1) || !int.TryParse(l2.Text, out sl2) || sl1 < 1 || sl2 > 100 || sl1 >= sl2)
                {
                    MessageBox.Show(dlg, "The Session view levels must be whole numbers from 1 to 100, yellow lower than red.", "AI Usage Meter");
                    return;
                }
                int minutes;
                if (!int.TryParse(sm.Text, out minutes) || minutes < 10 || minutes > 1440)
                {
                    MessageBox.Show(dlg, "\"Mark figures as old\" must be a whole number of minutes from 10 to 1440.", "AI Usage Meter");
                    return;
                }
                Settings s2 = new Settings
                {
                    Warn1 = a,
                    Warn2 = b,
                    Notify = nt.IsChecked == true,
                    NotifyReset = nr.IsChecked == true,
                    StaleMinutes = minutes,
                    AlwaysOnTop = onTop.IsChecked == true,
                    HasPosition = hasPos,
                    PosX = posX,
                    PosY = posY,
                    Layout = layout.SelectedIndex == 1 ? "vertical"
                           : layout.SelectedIndex == 2 ? "square" : "horizontal",
                    CheckUpdates = chkUpdates == null ? cur.CheckUpdates : chkUpdates.IsChecked == true,
                    SessionView = sessView.IsChecked == true,
                    SessionMode = mode.SelectedIndex == 1 ? "fullest" : "latest",
                    SwitchSeconds = seconds,
                    SessLevel1 = sl1,
                    SessLevel2 = sl2,
                    Blink = blink.IsChecked == true,
                    NotifyCompaction = notifComp.IsChecked == true,
                    ColorOk = (string)c1.Tag,
                    ColorWarn = (string)c2.Tag,
                    ColorDanger = (string)c3.Tag
                };
                // Settings are written before autostart. If either step throws, the live settings
                // field is left unchanged, although the file may already hold the new values.
                try
                {
                    SaveSettings(s2);
                    SetAutostart(autostart.IsChecked == true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dlg, "Could not save settings: " + ex.Message, "AI Usage Meter");
                    return;
                }
                // Clearing a saved position snaps the strip to the top centre at once. A newly
                // saved position is only applied by PlaceSaved at the next start, since the window
                // is already where it was saved from.
                bool oldHasPos = settings.HasPosition;
                settings = s2;
                Topmost = s2.AlwaysOnTop;
                if (oldHasPos && !s2.HasPosition) SnapTop();
                // Clearing warned and redrawing silently re-primes the usage warnings under the
                // new thresholds, so levels that are already crossed don't produce a burst of
                // balloons after saving.
                warned.Clear();
                silent = true;
                Refresh();
                silent = false;
                dlg.Close();
            };

            dlg.Content = grid;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Closes the dialog and then the strip only when the uninstall was confirmed and went
        /// ahead; a cancel keeps both open.
        /// </summary>
        void Uninstall(Window dlg)
        {
            if (!Installer.ConfirmAndUninstall(dlg, false)) return;
            dlg.Close();
            Close();
        }

        /// <summary>
        /// A modal message box with the running version and a fixed description of the program.
        /// </summary>
        void ShowAbout()
        {
            MessageBox.Show(
                "AI Usage Meter  -  version " + Program.Version + "\n\n" +
                "Made by Dradefen Briratro\n" +
                "Copyright (c) 2026 Dradefen Briratro. MIT License.\n\n" +
                "Shows your Claude 5-hour and weekly usage on top of your screen, with colours and warnings as you approach your limits.\n\nThe Session view shows how full the context window of your Claude Code sessions on this PC is, measured against the point where compaction starts.\n\nFigures update when a Claude Code session starts or replies. Usage in the Chat tab counts toward the limits but doesn't update the strip.\n\nIts only network use is the optional daily update check, which reads a small version file from torlaria.be. You can switch it off in Settings.\n\nUnofficial community project. Not affiliated with, endorsed by or sponsored by Anthropic. \"Claude\" is a trademark of Anthropic.",
                "About AI Usage Meter", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
