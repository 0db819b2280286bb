/*
 * Runs the customer window. It loads the layout and logo from embedded resources, wires every
 * button, and starts an engine session from a pasted address through Connect. While a session
 * runs, a 200 ms dispatcher timer calls Poll, which fetches an EngineUpdate on a worker thread and
 * passes it to Apply, which redraws titles, status pill, dots and buttons for that stage. Engine
 * prompts are split into pages that fit the message panel and answered by prompt key and action
 * id. Ending goes through End; Poll then sees the engine inactive, disposes it and calls Reset,
 * and a window close requested mid-session waits for that. A capped in-memory log feeds redacted
 * diagnostics written on failure or saved on request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;
using Ellipse = System.Windows.Shapes.Ellipse;
using Obvito.Valsafen.Customer;

namespace Obvito.Portlink.Customer {
  /// <summary>
  /// Fields are read and written from UI event handlers and timer ticks on the dispatcher thread;
  /// only the engine's Start and Poll calls are pushed to worker threads with Task.Run.
  /// </summary>
  internal sealed class CustomerApp {
    /// <summary>
    /// Used only by RestoreAfterUpdate to bring a hidden or minimized window back.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr handle, int command);
    /// <summary>
    /// Counts as a session while a launch is in flight, while the engine reports active, or while
    /// EngineBridge still reports a recovery address. That means it can be true before this
    /// instance has created any engine.
    /// </summary>
    internal bool HasSession => launching || (engine != null && engine.Active) || EngineBridge.RecoveryAddress() != null;

    internal async Task StartUpdates() {
      updates = new CustomerUpdates(this);
      await updates.Start();
    }

    /// <summary>
    /// RestoreUpdateAddress reads address.txt from the updates folder under local application data.
    /// The saved address is found again only when root is that folder.
    /// </summary>
    internal void SaveUpdateAddress(string root) {
      File.WriteAllText(Path.Combine(root, "address.txt"), Find<TextBox>("AddressInput").Text);
    }

    internal void RestoreUpdateAddress() {
      var address = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBVITO", "PortlinkCustomer", "updates", "address.txt");
      // The file is deleted right after reading, so a saved address is restored at most once.
      if (File.Exists(address)) { SetEndpoint(File.ReadAllText(address)); File.Delete(address); }
    }
    public Window Window { get { return window; } }

    /// <summary>
    /// By default the diagnostics file sits in local application data. The internal constructor
    /// lets a caller choose another path.
    /// </summary>
    public CustomerApp() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBVITO", "PortlinkCustomer", "last-diagnostics.txt")) {}
    private readonly Window window;
    private EngineBridge engine;
    private readonly DispatcherTimer timer = new DispatcherTimer();
    private bool polling;
    private bool launching;
    private bool allowClose;
    private CustomerUpdates updates;
    /// <summary>
    /// Latches true once any connected stage has been applied and stays true until Reset. The
    /// connected layout therefore stays on screen through Ending, ConnectionLost and similar later
    /// stages.
    /// </summary>
    private bool connectedScreen;
    /// <summary>
    /// Set when the window is closed during an active session. Poll closes the window for real once
    /// the engine has stopped, unless the engine stays active without closing the session.
    /// </summary>
    private bool closeAfterSession;
    /// <summary>
    /// Chosen by End when the Ending stage is entered, so the button text stays the same across
    /// repeated Ending updates.
    /// </summary>
    private string endingLabel = "Disconnecting…";
    private DateTime sessionStart;
    private EngineStage? lastStage;
    /// <summary>
    /// Key of the prompt last shown by Poll, so the same prompt is not reopened on every 200 ms
    /// tick.
    /// </summary>
    private string lastPromptKey;
    private string lastControlObservation;
    /// <summary>
    /// Last redacted failure text. An identical repeat is neither logged nor rewritten to disk.
    /// </summary>
    private string lastFailure;
    private readonly string diagnosticPath;
    /// <summary>
    /// Rolling log kept by Log at no more than 150 entries.
    /// </summary>
    private readonly List<string> diagnostics = new List<string>();
    private EnginePrompt shownPrompt;
    /// <summary>
    /// Body text of shownPrompt, cut into pages by ShowPrompt. promptPage indexes into this list.
    /// </summary>
    private List<string> promptPages = new List<string>();
    private int promptPage;
    private EngineUpdate currentUpdate;
    internal CustomerApp(string logPath) {
      diagnosticPath = logPath;
      // Every later Find call depends on named elements in this XAML resource. A missing name
      // yields a null element, and Find's cast throws if the element has the wrong type.
      using(Stream layout = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.Window")) window = (Window)XamlReader.Load(layout);
      // Each of the four grids gets its own orb instance, because a WPF element can have only one
      // parent.
      foreach (var child in new string[]{"BusyBar","PulseView","DisconnectOrb","UpdateProgress"}) Find<Grid>(child).Children.Add(new ConnectingOrb(false));
      // The meter runs from 0 to 100 while the orb takes a fraction, so a value of 40 becomes 0.4.
      var meterGraphic=new ConnectingOrb(true); Find<Grid>("UpdateMeterPanel").Children.Add(meterGraphic); Find<ProgressBar>("UpdateMeter").ValueChanged+=(sender,e)=>meterGraphic.SetProgress(e.NewValue/100);
      BitmapImage logo = new BitmapImage();
      // OnLoad makes EndInit decode the image fully. Only then can the stream be disposed on the
      // next line and the frozen bitmap be shared by the two images and the window icon.
      logo.BeginInit(); logo.CacheOption = BitmapCacheOption.OnLoad;
      logo.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.Logo");
      logo.EndInit(); logo.StreamSource.Dispose(); logo.Freeze();
      Find<Image>("HeroLogo").Source = logo; Find<Image>("TitleLogo").Source = logo; window.Icon = logo;
      // The brand logo resource is optional. The about logo becomes visible only when the resource
      // exists.
      using(Stream brand = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.BrandLogo")) if (brand != null) { BitmapImage brandLogo = new BitmapImage(); brandLogo.BeginInit(); brandLogo.CacheOption = BitmapCacheOption.OnLoad; brandLogo.StreamSource = brand; brandLogo.EndInit(); brandLogo.Freeze(); Find<Image>("AboutLogo").Source = brandLogo; Find<Image>("AboutLogo").Visibility = Visibility.Visible; }
      // Presses that start on a title-bar button are skipped so they do not turn into a drag.
      // DragMove throws InvalidOperationException when the left button is no longer down, and that
      // case is ignored.
      Find<Border>("TitleBar").MouseLeftButtonDown += (sender, e) => { if (!(e.OriginalSource is Button)) { try { window.DragMove(); } catch (InvalidOperationException) { } } };
      Click("Minimize", (a, b) => window.WindowState = WindowState.Minimized);
      Click("CloseWindow", (a, b) => window.Close());
      // ExternalException covers the clipboard being held by another process. The user is pointed
      // to Ctrl+V instead.
      Click("PasteAddress", (a, b) => { try { if (Clipboard.ContainsText()) Find<TextBox>("AddressInput").Text = Clipboard.GetText().Trim(); } catch (ExternalException) { InputError("The clipboard is busy. Try Ctrl+V in the address field."); } });
      Find<TextBox>("AddressInput").TextChanged += (a, b) => Find<TextBlock>("AddressPlaceholder").Visibility = Find<TextBox>("AddressInput").Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
      Find<TextBox>("AddressInput").GotKeyboardFocus += (a, b) => Find<Border>("AddressBorder").BorderBrush = Brush("#D10101");
      Find<TextBox>("AddressInput").LostKeyboardFocus += (a, b) => Find<Border>("AddressBorder").BorderBrush = Brush("#31FFFFFF");
      Click("ConnectButton", async (a, b) => await Connect());
      // One button, two roles: it reopens a pending engine prompt, or in the Attention stage
      // without a prompt it asks the engine to retry. In any other state the click does nothing.
      Click("OpenEngine", (a, b) => { if (engine != null && engine.Prompt != null) ShowPromptSafely(engine.Prompt); else if (lastStage == EngineStage.Attention && engine != null) engine.RequestRetry(); });
      Click("EndSession", (a, b) => End());
      Click("ConnectedDisconnect", (a, b) => End());
      // The connected layout's action button reuses the handler above by raising a click on
      // OpenEngine, so both stay in step.
      Click("ConnectedAction", (a, b) => Find<Button>("OpenEngine").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
      Click("BackToStart", (a, b) => Reset());
      Click("HelpButton", (a, b) => Overlay("Let's get you connected.", "1. Paste the technician's hostname:port address once and click Connect.\n\n2. Watch the connection and USB device status here. Any session message also appears in PORTLINK.\n\n3. Keep the device plugged in until your technician finishes. When the technician disconnects, PORTLINK returns to the connection screen automatically.\n\nAfter an unexpected app exit, reopen PORTLINK to resume control of the active session."));
      Click("AboutButton", (a, b) => ShowAbout());
      Click("WhatsAppButton", (a, b) => OpenWhatsApp());
      // Hands the default-button role back to Connect, so Enter connects again after the overlay
      // closes.
      Click("DismissOverlay", (a, b) => { Find<Border>("Overlay").Visibility = Visibility.Collapsed; Find<Button>("DismissOverlay").IsDefault = false; Find<Button>("ConnectButton").IsDefault = true; });
      Click("SaveDiagnostics", (a, b) => SaveDiagnostics());
      Click("PreviousPromptPage", (a, b) => { if (promptPage > 0) { promptPage--; DrawPromptPage(); } });
      Click("NextPromptPage", (a, b) => { if (promptPage + 1 < promptPages.Count) { promptPage++; DrawPromptPage(); } });
      Click("CloseEnginePrompt", (a, b) => Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed);
      window.Closing += OnClosing;
      timer.Interval = TimeSpan.FromMilliseconds(200);
      // Ticks can fire while an earlier Poll is still awaiting. Poll's polling flag makes those
      // extra ticks skip the engine call.
      timer.Tick += async (a, b) => await Poll();
      Log("Customer interface started; no engine launched.");
    }
    /// <summary>
    /// ShowWindow command 9 restores a minimized window to its normal size before Activate brings
    /// it to the front.
    /// </summary>
    internal void RestoreAfterUpdate() { window.ShowActivated=true; window.WindowState=WindowState.Normal; window.Show(); ShowWindow(new WindowInteropHelper(window).Handle,9); window.Activate(); }

    /// <summary>
    /// Opens the chat link through the shell's default handler. If no handler can start, an overlay
    /// gives the same contact details to use by hand.
    /// </summary>
    private void OpenWhatsApp() {
      try { using (Process.Start(new ProcessStartInfo("https://wa.me/15555550100") { UseShellExecute = true })) { } }
      catch (Win32Exception) { Overlay("Couldn't open WhatsApp", "Open https://wa.me/15555550100 in your browser, or contact +15555550100 on WhatsApp."); }
      catch (InvalidOperationException) { Overlay("Couldn't open WhatsApp", "Open https://wa.me/15555550100 in your browser, or contact +15555550100 on WhatsApp."); }
    }

    /// <summary>
    /// The cast throws InvalidCastException when the named element has another type, and returns
    /// null when the name is not found.
    /// </summary>
    private T Find<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }
    private void Click(string name, RoutedEventHandler callback) { Find<Button>(name).Click += callback; }
    private static Brush Brush(string color) { return (Brush)new BrushConverter().ConvertFromString(color); }
    /// <summary>
    /// Entries are stamped with round-trip UTC time. When a 151st entry arrives, the oldest is
    /// dropped, so the file always holds the latest 150.
    /// </summary>
    private void Log(string line) { diagnostics.Add(DateTime.UtcNow.ToString("o") + " " + line); if (diagnostics.Count > 150) diagnostics.RemoveAt(0); }
    /// <summary>
    /// Header lines, a blank line, then the log entries joined with CRLF. This same text is written
    /// by LogFailure and by SaveDiagnostics.
    /// </summary>
    private string DiagnosticText() { return "OBVITO PORTLINK Customer 0.3.3 beta" + "\r\n" + "Engine SHA256: " + EngineBridge.InstallerHash + "\r\n" + "Endpoint and user-folder paths are redacted; no USB identifiers are collected.\r\n\r\n" + string.Join("\r\n", diagnostics); }
    /// <summary>
    /// Builds the failure text and adds the native code for Win32 errors. It then redacts the
    /// engine address and the user profile path, drops an exact repeat, and rewrites the whole
    /// diagnostics file.
    /// </summary>
    private void LogFailure(string context, Exception error) {
      string text = context + ": " + error;
      Win32Exception native = error as Win32Exception;
      if (native != null) text = context + " (Windows error " + native.NativeErrorCode + "): " + error;
      // Redaction uses the address of the engine currently held, so it applies only while an
      // engine object exists.
      string endpoint = engine == null ? "" : engine.Address;
      if (!string.IsNullOrEmpty(endpoint)) text = text.Replace(endpoint, "[endpoint]");
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); if (string.IsNullOrEmpty(home)) home = Environment.GetEnvironmentVariable("USERPROFILE");
      if (!string.IsNullOrEmpty(home)) text = text.Replace(home, "[user]");
      // The comparison is made after redaction. An error raised on every poll tick is logged once,
      // until a different failure comes between.
      if (text == lastFailure) return;
      lastFailure = text; Log(text);
      // IO and access errors while writing are ignored, so a failed write does not interrupt the
      // caller's handling.
      try { Directory.CreateDirectory(Path.GetDirectoryName(diagnosticPath)); File.WriteAllText(diagnosticPath, DiagnosticText(), Encoding.UTF8); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Red text marks an error. Reset turns the same block back into the grey example hint.
    /// </summary>
    private void InputError(string value) { Find<TextBlock>("InputError").Text = value; Find<TextBlock>("InputError").Foreground = Brush("#FF9EA7"); }
    public void SetEndpoint(string value) { Find<TextBox>("AddressInput").Text = value; }

    /// <summary>
    /// Only relabels the connect screen and fills in the address. The resume itself goes through
    /// the normal Connect path with that address.
    /// </summary>
    public void OfferRecovery() {
      string address = EngineBridge.RecoveryAddress();
      if (address == null) return;
      SetEndpoint(address);
      Find<TextBlock>("Heading").Text = "Resume your USB session.";
      Find<TextBlock>("Subheading").Text = "Reconnect PORTLINK to the session already running.";
      Find<TextBlock>("ConnectLabel").Text = "Resume session";
    }
    public async Task Connect() {
      // Refuses while an update blocks connecting, while a launch is running, or while an engine
      // is already active, so double clicks cannot start two engines.
      if ((updates != null && updates.BlocksConnection) || launching || (engine != null && engine.Active)) return; string endpoint, reason;
      if (!Endpoint.TryParse(Find<TextBox>("AddressInput").Text, out endpoint, out reason)) { InputError(reason); return; }
      // launching and the disabled button are always restored in the finally block, whichever
      // branch the launch ends in.
      launching = true; Find<Button>("ConnectButton").IsEnabled = false;
      try {
        engine = new EngineBridge();
        sessionStart = DateTime.UtcNow;
        Find<TextBlock>("SessionAddress").Text = endpoint;
        // The session view and the Setup stage are shown before Start, so the user sees progress
        // while the engine launches.
        Find<StackPanel>("ConnectView").Visibility = Visibility.Collapsed; Find<StackPanel>("SessionView").Visibility = Visibility.Visible;
        Apply(new EngineUpdate(EngineStage.Setup, "Preparing the connection components. Please wait."));
        // Start runs on a worker thread to keep the window responsive. Its exceptions surface at
        // this await and reach the catch blocks below.
        await Task.Run(() => engine.Start(endpoint));
        // The polling timer starts only after a successful Start, so Poll never runs against an
        // engine that failed to launch.
        Find<TextBlock>("SessionAddress").Text = engine.Address; Log("Verified bundled engine and started customer session. Endpoint omitted from diagnostics."); timer.Start();
      } catch (Win32Exception error) {
        Log("Engine launch Win32 error: " + error.NativeErrorCode);
        // The 1223 branch is treated as a cancelled Windows permission prompt. Reset runs first
        // because it would overwrite the message that InputError sets next.
        if (error.NativeErrorCode == 1223) { Reset(); InputError("Windows permission was cancelled. Press Connect when you're ready."); }
        else ShowLaunchFailure("The connection component could not start (Windows error " + error.NativeErrorCode + ").");
      } catch (InvalidOperationException error) { Log("Engine launch blocked: existing session or unavailable process."); ShowLaunchFailure(error.Message); } catch (Exception error) { Log("Engine launch failed: " + error.GetType().Name); ShowLaunchFailure("The connection component could not start. Save diagnostics from Help and contact your technician."); } finally { launching = false; Find<Button>("ConnectButton").IsEnabled = true; }
    }

    /// <summary>
    /// If the engine became active despite the exception, the session is kept: it shows the
    /// Attention stage and polling resumes. Otherwise the engine is disposed and the Ended stage is
    /// shown.
    /// </summary>
    private void ShowLaunchFailure(string message) {
      if (engine != null && engine.Active) { Apply(new EngineUpdate(EngineStage.Attention, message)); timer.Start(); return; }
      if (engine != null) engine.Dispose();
      Apply(new EngineUpdate(EngineStage.Ended, message)); Find<TextBlock>("SessionTitle").Text = "Unable to start";
      // Connect switches to the session view before starting, so this branch covers a caller that
      // reaches here from the connect screen.
      if (Find<StackPanel>("SessionView").Visibility != Visibility.Visible) InputError(message);
    }
    /// <summary>
    /// The elapsed clock updates on every tick, even when a poll is still in flight. For example,
    /// 125 seconds shows as "02:05 elapsed".
    /// </summary>
    private async Task Poll() {
      if (engine != null && engine.Active) { TimeSpan elapsed = DateTime.UtcNow - sessionStart; Find<TextBlock>("Elapsed").Text = ((int)elapsed.TotalMinutes).ToString("00") + ":" + elapsed.Seconds.ToString("00") + " elapsed"; }
      // If the engine is still active but no longer closing the session, any pending close is
      // dropped, so a declined disconnect does not close the window later. Control observations
      // are logged only when they change.
      if (polling || engine == null) return; polling = true; try { EngineUpdate update = await Task.Run(() => engine.Poll()); if (closeAfterSession && engine.Active && !engine.ClosingSession) closeAfterSession = false; Apply(update); if (engine.LastFailure != null) LogFailure("Engine observation", engine.LastFailure); if (engine.LastObservation != lastControlObservation) { lastControlObservation = engine.LastObservation; if (lastControlObservation != null) Log("Observed controls: " + lastControlObservation); } RefreshSessionAction();
        // A prompt opens once per distinct key. When the engine has no prompt, the prompt overlay
        // is hidden so a stale message does not linger.
        if (engine.Prompt != null && engine.Prompt.Key != lastPromptKey) { lastPromptKey = engine.Prompt.Key; ShowPromptSafely(engine.Prompt); }
        else if (engine.Prompt == null) { lastPromptKey = null; Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed; } }
      catch (Exception error) { LogFailure("Session update", error); Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed; Apply(new EngineUpdate(engine.Active ? EngineStage.Unavailable : EngineStage.Ended, engine.Active ? "Connection status is unavailable. You can request Disconnect or save diagnostics from Help." : "The customer connection component has closed.")); RefreshSessionAction(); }
      finally { polling = false; if (engine != null && !engine.Active) { timer.Stop(); Find<Border>("Overlay").Visibility = Visibility.Collapsed; Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed;
        // The failure recorded before Dispose is captured first, so only a new failure raised by
        // Dispose is logged as cleanup.
        try { Exception exited = engine.LastFailure; engine.Dispose(); if (engine.LastFailure != null && !object.ReferenceEquals(engine.LastFailure, exited)) LogFailure("Session cleanup", engine.LastFailure); }
        catch (Exception error) { LogFailure("Session cleanup", error); }
        // closeAfterSession is read before Reset because Reset clears it. allowClose lets
        // OnClosing pass this second close without cancelling.
        bool close = closeAfterSession; Reset(); if (close) { allowClose = true; window.Close(); } } }
    }
    /// <summary>
    /// Maps one stage onto every status element. The titles dictionary must contain every
    /// EngineStage the engine can report, or the indexer throws KeyNotFoundException.
    /// </summary>
    private void Apply(EngineUpdate update) {
      currentUpdate = update;
      if (lastStage != update.Stage) { Log("Engine stage: " + update.Stage); lastStage = update.Stage; }
      var titles = new Dictionary<EngineStage, string> { { EngineStage.Setup, "Preparing your session" }, { EngineStage.Address, "Setting up your connection" }, { EngineStage.Connecting, "Connecting to technician" }, { EngineStage.SessionOpen, "Connected to technician" }, { EngineStage.WaitingDevice, "Connected · plug in your device" }, { EngineStage.WaitingTechnician, "Waiting for your technician" }, { EngineStage.Servicing, "Your device is being serviced" }, { EngineStage.Finished, "Device service complete" }, { EngineStage.Attention, "Your attention is needed" }, { EngineStage.ConnectionLost, "Technician connection lost" }, { EngineStage.Unavailable, "Checking session status" }, { EngineStage.Ending, "Ending your session" }, { EngineStage.Ended, "Session closed" }, { EngineStage.LaunchingEngine, "Preparing your session" } };
      Find<TextBlock>("SessionTitle").Text = titles[update.Stage]; Find<TextBlock>("SessionMessage").Text = update.Message;
      Find<TextBlock>("Heading").Text = "Your USB session."; Find<TextBlock>("Subheading").Text = update.Stage == EngineStage.Ended ? "You can close PORTLINK or start another session." : "Keep PORTLINK open while your device is being serviced.";
      // For example, Finished counts as connected and shows COMPLETE, ConnectionLost shows
      // DISCONNECTED, and Setup, Address and Connecting fall through to CONNECTING.
      bool connected = update.Stage == EngineStage.SessionOpen || update.Stage == EngineStage.WaitingDevice || update.Stage == EngineStage.WaitingTechnician || update.Stage == EngineStage.Servicing || update.Stage == EngineStage.Finished; Find<TextBlock>("StatusPill").Text = connected ? (update.Stage == EngineStage.Finished ? "COMPLETE" : "CONNECTED") : (update.Stage == EngineStage.Ended || update.Stage == EngineStage.ConnectionLost ? "DISCONNECTED" : (update.Stage == EngineStage.Unavailable ? "STATUS UNAVAILABLE" : (update.Stage == EngineStage.Ending ? "DISCONNECTING" : (update.Stage == EngineStage.Attention ? "ACTION NEEDED" : "CONNECTING"))));
      // Amber marks Attention and Unavailable, green marks the connected stages, and red marks
      // everything else.
      Find<Ellipse>("StatusDot").Fill = Brush(update.Stage == EngineStage.Attention || update.Stage == EngineStage.Unavailable ? "#FFC076" : (connected ? "#73D79D" : "#E55B64"));
      bool busy = update.Stage == EngineStage.Setup || update.Stage == EngineStage.Address || update.Stage == EngineStage.Connecting || update.Stage == EngineStage.Ending;
      Find<Grid>("BusyBar").Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
      // Ended swaps the end button for BackToStart. The end button reads Finish after service is
      // complete, uses endingLabel while ending, and is disabled during Ending and Ended.
      Find<Button>("BackToStart").Visibility = update.Stage == EngineStage.Ended ? Visibility.Visible : Visibility.Collapsed; Find<Button>("EndSession").Visibility = update.Stage == EngineStage.Ended ? Visibility.Collapsed : Visibility.Visible; string endButtonText = update.Stage == EngineStage.Finished ? "Finish" : (update.Stage == EngineStage.Ending ? endingLabel : "Disconnect"); Find<Button>("EndSession").Content = endButtonText; Find<Button>("EndSession").IsEnabled = update.Stage != EngineStage.Ending && update.Stage != EngineStage.Ended; Find<Button>("OpenEngine").IsEnabled = update.Stage != EngineStage.Ended;
      bool servicing = connected && update.Stage != EngineStage.Finished;
      // Only sets the flag, never clears it. Reset is the single place that returns to the
      // standard layout.
      if (connected) connectedScreen = true;
      Find<Grid>("StandardView").Visibility = connectedScreen ? Visibility.Collapsed : Visibility.Visible; Find<Grid>("ConnectedView").Visibility = connectedScreen ? Visibility.Visible : Visibility.Collapsed;
      Find<Grid>("PulseView").Visibility = servicing ? Visibility.Visible : Visibility.Collapsed;
      Find<Grid>("DisconnectOrb").Visibility = update.Stage == EngineStage.Ending ? Visibility.Visible : Visibility.Collapsed; Find<Ellipse>("InactiveSessionDot").Visibility = servicing || update.Stage == EngineStage.Ending ? Visibility.Collapsed : Visibility.Visible; Find<Ellipse>("InactiveSessionDot").Fill = Brush(update.Stage == EngineStage.Attention || update.Stage == EngineStage.Unavailable ? "#FFC076" : (update.Stage == EngineStage.Finished ? "#73D79D" : "#8A7F96"));
      // Stages without their own wording fall back to the stage title, such as Attention showing
      // "Your attention is needed".
      Find<TextBlock>("ConnectedMessage").Text = servicing ? "Any Device You Plug in Now Will Be Redirected to the Technician" : (update.Stage == EngineStage.Ending ? "Disconnecting from your technician" : (update.Stage == EngineStage.ConnectionLost ? "Your technician has disconnected" : (update.Stage == EngineStage.Unavailable ? "Checking your connection" : (update.Stage == EngineStage.Finished ? "Your device service is complete" : titles[update.Stage]))));
      // While ending, the hint says whether the window will close or return to the connection
      // screen, based on closeAfterSession.
      Find<TextBlock>("ConnectedHint").Text = servicing ? "Keep PORTLINK open while your technician works." : (update.Stage == EngineStage.Ending ? (closeAfterSession ? "PORTLINK will close when the session has ended." : "The connection screen will return when the session has ended.") : update.Message);
      Find<Button>("ConnectedDisconnect").Content = endButtonText; Find<Button>("ConnectedDisconnect").IsEnabled = update.Stage != EngineStage.Ending && update.Stage != EngineStage.Ended; RefreshSessionAction();
    }
    /// <summary>
    /// The extra action appears when a prompt is pending or the stage is Attention. When it is
    /// hidden, the disconnect button spans all three columns; otherwise it moves to column 2.
    /// </summary>
    private void RefreshSessionAction() {
      bool prompted = engine != null && engine.Prompt != null; bool retry = !prompted && currentUpdate != null && currentUpdate.Stage == EngineStage.Attention;
      Visibility action = prompted || retry ? Visibility.Visible : Visibility.Collapsed; Find<Button>("OpenEngine").Visibility = action; Find<Button>("OpenEngine").Content = prompted ? "View message" : "Retry";
      Find<Button>("ConnectedAction").Visibility = action; Find<Button>("ConnectedAction").Content = prompted ? "View message" : "Retry"; Grid.SetColumn(Find<Button>("ConnectedDisconnect"), action == Visibility.Visible ? 2 : 0); Grid.SetColumnSpan(Find<Button>("ConnectedDisconnect"), action == Visibility.Visible ? 1 : 3);
    }
    /// <summary>
    /// Works only with an active engine. It asks for a finish after completed service and a normal
    /// end otherwise. The Ending stage is shown at once, and the actual teardown happens when Poll
    /// later sees the engine inactive.
    /// </summary>
    private void End() { if (engine == null || !engine.Active) return; if (lastStage != EngineStage.Ending) endingLabel = lastStage == EngineStage.Finished ? "Finishing session…" : "Disconnecting…"; if (lastStage == EngineStage.Finished) engine.RequestFinish(); else engine.RequestEnd(); Apply(new EngineUpdate(EngineStage.Ending, "Ending the session. Respond to any confirmation shown here.")); Log("Customer requested session close; no forced termination."); }
    /// <summary>
    /// Refuses while the engine is active, so the session screen cannot be dropped under a running
    /// session.
    /// </summary>
    private void Reset() {
      if (engine != null && engine.Active) return;
      // Clears all per-session state, including a pending close, so the next Connect starts clean.
      timer.Stop(); if (engine != null) engine.Dispose(); engine = null; lastStage = null; lastPromptKey = null; lastControlObservation = null; shownPrompt = null; connectedScreen = false; closeAfterSession = false;
      Find<Grid>("ConnectedView").Visibility = Visibility.Collapsed; Find<Grid>("PulseView").Visibility = Visibility.Collapsed; Find<Grid>("StandardView").Visibility = Visibility.Visible; Find<StackPanel>("ConnectView").Visibility = Visibility.Visible; Find<StackPanel>("SessionView").Visibility = Visibility.Collapsed;
      Find<TextBlock>("Heading").Text = "Connect to your technician."; Find<TextBlock>("Subheading").Text = "Paste the tunnel address your technician sent you."; Find<TextBlock>("StatusPill").Text = "READY TO CONNECT"; Find<Ellipse>("StatusDot").Fill = Brush("#9991A7"); Find<TextBlock>("ConnectLabel").Text = "Connect to technician"; currentUpdate = null; promptPages.Clear(); promptPage = 0; sessionStart = DateTime.MinValue;
      Find<Border>("Overlay").Visibility = Visibility.Collapsed; Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed; Find<WrapPanel>("EnginePromptActions").Children.Clear(); Find<TextBlock>("Elapsed").Text = "00:00 elapsed"; Find<TextBlock>("SessionAddress").Text = ""; Find<TextBlock>("InputError").Text = "(Example) 111.222.333.444:55555"; Find<TextBlock>("InputError").Foreground = Brush("#91869C"); Find<Button>("DismissOverlay").IsDefault = false; Find<Button>("ConnectButton").IsDefault = true; Find<Button>("ConnectButton").IsEnabled = true; Find<TextBox>("AddressInput").Focus(); Find<TextBox>("AddressInput").SelectAll();
    }
    /// <summary>
    /// The close is cancelled while a launch runs, and turned into an End request with a deferred
    /// close while a session is active. Otherwise the timer stops and any engine is disposed.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e) {
      if (!allowClose && launching) {
        e.Cancel = true; Overlay("Your connection is starting", "Please wait for the connection component to finish starting, then close PORTLINK to end the session.");
      } else if (!allowClose && engine != null && engine.Active) { e.Cancel = true; closeAfterSession = true; End(); }
      else { timer.Stop(); if (engine != null) engine.Dispose(); }
    }
    /// <summary>
    /// Calls Overlay first, because Overlay resets the footer, the save button and the title size
    /// that this method then changes.
    /// </summary>
    private void ShowAbout() { Overlay("OBVITO PORTLINK Customer Module v0.3.3", "Connect to your technician through OBVITO PORTLINK for remote device servicing."); Find<TextBlock>("OverlayTitle").FontSize = 16; Find<StackPanel>("AboutFooter").Visibility = Visibility.Visible; Find<Button>("SaveDiagnostics").Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Makes the dismiss button the default and focused, so Enter closes the overlay instead of
    /// connecting.
    /// </summary>
    private void Overlay(string title, string text) { Find<StackPanel>("AboutFooter").Visibility = Visibility.Collapsed; Find<Button>("SaveDiagnostics").Visibility = Visibility.Visible; Find<TextBlock>("OverlayTitle").FontSize = 17; Find<TextBlock>("OverlayTitle").Text = title; Find<TextBlock>("OverlayText").Text = text; Find<Border>("Overlay").Visibility = Visibility.Visible; Find<Button>("ConnectButton").IsDefault = false; Find<Button>("DismissOverlay").IsDefault = true; Find<Button>("DismissOverlay").Focus(); }
    private void ShowPrompt(EnginePrompt prompt) {
      // Pages are measured with a TextBlock that uses the window font at size 10 with 15-unit
      // lines, which must match the prompt body styling for pages to fit.
      shownPrompt = prompt; promptPage = 0; promptPages.Clear(); string rest = prompt.Body; TextBlock measure = new TextBlock { FontFamily = window.FontFamily, FontSize = 10, LineHeight = 15, TextWrapping = TextWrapping.Wrap };
      // A binary search finds the longest prefix whose wrapped height at width 406 is at most 135,
      // about nine 15-unit lines. If the last space lies past half the fit, the page ends after
      // it: a fit of 300 with a space at 280 gives a 281-character page, while a space at 100
      // keeps the cut at 300. fitted starts at 1, so each pass consumes text and the loop ends.
      while (rest.Length > 0) { int low = 1, high = rest.Length, fitted = 1; while (low <= high) { int mid = (low + high) / 2; measure.Text = rest.Substring(0, mid); measure.Measure(new Size(406, double.PositiveInfinity)); if (measure.DesiredSize.Height <= 135) { fitted = mid; low = mid + 1; } else high = mid - 1; } if (fitted < rest.Length) { int space = rest.LastIndexOf(' ', fitted - 1, fitted); if (space > fitted / 2) fitted = space + 1; } promptPages.Add(rest.Substring(0,fitted)); rest = rest.Substring(fitted); }
      // An empty body still gets one empty page, so DrawPromptPage always has a page to index.
      if (promptPages.Count == 0) promptPages.Add("");
      // Neither default button stays set while the prompt is open. Focus goes to Next for
      // multi-page messages, otherwise to the first enabled action, with the close button as
      // fallback.
      Find<Border>("Overlay").Visibility = Visibility.Collapsed; Find<Button>("DismissOverlay").IsDefault = false; Find<Button>("ConnectButton").IsDefault = false; Find<Border>("EnginePromptOverlay").Visibility = Visibility.Visible; Find<TextBlock>("EnginePromptTitle").Text = prompt.Title; DrawPromptPage(); if (promptPages.Count > 1) Find<Button>("NextPromptPage").Focus(); else { Button focused = Find<WrapPanel>("EnginePromptActions").Children.OfType<Button>().FirstOrDefault(b => b.IsEnabled); if (focused != null) focused.Focus(); else Find<Button>("CloseEnginePrompt").Focus(); }
    }
    /// <summary>
    /// A display failure is logged, the prompt overlay is hidden, and a general overlay explains
    /// what to do. The prompt stays pending, so the View message button can retry.
    /// </summary>
    private void ShowPromptSafely(EnginePrompt prompt) { try { ShowPrompt(prompt); } catch (Exception error) { LogFailure("Message display", error); Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed; Overlay("Message could not be displayed", "The session message could not be displayed. Save diagnostics, then return to the session to retry or request Disconnect."); } }
    /// <summary>
    /// Rebuilds the action buttons on every page turn. Most actions are enabled only on the last
    /// page, while IDCANCEL and IDNO stay enabled on every page, and a disabled choice from the
    /// engine stays disabled.
    /// </summary>
    private void DrawPromptPage()
    {
      if (shownPrompt == null) return;
      Find<TextBlock>("EnginePromptBody").Text = promptPages[promptPage];
      Find<DockPanel>("PromptPagination").Visibility = promptPages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
      Find<TextBlock>("PromptPageNumber").Text = (promptPage + 1) + " / " + promptPages.Count;
      Find<Button>("PreviousPromptPage").IsEnabled = promptPage > 0;
      Find<Button>("NextPromptPage").IsEnabled = promptPage + 1 < promptPages.Count;
      WrapPanel actions = Find<WrapPanel>("EnginePromptActions");
      actions.Children.Clear();
      foreach (PromptAction choice in shownPrompt.Actions) {
        // The key is captured per button, so a click answers the prompt it was drawn for even if
        // shownPrompt has changed since.
        string key = shownPrompt.Key;
        Button button = new Button { Content = choice.Label, FontSize = 10, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(4, 4, 0, 0), MaxWidth = 185, IsEnabled = choice.Enabled && (promptPage == promptPages.Count - 1 || choice.Id == Native.IDCANCEL || choice.Id == Native.IDNO), ToolTip = choice.Label };
        button.Click += (a, b) => { if (engine != null) engine.Respond(key, choice.Id); Find<Border>("EnginePromptOverlay").Visibility = Visibility.Collapsed; }; actions.Children.Add(button);
      }
    }
    /// <summary>
    /// A cancelled dialog writes nothing. A failed write shows only the exception type name, so no
    /// path appears in the message.
    /// </summary>
    private void SaveDiagnostics() { var save = new Microsoft.Win32.SaveFileDialog { FileName = "OBVITO-PORTLINK-diagnostics.txt", Filter = "Text file|*.txt" }; if (save.ShowDialog(window) != true) return; try { File.WriteAllText(save.FileName, DiagnosticText(), Encoding.UTF8); } catch (Exception error) { Overlay("Could not save diagnostics", "Choose another folder and try again. " + error.GetType().Name); } }
    /// <summary>
    /// Sets up the requested mode, then lays out and saves the window content as a PNG at output.
    /// Modes not listed render the current state unchanged.
    /// </summary>
    public void Render(string output, string mode) {
      // Verification-only mode. It owns no engine and performs no USB operation.
      if (mode == "closed" || mode == "unavailable" || mode == "lost") { Find<StackPanel>("ConnectView").Visibility = Visibility.Collapsed; Find<StackPanel>("SessionView").Visibility = Visibility.Visible; Find<TextBlock>("SessionAddress").Text = "technician.example:12345"; Apply(new EngineUpdate(mode == "closed" ? EngineStage.Ended : mode == "lost" ? EngineStage.ConnectionLost : EngineStage.Unavailable, mode == "closed" ? "The customer connection component has closed." : mode == "lost" ? "The technician connection has closed. Checking the session before returning to the connection screen..." : "Disconnect was requested. Checking whether the component has closed. Save diagnostics from Help if this persists.")); }
      if (mode == "session" || mode == "setup" || mode == "servicing") { Find<StackPanel>("ConnectView").Visibility = Visibility.Collapsed; Find<StackPanel>("SessionView").Visibility = Visibility.Visible; Find<TextBlock>("SessionAddress").Text = "technician.example:12345"; Apply(new EngineUpdate(mode == "setup" ? EngineStage.Setup : mode == "servicing" ? EngineStage.Servicing : EngineStage.WaitingDevice, mode == "setup" ? "Preparing the connection components. Please wait." : mode == "servicing" ? "Your technician is servicing the device. Keep it connected until they finish." : "Plug your USB device in now. If it is already connected, unplug and reconnect it.")); }
      if (mode == "disconnecting") { connectedScreen = true; Apply(new EngineUpdate(EngineStage.Ending, "Returning to the connection screen...")); }
      if (mode == "prompt") { ShowPrompt(new EnginePrompt { Key = "preview", Title = "Session message", Body = "Cancelling in the middle of servicing may damage your device.\n\nAre you sure you want to end this session?", Actions = new List<PromptAction>{ new PromptAction{ Id=6, Label="Yes", Enabled=true }, new PromptAction{ Id=7, Label="No", Enabled=true } } }); }
      if (mode == "update") Find<Border>("UpdateOverlay").Visibility = Visibility.Visible;
      if (mode == "help") Find<Button>("HelpButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      if (mode == "about") Find<Button>("AboutButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      if (mode == "error") InputError("Use hostname:port or IPv4:port. This engine adapter does not support IPv6.");
      // Measure and Arrange are run explicitly so the content has a layout even when the window
      // has not been shown. The size is the window size less 2 units.
      FrameworkElement root = (FrameworkElement)window.Content; int width = (int)window.Width - 2, height = (int)window.Height - 2; root.Width = width; root.Height = height; root.Measure(new Size(width, height)); root.Arrange(new Rect(0, 0, width, height)); root.UpdateLayout();
      // 96 dpi makes one bitmap pixel equal one device-independent unit, so the PNG matches the
      // layout size.
      RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(root); PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (FileStream file = File.Create(output)) encoder.Save(file);
    }
  }
}
