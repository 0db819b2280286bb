/*
 * Starts the customer helper in one of four modes chosen from the command line, then supplies the
 * pieces its window is built from. Main routes a self-test, a headless render, a post-update
 * restart or a normal launch, and reports startup failures to a temp file or a dialog.
 * ConnectingOrb draws either a rotating dot sphere or a pulsing progress bar capped by a small
 * sphere, driven by one stopwatch that animates for 4.8 seconds. NativePage holds a snapshot of
 * the native window's controls and classifies it into an EngineUpdate stage and message;
 * EnginePrompt turns the same snapshot into a question with button actions and a change key.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Obvito.Portlink.Customer
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // The self-test runs before any WPF Application exists and needs exactly two
                // arguments; its return value becomes the exit code.
                if (args.Length == 2 && args[0] == "--self-test")
                    return SelfTest.Run(args[1]);
                var application = new Application();
                var app = new CustomerApp();
                // Rendering takes the full path of the second argument and the third as the state
                // name, defaulting to "ready", and returns without running the message loop.
                if (args.Length >= 2 && args[0] == "--render")
                {
                    app.Render(Path.GetFullPath(args[1]), args.Length == 3 ? args[2] : "ready");
                    return 0;
                }
                // This mode needs exactly four arguments; args[2] is parsed as an integer only
                // when the window loads, not here.
                if (args.Length == 4 && args[0] == "--updated")
                {
                    // The address is restored before the window exists, while the startup
                    // confirmation, restore and update start wait for Loaded.
                    app.RestoreUpdateAddress();
                    app.Window.Loaded += async delegate {
                        CustomerUpdates.ConfirmStartup(args[1], int.Parse(args[2]), args[3]);
                        app.RestoreAfterUpdate();
                        await app.StartUpdates();
                    };
                }
                else if (args.Length == 0)
                {
                    app.RestoreUpdateAddress();
                    app.OfferRecovery();
                    app.Window.Loaded += async delegate { await app.StartUpdates(); };
                }
                else
                    throw new ArgumentException("Unsupported command-line arguments.");
                // Run blocks until the window closes; only then does Main return 0.
                application.Run(app.Window);
                return 0;
            }
            catch (Exception ex)
            {
                // With any arguments the full exception text goes to a fixed file in the temp
                // folder and no dialog appears; with none the user sees only ex.Message. Both
                // paths return 1.
                if (args.Length > 0)
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "OBVITO-PORTLINK-startup-error.txt"), ex.ToString());
                    return 1;
                }
                MessageBox.Show("PORTLINK could not start.\n\n" + ex.Message, "OBVITO PORTLINK", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }

    // Vector rendering keeps this 78-dot sphere crisp at any scaling. If
    // Windows client-area animation is off, the shape remains still.
    sealed class ConnectingOrb : FrameworkElement
    {
        const int Count = 78;
        static readonly Point3D[] Dots = BuildDots();
        /// <summary>
        /// Sixteen brushes of one pink with rising alpha, indexed by brightness in both drawing
        /// paths.
        /// </summary>
        static readonly SolidColorBrush[] Colors = BuildColors();
        static readonly SolidColorBrush Track = FrozenBrush(Color.FromRgb(0x33, 0x33, 0x33));
        static readonly SolidColorBrush Fill = FrozenBrush(Color.FromRgb(0xda, 0x3c, 0x58));
        static readonly SolidColorBrush Tip = FrozenBrush(Color.FromRgb(0x40, 0x19, 0x28));
        readonly System.Windows.Threading.DispatcherTimer timer;
        readonly Stopwatch clock;
        /// <summary>
        /// Set once in the constructor: true draws the horizontal meter, false the free-standing
        /// sphere.
        /// </summary>
        readonly bool progressMeter;
        double progress;

        internal ConnectingOrb(bool progressMeter = false)
        {
            clock = new Stopwatch();
            this.progressMeter = progressMeter;
            IsHitTestVisible = false;
            Focusable = false;
            // Render priority with a 40 ms interval gives about 25 redraws per second.
            timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            timer.Interval = TimeSpan.FromMilliseconds(40);
            timer.Tick += delegate {
                // After 4.8 seconds the clock and timer both stop, so Elapsed stays fixed and the
                // last frame is held; motion restarts from zero only after UpdateMotion has reset
                // the clock.
                if (clock.ElapsedMilliseconds >= 4800) { clock.Stop(); timer.Stop(); }
                InvalidateVisual();
            };
            IsVisibleChanged += delegate { UpdateMotion(); };
            // The static SystemParameters event is subscribed on Loaded and removed on Unloaded,
            // so an unloaded orb is not kept referenced by it.
            Loaded += delegate { SystemParameters.StaticPropertyChanged += AppearanceChanged; UpdateMotion(); };
            Unloaded += delegate { SystemParameters.StaticPropertyChanged -= AppearanceChanged; UpdateMotion(); };
        }
        /// <summary>
        /// Stores the value unclamped and redraws.
        /// </summary>
        internal void SetProgress(double value) { progress = value; InvalidateVisual(); }
        void AppearanceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        { if (e.PropertyName == "ClientAreaAnimation") UpdateMotion(); }
        void UpdateMotion()
        {
            // Animation runs only while loaded, visible and with Windows client-area animation on;
            // any other state resets the clock so the still frame is drawn at time zero.
            if (IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation)
            { clock.Start(); timer.Start(); }
            else
            {
                timer.Stop();
                clock.Reset();
            }
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext dc)
        {
            double seconds = clock.Elapsed.TotalSeconds;
            if (progressMeter) { DrawMeter(dc, seconds); return; }
            double size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 0.0)
                return;
            DrawSphere(dc, new Point(ActualWidth / 2.0, ActualHeight / 2.0), size, seconds);
        }
        /// <summary>
        /// For width 200 and progress 0.5, x is 100, dots are drawn for px 0 to 14, and the
        /// 14-pixel tip sits at x 100; the tip centre is clamped to the range 14 to 186 so it stays
        /// inside the bar.
        /// </summary>
        void DrawMeter(DrawingContext dc, double seconds)
        {
            double width = ActualWidth, middle = ActualHeight / 2.0;
            // Heights under 10 leave no room for the 10-pixel track, so nothing is drawn.
            if (width <= 0.0 || middle < 5.0)
                return;
            Rect track = new Rect(0.0, middle - 5.0, width, 10.0);
            dc.DrawRoundedRectangle(Track, null, track, 5.0, 5.0);
            if (progress <= 0.0)
                return;
            double x = width * progress;
            Rect fill = new Rect(0.0, track.Top, x, track.Height);
            dc.DrawRoundedRectangle(Fill, null, fill, 5.0, 5.0);
            // Clipping to the rounded fill keeps the jittered dots inside it; Pop below removes
            // the clip before the tip is drawn.
            dc.PushClip(new RectangleGeometry(fill, 5.0, 5.0));
            for (int px = 0; px * 7 < x; px++)
            {
                // pulse runs 0 to 1 and travels along the bar over time; the colour index 5 +
                // round(pulse*9) stays within 5 to 14.
                double pulse = 0.5 + 0.5 * Math.Sin(px * 0.86 - seconds * 3.3);
                // Fixed per-index sine offsets scatter each dot up to 2 pixels sideways and 2.7
                // vertically, identical on every frame.
                Point pixel = new Point(px * 7 + 3 + 2.0 * Math.Sin(px * 3.7), middle + 2.7 * Math.Sin(px * 2.4));
                double radius = 0.45 + 0.45 * pulse;
                dc.DrawEllipse(Colors[5 + (int)Math.Round(pulse * 9.0)], null, pixel, radius, radius);
            }
            dc.Pop();
            // The tip radius is 14 unless the bar is narrower than 28, where it becomes half the
            // width.
            double tip = Math.Min(14.0, width / 2.0);
            Point tipCenter = new Point(Math.Max(tip, Math.Min(width - tip, x)), middle);
            dc.DrawEllipse(Tip, null, tipCenter, tip * 0.86, tip * 0.86);
            DrawSphere(dc, tipCenter, tip * 2.0, seconds);
        }
        static void DrawSphere(DrawingContext dc, Point center, double size, double seconds)
        {
            // sine and cosine are of one angle growing at 0.72 rad/s, so the next lines rotate
            // each point about the vertical axis, with depth as the rotated Z used for tilt and
            // shading.
            double sine = Math.Sin(seconds * 0.72);
            double cosine = Math.Cos(seconds * 0.72);
            double radius = size * 0.38;
            for (int i = 0; i < Dots.Length; i++)
            {
                Point3D o = Dots[i];
                double depth = o.X * sine + o.Z * cosine;
                double x = center.X + (o.X * cosine - o.Z * sine) * radius;
                double y = center.Y + (o.Y * 0.94 + depth * 0.34) * radius;
                double ripple = 0.5 + 0.5 * Math.Sin(i * 1.82 - seconds * 2.6);
                // level spans 0.16 to 0.96: at depth 1 and full ripple it is 0.96, brush index
                // round(0.96*15)=14; at depth -1 and no ripple, index round(2.4)=2.
                double level = 0.16 + (depth + 1.0) * 0.15 + ripple * 0.5;
                // Dot radius runs from 1.2% to 2.7% of size as the ripple moves through the index
                // order.
                double dot = size * (0.012 + 0.015 * ripple);
                dc.DrawEllipse(Colors[(int)Math.Round(level * (Colors.Length - 1))], null, new Point(x, y), dot, dot);
            }
        }
        static SolidColorBrush FrozenBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            // Frozen brushes are read-only and can be shared by every orb instance.
            brush.Freeze();
            return brush;
        }
        static Point3D[] BuildDots()
        {
            var dots = new Point3D[Count];
            // Golden angle in radians (about 2.4), the per-point turn of a Fibonacci sphere
            // lattice.
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i < dots.Length; i++)
            {
                // y steps evenly from 1-1/78 down to -1+1/78, and circle is the ring radius at
                // that height, so each point lies on the unit sphere.
                double y = 1.0 - (2.0 * i + 1.0) / dots.Length;
                double circle = Math.Sqrt(1.0 - y * y);
                dots[i] = new Point3D { X = circle * Math.Cos(i * golden), Y = y, Z = circle * Math.Sin(i * golden) };
            }
            return dots;
        }
        static SolidColorBrush[] BuildColors()
        {
            var list = new SolidColorBrush[16];
            for (int i = 0; i < list.Length; i++)
                list[i] = FrozenBrush(Color.FromArgb((byte)(i * 17), 0xff, 0x9b, 0xaa));
            return list;
        }
        struct Point3D { internal double X, Y, Z; }
    }

    public sealed class EngineUpdate
    {
        public EngineStage Stage;
        public string Message;
        public EngineUpdate(EngineStage stage, string message) { Stage = stage; Message = message; }
    }

    sealed class NativeControl
    {
        public IntPtr Handle, Parent;
        public string ClassName = "", Text = "";
        public int Id;
        /// <summary>
        /// Any Incomplete control makes EnginePrompt.From replace the body and keep only the IDCANCEL
        /// and IDNO buttons.
        /// </summary>
        public bool Visible, Enabled, Incomplete;
        public Int64 Style;
    }
    sealed class NativePage
    {
        public IntPtr Handle;
        public int Pid;
        public string Title = "";
        public System.Collections.Generic.List<NativeControl> Controls = new System.Collections.Generic.List<NativeControl>();
        /// <summary>
        /// When several controls share an id a visible one wins; otherwise the first match, or
        /// null.
        /// </summary>
        public NativeControl Get(int id) { return Controls.FirstOrDefault(c => c.Id == id && c.Visible) ?? Controls.FirstOrDefault(c => c.Id == id); }
        public bool Has(int id) { return Get(id) != null; }
        /// <summary>
        /// Ampersands are stripped so a mnemonic label such as "&amp;Connect" still matches.
        /// </summary>
        public bool AddressPage { get { var box = Get(1042); var connect = Get(Native.IDOK); return box != null && box.ClassName.Equals("Edit", StringComparison.OrdinalIgnoreCase) && box.Visible && box.Enabled && connect != null && connect.Text.Replace("&", "").Trim() == "Connect"; } }
        /// <summary>
        /// AddressPage is checked first, which guarantees Get(Native.IDOK) is non-null for the two
        /// accesses after it.
        /// </summary>
        public bool ConnectReady { get { return AddressPage && Get(Native.IDOK).Enabled && Get(Native.IDOK).Visible; } }
        /// <summary>
        /// A page that also matches Agreement is never treated as the welcome page.
        /// </summary>
        public bool WelcomePage { get { var title = Get(1001); var body = Get(1002); var next = Get(Native.IDOK); return title != null && body != null && next != null && title.Visible && body.Visible && next.Visible && title.Text.StartsWith("Welcome", StringComparison.OrdinalIgnoreCase) && (body.Text.IndexOf("remote technician", StringComparison.OrdinalIgnoreCase) >= 0 || body.Text.IndexOf("initialization", StringComparison.OrdinalIgnoreCase) >= 0) && !Agreement; } }
        public bool ServicePage { get { return new[] { 1054, 1058, 1059, 1060 }.All(id => Get(id) != null && Get(id).Visible); } }
        public bool ConnectingPage { get { return Get(1057) != null && Get(1057).Visible && Get(1065) != null && Get(1065).Visible; } }
        public bool Agreement { get { return new[] { 1008, 1009, 1007 }.All(id => Get(id) != null && Get(id).Visible); } }
        /// <summary>
        /// Joins visible Static and RichEdit texts with blank lines, skipping the texts "Static"
        /// and "Progress1", anything of one character or less after trimming, and duplicates.
        /// </summary>
        public string Body { get { return string.Join("\n\n", Controls.Where(c => c.Visible && (c.ClassName == "Static" || c.ClassName.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)) && c.Text != "Static" && c.Text != "Progress1" && c.Text.Trim().Length > 1).Select(c => c.Text.Trim()).Distinct().ToArray()); } }
        /// <summary>
        /// Fixed phrases are matched anywhere in the lowercased Body, so such a phrase in any
        /// visible text counts.
        /// </summary>
        public bool Error { get { var text = Body.ToLowerInvariant(); return text.Contains("not compatible") || text.Contains("can not connect") || text.Contains("cannot connect") || text.Contains("no communication") || text.Contains("error code") || text.Contains("failed") || text.Contains("connection was broken"); } }
        public EngineUpdate Classify()
        {
            // Order matters: an error overrides every page, and the address, service and
            // connecting checks all precede the Setup fallback.
            if (Error) return new EngineUpdate(EngineStage.Attention, "The connection needs attention. Select View message for details and available actions.");
            if (AddressPage) return new EngineUpdate(EngineStage.Address, "Preparing the technician address.");
            if (ServicePage)
            {
                var next = Get(Native.IDOK);
                // Finished requires an enabled Finish button while IDCANCEL exists but is hidden.
                if (next != null && next.Visible && next.Enabled && next.Text.Replace("&", "").Trim() == "Finish" && Get(Native.IDCANCEL) != null && !Get(Native.IDCANCEL).Visible)
                    return new EngineUpdate(EngineStage.Finished, "Service is complete. Unplug your device, then select Finish.");
                var plug = Get(1054);
                var watch = Get(1058);
                // If any of 1054, 1058, 1059 is disabled, the first still-enabled one in the order
                // 1059, 1058, 1054 picks the stage; when all three are enabled or all disabled,
                // the result falls through to SessionOpen.
                if (plug != null && watch != null && Get(1059) != null && (!plug.Enabled || !watch.Enabled || !Get(1059).Enabled))
                {
                    if (Get(1059).Enabled) return new EngineUpdate(EngineStage.Servicing, "Your technician is servicing the device. Keep it connected until they finish.");
                    if (watch.Enabled) return new EngineUpdate(EngineStage.WaitingTechnician, "Your device is ready. Waiting for your technician to begin servicing it.");
                    if (plug.Enabled) return new EngineUpdate(EngineStage.WaitingDevice, "Plug your USB device in now. If it is already connected, unplug and reconnect it.");
                }
                return new EngineUpdate(EngineStage.SessionOpen, "The component is on its service screen. Checking the technician connection.");
            }
            if (ConnectingPage) return new EngineUpdate(EngineStage.Connecting, "Contacting your technician. Please wait for the connection to complete.");
            return new EngineUpdate(EngineStage.Setup, "Preparing the connection components. This may take a moment.");
        }
    }
    sealed class PromptAction { public int Id; public string Label; public bool Enabled; }
    sealed class EnginePrompt
    {
        public string Key, Title, Body;
        public System.Collections.Generic.List<PromptAction> Actions = new System.Collections.Generic.List<PromptAction>();
        public static EnginePrompt From(NativePage page)
        {
            // One incomplete control switches the rest of this method into a restricted mode.
            bool incomplete = page.Controls.Any(c => c.Incomplete);
            var prompt = new EnginePrompt { Title = page.Agreement ? "Component license agreement" : "Session message", Body = page.Body };
            // Empty text gets a generic body, which the incomplete case then overrides.
            if (prompt.Body.Length == 0) prompt.Body = "An additional setup step requires a response. Available actions are shown below.";
            if (incomplete)
                prompt.Body = "The component returned more text than can be read safely. End this session and contact your technician; this step has not been accepted.";
            foreach (var button in page.Controls.Where(c => c.ClassName.Equals("Button", StringComparison.OrdinalIgnoreCase) && c.Visible && c.Text.Length > 0))
                if (!incomplete || button.Id == Native.IDCANCEL || button.Id == Native.IDNO) prompt.Actions.Add(new PromptAction { Id = button.Id, Label = button.Text.Replace("&", "").Trim(), Enabled = button.Enabled });
            // Appended after the button scan, so it appears only when no visible labelled button
            // passed the filter.
            if (prompt.Actions.Count == 0) prompt.Body += "\n\nNo response button is available yet. You can request Disconnect from the session window.";
            // The hash input is the handle, body and each action as id:label:enabled, joined with
            // "|"; for handle 4660 with one enabled Cancel button it reads "4660|" + body +
            // "|2:Cancel:True", so any change in text, buttons or their state changes it.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(((long)page.Handle).ToString() + "|" + prompt.Body + "|" + string.Join("|", prompt.Actions.Select(a => a.Id + ":" + a.Label + ":" + a.Enabled)))))
                prompt.Key = EngineBridge.Hash(stream);
            return prompt;
        }
    }
}
