/*
 * Runs update checks one at a time by extracting an embedded helper executable, sending it a JSON
 * request on standard input and reading one JSON object per line from its standard output.
 * Progress lines update the overlay, and the last line decides whether the app installs, blocks
 * connecting or lets the user connect. A required flag keeps the Connect button disabled until a
 * check clears it; it is set from helper results or from pending.json and last-error.txt in the
 * updates folder. When a staged update is ready, the helper is started in apply mode. The app
 * waits for the helper's ready file, saves the technician address and closes; ConfirmStartup is
 * the restarted app's side of that handover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Obvito.Portlink.Customer {
    /// <summary>
    /// Needs the window to exist when constructed, because the constructor looks up named controls
    /// through FindName; all members touch WPF controls from the dispatcher thread.
    /// </summary>
    internal sealed class CustomerUpdates {
        private readonly CustomerApp app;
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBVITO", "PortlinkCustomer", "updates");
        /// <summary>
        /// When set, this replaces the helper process: no helper is extracted, pending.json is not
        /// reread, and the stopped check after fetching is skipped.
        /// </summary>
        private readonly Func<Task<Dictionary<string, object>>> testFetch;
        /// <summary>
        /// stopped turns later checks and UI updates into no-ops once the window closes; required
        /// is only ever raised inside Check, and only Start can lower it, by reassigning it from
        /// pending.json.
        /// </summary>
        private bool busy, stopped, required;
        /// <summary>
        /// Connecting stays blocked for the whole of any running check, even one that ends up
        /// finding nothing.
        /// </summary>
        internal bool BlocksConnection { get { return busy || required; } }
        private T Find<T>(string name) where T : FrameworkElement { return (T)app.Window.FindName(name); }
        internal CustomerUpdates(CustomerApp owner) : this(owner, null) {}
        internal CustomerUpdates(CustomerApp owner, Func<Task<Dictionary<string, object>>> fetch) {
            app = owner;
            testFetch = fetch;
            // Retry runs a manual check, which also deletes last-error.txt; timer ticks run
            // non-manual checks.
            Find<Button>("RetryUpdate").Click += async delegate { await Check(true); };
            Find<Button>("CloseUpdate").Click += delegate { app.Window.Close(); };
            timer.Interval = TimeSpan.FromMinutes(30);
            timer.Tick += async delegate { await Check(false); };
            app.Window.Closed += delegate { stopped = true; timer.Stop(); };
        }

        /// <summary>
        /// Accepts only a 32-digit "N" GUID token and a 64-character lowercase hex hash, and
        /// requires the process with that id to be running from updater-&lt;hash&gt;.exe in the
        /// updates folder.
        /// </summary>
        internal static void ConfirmStartup(string token, int pid, string hash) {
            Guid guid;
            if (!Guid.TryParseExact(token, "N", out guid) || hash.Length != 64 ||
                Regex.IsMatch(hash, "[^a-f0-9]")) throw new ArgumentException("Invalid update handover.");
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBVITO", "PortlinkCustomer", "updates");
            string helper = Path.Combine(directory, "updater-" + hash + ".exe");
            // Throws ArgumentException when no process has this id, so a vanished helper fails the
            // handover.
            Process parent = Process.GetProcessById(pid);
            if (!string.Equals(parent.MainModule.FileName, helper, StringComparison.OrdinalIgnoreCase)) {
                parent.Dispose();
                throw new ArgumentException("Invalid updater process.");
            }
            // The marker file is named after the token, so each handover gets its own
            // confirmation.
            File.WriteAllText(Path.Combine(directory, "startup-" + token), "ready");
            Task.Run(delegate {
                using (parent) {
                    // Waits up to 30 seconds for the helper to exit, then deletes its executable;
                    // if it is still running, or the delete fails, the file stays.
                    if (parent.WaitForExit(30000)) {
                        try { File.Delete(helper); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
            });
        }

        private string ErrorFile { get { return Path.Combine(root, "last-error.txt"); } }
        /// <summary>
        /// Returns false only when the file is missing or the manifest has a non-object release; a
        /// version newer than this assembly, an unparsable version or any read or parse failure all
        /// count as required.
        /// </summary>
        internal static bool SavedRequirement(string path) {
            if (!File.Exists(path)) return false;
            try {
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, object> envelope = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                // The manifest is base64url text, so - and _ become + and /, and padding is
                // restored: a 6-character payload pads to (6+3)/4*4 = 8 with two '='.
                string payload = ((string)envelope["manifest"]).Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
                Dictionary<string, object> manifest = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                Dictionary<string, object> release = manifest["release"] as Dictionary<string, object>;
                if (release == null) return false;
                Version version;
                if (!Version.TryParse((string)release["version"], out version)) return true;
                return version > Assembly.GetExecutingAssembly().GetName().Version;
            } catch { return true; }
        }

        /// <summary>
        /// The meter shows only when a percent is given; the UpdateProgress grid shows only when
        /// there is neither a retry button nor a percent.
        /// </summary>
        private void Display(string title, string text, bool retry, double? downloadPercent = null) {
            Find<TextBlock>("UpdateTitle").Text = title;
            Find<TextBlock>("UpdateText").Text = text;
            if (downloadPercent.HasValue) Find<ProgressBar>("UpdateMeter").Value = downloadPercent.Value;
            Find<Grid>("UpdateMeterPanel").Visibility = downloadPercent.HasValue ? Visibility.Visible : Visibility.Collapsed;
            Find<Grid>("UpdateProgress").Visibility = retry || downloadPercent.HasValue ?
                Visibility.Collapsed : Visibility.Visible;
            Find<Button>("RetryUpdate").Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            Find<Border>("UpdateOverlay").Visibility = Visibility.Visible;
        }

        internal async Task Start() {
            // The timer starts before the early returns, so periodic checks still run during a
            // session or after an error.
            timer.Start();
            if (app.HasSession) return;
            required = SavedRequirement(Path.Combine(root, "pending.json"));
            // An error file written during a previous apply, whose path was passed to the helper,
            // forces the required state and is shown with Retry instead of checking.
            if (File.Exists(ErrorFile)) {
                required = true;
                Display("Update needs attention", File.ReadAllText(ErrorFile), true);
                return;
            }
            await Check(false);
        }
        /// <summary>
        /// Checks the embedded resource against the fixed SHA-256 digest, which also appears in the
        /// file name. An existing file is reused only if its digest matches; otherwise the user is
        /// told to remove it.
        /// </summary>
        private string ExtractHelper() {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "updater-" + UpdateBuild.Hash + ".exe");
            byte[] bytes;
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.Updater"))
            using (MemoryStream memory = new MemoryStream()) { resource.CopyTo(memory); bytes = memory.ToArray(); }
            using (SHA256 sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() !=
                    UpdateBuild.Hash)
                    throw new InvalidDataException("The embedded updater failed its integrity check.");
            if (File.Exists(path)) {
                using (SHA256 sha = SHA256.Create())
                using (FileStream file = File.OpenRead(path))
                    if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant() ==
                        UpdateBuild.Hash) return path;
                throw new InvalidDataException("The updater file has changed. Remove the damaged file from the updates folder and retry.");
            }
            // Writing to a uniquely named .tmp file and then moving it keeps a partial write from
            // appearing under the final name. If the move fails, for example because the file now
            // exists, the finally block removes the temporary copy.
            string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(partial, bytes);
            try { File.Move(partial, path); }
            finally { if (File.Exists(partial)) File.Delete(partial); }
            return path;
        }
        /// <summary>
        /// Closing standard input after the single JSON request gives the helper end of input. The
        /// caller owns the returned Process and must dispose it.
        /// </summary>
        private static Process Launch(string helper, object request) {
            ProcessStartInfo info = new ProcessStartInfo(helper) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            Process process = Process.Start(info);
            process.StandardInput.Write(new JavaScriptSerializer().Serialize(request));
            process.StandardInput.Close();
            return process;
        }
        // Returns true for progress lines; false means this is the final result.
        internal bool ShowProgress(Dictionary<string, object> value) {
            string status = (string)value["status"];
            // Only "downloading" and "verifying" are progress; after the window closes they are
            // still consumed, but the UI is left alone.
            if (status != "downloading" && status != "verifying") return false;
            if (stopped) return true;
            Version version;
            string versionText = (string)value["version"];
            if (!Version.TryParse(versionText, out version)) throw new InvalidDataException("Invalid update version.");
            // Any progress means an update is under way, so connecting stays blocked from here on.
            required = true;
            bool downloading = status == "downloading";
            string title = (downloading ? "Downloading v" : "Verifying v") + versionText;
            string text = downloading ?
                "Downloading the required update. Please keep PORTLINK open." :
                "Checking the download before installation. Please wait.";
            double? downloadPercent = null;
            object totalValue, downloadedValue;
            long total, downloaded;
            // Both counts must parse as unsigned integers, with total above zero and downloaded
            // below total. Example: 512 of 2048 gives 25.0 and "25% downloaded"; at 2048 of 2048
            // the meter hides and the generic text shows.
            if (downloading && value.TryGetValue("total", out totalValue) &&
                long.TryParse(Convert.ToString(totalValue, CultureInfo.InvariantCulture), NumberStyles.None,
                    CultureInfo.InvariantCulture, out total) && total > 0 &&
                value.TryGetValue("downloaded", out downloadedValue) &&
                long.TryParse(Convert.ToString(downloadedValue, CultureInfo.InvariantCulture), NumberStyles.None,
                    CultureInfo.InvariantCulture, out downloaded) && downloaded < total) {
                downloadPercent = 100.0 * downloaded / total;
                text = string.Format(CultureInfo.CurrentCulture, "{0}% downloaded. Please keep PORTLINK open.",
                    (int)downloadPercent.Value);
            }
            Find<TextBlock>("InputError").Text = title;
            Display(title, text, false, downloadPercent);
            return true;
        }
        /// <summary>
        /// One 220-second deadline covers reading all lines and the helper's exit. Standard error
        /// is drained in parallel so the helper cannot stall on a full pipe.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadCheck(string helper) {
            Process process = Launch(helper, new { mode = "check" });
            try {
                Task timeout = Task.Delay(220000), errorTask = process.StandardError.ReadToEndAsync();
                Dictionary<string, object> outcome = null;
                while (true) {
                    Task<string> line = process.StandardOutput.ReadLineAsync();
                    if ((await Task.WhenAny(line, timeout)) != line) throw new TimeoutException("The update check timed out.");
                    string value = await line;
                    if (value == null) break;
                    // Exactly one non-progress line is allowed, and it must be the last one.
                    if (outcome != null) throw new InvalidDataException("Unexpected update response.");
                    Dictionary<string, object> progress = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(value);
                    if (ShowProgress(progress)) continue;
                    outcome = progress;
                }
                Task wait = Task.Run(() => process.WaitForExit());
                if ((await Task.WhenAny(wait, timeout)) != wait) throw new TimeoutException("The update check timed out.");
                await wait;
                await errorTask;
                // Needs both exit code 0 and a final result; otherwise the check fails.
                if (process.ExitCode != 0 || outcome == null) throw new InvalidDataException("The update check did not finish.");
                return outcome;
            } finally { if (!process.HasExited) { try { process.Kill(); } catch (InvalidOperationException) { } } process.Dispose(); }
        }
        internal async Task Check(bool manual) {
            // Prevents overlapping checks from the timer and the Retry button, and skips checks
            // while a session is open.
            if (busy || stopped || app.HasSession) return;
            // switching marks that the helper file now belongs to the apply process, so the
            // finally block must not delete it.
            string helper = null; bool switching = false; busy = true;
            Find<Button>("ConnectButton").IsEnabled = false;
            try {
                if (manual && File.Exists(ErrorFile)) File.Delete(ErrorFile);
                Find<TextBlock>("InputError").Text = "Checking for updates…";
                Display("Checking for updates", required ? "Checking the required update before downloading it…" :
                    "Please wait. Any available update must be installed before you can connect.", false);
                Dictionary<string, object> result = testFetch != null ? await testFetch() : await ReadCheck(helper = ExtractHelper());
                // The window may have closed while the helper ran.
                if (testFetch == null && stopped) return;
                string status = (string)result["status"];
                // Rereads pending.json after the helper has run, so a requirement recorded there
                // during the check takes effect.
                if (testFetch == null) required = required || SavedRequirement(Path.Combine(root, "pending.json"));
                if (status == "ready") {
                    required = true;
                    Find<TextBlock>("InputError").Text = "Installing v" + (string)result["version"];
                    Display("Installing v" + (string)result["version"],
                        "PORTLINK will restart when the update is ready. Your technician address will remain available.", false);
                    string stage = (string)result["stage"], ready = Path.Combine(stage, "parent-ready");
                    // A session may have started during the check; the apply step is then skipped
                    // and the required state remains.
                    if (app.HasSession) return;
                    switching = true;
                    Process process = Launch(helper, new {
                        mode = "apply", stage, target = Assembly.GetExecutingAssembly().Location,
                        pid = Process.GetCurrentProcess().Id, ready, errorFile = ErrorFile
                    });
                    bool helperReady = false;
                    try {
                        // Polls for up to 100 × 100 ms, about 10 seconds, and stops early if the
                        // helper exits or the window closes.
                        for (int tick = 0; tick < 100 && !stopped; tick++) {
                            if (File.Exists(ready)) { helperReady = true; break; }
                            if (process.HasExited) break;
                            await Task.Delay(100);
                        }
                    } finally { process.Dispose(); }
                    if (stopped) return;
                    if (!helperReady) throw new IOException("The updater did not become ready. Close other copies of this module and retry.");
                    // The address is saved before closing, so it survives the restart.
                    app.SaveUpdateAddress(root);
                    Display("Restarting PORTLINK", "The update is ready. PORTLINK will reopen automatically.", false);
                    // Yields so the restart message renders before the window closes.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    app.Window.Close();
                } else if (status == "required") {
                    required = true;
                    Display("Update required", (string)result["error"], true);
                } else if (status == "current" && !required) {
                    Find<Border>("UpdateOverlay").Visibility = Visibility.Collapsed;
                    Find<TextBlock>("InputError").Text = "(Example) 111.222.333.444:55555";
                } else if (required) {
                    Display("Update required", "The latest update is still required. Check your internet connection and retry.", true);
                } else {
                    Find<Border>("UpdateOverlay").Visibility = Visibility.Collapsed;
                    Find<TextBlock>("InputError").Text = "Update check unavailable. You can still connect.";
                }
            } catch (Exception ex) {
                // A failed check still honours a requirement recorded in pending.json.
                if (testFetch == null) required = required || SavedRequirement(Path.Combine(root, "pending.json"));
                if (!stopped) {
                    if (required) Display("Update needs attention", ex.Message, true);
                    else { Find<Border>("UpdateOverlay").Visibility = Visibility.Collapsed;
                        Find<TextBlock>("InputError").Text = "Update check unavailable. You can still connect."; }
                }
            } finally {
                // Deletes the extracted helper unless it was handed to the apply process; delete
                // failures are ignored.
                if (helper != null && !switching) { try { File.Delete(helper); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                busy = false;
                // The button is left untouched after the window closes, and stays disabled while
                // an update is required.
                if (!stopped) Find<Button>("ConnectButton").IsEnabled = !required;
            }
        }
    }
}
