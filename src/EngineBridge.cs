/*
 * Runs a bundled connection component in its own named desktop and drives its windows from
 * repeated polls, turning what it sees into EngineUpdate values. Start either resumes a saved
 * SessionLease or extracts the embedded payload to a unique temp folder, checks its SHA-256,
 * creates the desktop, launches the payload and records the root process identity in the lease.
 * Each Poll reads visible windows of processes whose executable hash matches a known list, picks a
 * primary page and a modal, fills the address and clicks controls. It then checks the TCP table
 * through TcpTable for an established link from a verified process to the lease address. Request
 * methods only record flags that the next Poll acts on; Dispose releases the single-session
 * semaphore and removes the lease and payload only after the session is known to be closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Obvito.Valsafen.Customer;

namespace Obvito.Portlink.Customer {
    /// <summary>
    /// Requests pass through interlocked integers or fields guarded by commandLock; all other state
    /// is read and written by Start, Poll and Dispose.
    /// </summary>
    sealed class EngineBridge : IDisposable {
        /// <summary>
        /// Stored as lowercase hex without dashes, the same form Hash returns, so plain string
        /// equality works; it also marks which process may be adopted as the root.
        /// </summary>
        public const string InstallerHash="71bffe220455e7bef7fd7b0a5ee18ba46564677a51d5debcf29bcf2225e81b34";
        /// <summary>
        /// A process whose executable hashes to any entry here or in ServiceHashes counts as a
        /// known component.
        /// </summary>
        static readonly string[] GuiHashes={"dc13e1c7ea0ce231880a221a1be7b34166bbeb107f6d07a05de726514780ed19","130db293d102235ce86d68c5d987be2e4d937ed0fecde928bf913f7fd570801d"};
        static readonly string[] ServiceHashes={"77d4f1f024e936401d9f48a2612bd1f2d8de6042c7399dec64405e1ea4b9f7e9","d5c69eec2a51aba4c9951d56a8c15dafa74b80513717046965aeefbba51b06c4"};
        /// <summary>
        /// Maps a pid to its start time in ticks and whether it was accepted; the start time is
        /// compared on each lookup so a reused pid with a new start time is hashed again rather
        /// than trusted from the cache.
        /// </summary>
        readonly Dictionary<int,Tuple<long,bool>> verified=new Dictionary<int,Tuple<long,bool>>();
        /// <summary>
        /// Records, per window handle, when the welcome page was clicked automatically, so the
        /// click is sent once and a page that stays longer than ten seconds is shown as a prompt
        /// instead.
        /// </summary>
        readonly Dictionary<IntPtr,DateTime> welcomeClicks=new Dictionary<IntPtr,DateTime>();
        readonly object commandLock=new object();
        IntPtr desktop;
        SessionLease lease;
        SessionTransport transport;
        DateTime serviceScan;
        DateTime connectionMissingSince;
        bool connectionSeen;
        bool automaticEnd;
        public bool Active {get;private set;}
        /// <summary>
        /// True while a disconnect is in progress or an end or finish request is still waiting for
        /// a poll to act on it.
        /// </summary>
        public bool ClosingSession {get {return ending||requestEnd!=0||requestFinish!=0;}}
        public string Address {get {return lease!=null?lease.Address:"";}}
        public EnginePrompt Prompt {get;private set;}
        public bool CanOpen {get {return Prompt!=null;}}
        public string LastObservation {get;private set;}
        public Exception LastFailure {get;private set;}

        public EngineBridge() : this(SessionLease.FilePath) {}
        internal EngineBridge(string journalPath) { leasePath=journalPath; }
        /// <summary>
        /// Hashes from the stream's current position to its end and formats the digest as lowercase
        /// hex, e.g. bytes AB 01 become "ab01".
        /// </summary>
        public static string Hash(System.IO.Stream stream) {
            using(var hash=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        }
        public static string RecoveryAddress() { SessionLease lease=SessionLease.Load(null); return lease!=null?lease.Address:null; }
        /// <summary>
        /// Compares the start time with lease.RootCreated so a reused pid does not count; any
        /// exception, such as an exited or inaccessible process, yields false.
        /// </summary>
        bool RootAlive() { try { return root!=null&&!root.HasExited&&root.StartTime.ToUniversalTime().Ticks==lease.RootCreated; } catch { return false; } }
        /// <summary>
        /// True when any cached accepted pid still runs with the start time recorded when it was
        /// verified.
        /// </summary>
        bool KnownComponentAlive() {
            foreach(var known in verified.Where(x=>x.Value.Item2)){
                try {using(var p=Process.GetProcessById(known.Key)) if(!p.HasExited&&p.StartTime.ToUniversalTime().Ticks==known.Value.Item1) return true;}
                catch {}
            }
            return false;
        }
        /// <summary>
        /// Accepts a pid only if its executable hash is known; the result is cached with the start
        /// time, while any exception returns false without caching, so the next call tries again.
        /// </summary>
        bool VerifyPid(int pid) {
            try {
                using(var process=Process.GetProcessById(pid)) {
                    long created=process.StartTime.ToUniversalTime().Ticks;
                    // Ticks are 100 ns, so 10,000,000 is one second: with the lease created at T,
                    // a process started at T minus two seconds is rejected as older than the
                    // session.
                    if(created<lease.Created-10000000L) return false;
                    Tuple<long,bool> cached;
                    if(verified.TryGetValue(pid,out cached)&&cached.Item1==created) return cached.Item2;
                    string hash;
                    // Write and Delete sharing let the file be opened for reading while another
                    // handle already has it open.
                    using(var file=new System.IO.FileStream(process.MainModule.FileName,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read|System.IO.FileShare.Write|System.IO.FileShare.Delete)) hash=Hash(file);
                    // When no root was recorded, the first process running the installer image is
                    // adopted as root and the lease is saved, so RootAlive can track it
                    // afterwards.
                    if(lease.RootPid==0&&hash==InstallerHash) {lease.RootPid=pid;lease.RootCreated=created;lease.Save(leasePath);root=Process.GetProcessById(pid);}
                    bool known=GuiHashes.Contains(hash)||ServiceHashes.Contains(hash)||(pid==lease.RootPid&&created==lease.RootCreated&&hash==InstallerHash);
                    verified[pid]=Tuple.Create(created,known);
                    return known;
                }
            } catch {return false;}
        }
        /// <summary>
        /// Keeps only visible windows on the session desktop whose owning process passes VerifyPid,
        /// and drops pages with no controls.
        /// </summary>
        List<NativePage> ReadPages() {
            return Native.DesktopWindows(desktop).Where(h=> {uint pid;Native.GetWindowThreadProcessId(h,out pid);return (Native.Style(h)&Native.WS_VISIBLE)!=0&&VerifyPid((int)pid);}).Select(Native.ReadPage).Where(p=>p.Controls.Count>0).ToList();
        }
        Semaphore gate;
        /// <summary>
        /// filled and clicked track address entry, while ending, endPromptSeen and endConfirmed
        /// follow a disconnect from request to confirmation.
        /// </summary>
        bool ownsGate,disposed,sawWindow,recovering,filled,clicked,canClearLease,ending,endPromptSeen,endConfirmed;
        FileStream payloadLock;
        DateTime launched,fillTime,clickTime;
        /// <summary>
        /// missing counts consecutive polls that found nothing alive; the request fields hold 0 or
        /// 1 and are set and cleared with Interlocked.
        /// </summary>
        int missing,requestEnd,requestFinish,requestRetry;
        readonly string leasePath;
        Process root;
        IntPtr primary;
        string requestedPromptKey;int requestedPromptAction;
        /// <summary>
        /// Throws on a bad address, when another session holds the gate, when a lease needs
        /// elevation, when an earlier GUI process is running, or when the payload fails its hash
        /// check.
        /// </summary>
        public void Start(string address) {
            string normalized,error;
            if(!Endpoint.TryParse(address,out normalized,out error)) throw new ArgumentException(error);
            gate=new Semaphore(1,1,@"Local\OBVITO.Portlink.Customer.Engine");
            // WaitOne(0) does not block; only the holder proceeds, and ownsGate decides whether
            // Dispose releases the semaphore.
            ownsGate=gate.WaitOne(0);if(!ownsGate) throw new InvalidOperationException("A PORTLINK customer session is already open.");
            launched=DateTime.UtcNow;
            lease=SessionLease.Load(leasePath);
            if(lease!=null) {
                desktop=Native.OpenDesktopW(lease.Desktop,0,false,199u);
                if(desktop!=IntPtr.Zero) {
                    try {root=Process.GetProcessById(lease.RootPid);} catch {}
                    // The lease is resumed when a verified window exists, the root is alive, or
                    // the lease is younger than 40 seconds; e.g. a lease 30 seconds old with no
                    // windows is still resumed.
                    var existing=ReadPages();
                    // Resume while the lease is fresh; once no component has
                    // claimed it within the grace interval, discard it and start anew.
                    if(existing.Count==0&&!RootAlive()&&DateTime.UtcNow.Ticks-lease.Created>=TimeSpan.FromSeconds(40).Ticks) {
                        Native.CloseDesktop(desktop);desktop=IntPtr.Zero;lease.Clear(leasePath);
                    } else {
                        // filled and clicked start true so the address is not typed again; if an
                        // address page appears, recovering clears both and entry starts over.
                        recovering=true;filled=clicked=true;Active=true;return;
                    }
                }
                else {
                    // Error 5 on opening the desktop is reported as needing administrator
                    // permission, and the lease is kept; any other failure discards the lease and
                    // starts fresh.
                    if(Marshal.GetLastWin32Error()==5) throw new InvalidOperationException("The active session requires administrator permission to resume.");
                    lease.Clear(leasePath);
                }
            }
            // Any running process with this name blocks a fresh launch; the handles are disposed
            // before the exception is thrown.
            var guiExisting=Process.GetProcessesByName("usb-redirector-customer-module-gui");
            bool hadGui=guiExisting.Length>0;
            foreach(var process in guiExisting) process.Dispose();
            if(hadGui) throw new InvalidOperationException("An earlier customer module is still running. End that session before connecting here.");
            // The folder name is the prefix followed by 32 hex digits, which is exactly the shape
            // Dispose checks before deleting anything.
            string dir=Path.Combine(Path.GetTempPath(),"OBVITO-Portlink-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string payload=Path.Combine(dir,"usbredirector-customer-module.exe");
            using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("Vendor.Engine"))
            using(var output=new System.IO.FileStream(payload,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)) source.CopyTo(output);
            // Reopened read-only with Read sharing, so no other handle can write or delete the
            // file while it is held, and this same stream is hashed, so the checked bytes are the
            // ones kept locked.
            payloadLock=new System.IO.FileStream(payload,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);
            if(Hash(payloadLock)!=InstallerHash) throw new InvalidDataException("The bundled connection component failed its integrity check.");
            string name="OBVITO.PORTLINK."+Guid.NewGuid().ToString("N");
            desktop=Native.CreateDesktopW(name,IntPtr.Zero,IntPtr.Zero,0,199u,IntPtr.Zero);
            if(desktop==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            lease=new SessionLease{Desktop=name,Address=normalized,Payload=payload,Created=DateTime.UtcNow.Ticks};
            // The lease is saved before launch with canClearLease set, so if StartPrivate throws,
            // Dispose removes the lease for a session that never started.
            lease.Save(leasePath);canClearLease=true;
            root=Native.StartPrivate(payload,name,dir);
            // Once the process is running, canClearLease is cleared so Dispose keeps the lease for
            // recovery unless ObserveClosed later confirms the session is gone.
            Active=true;canClearLease=false;
            lease.RootPid=root.Id;lease.RootCreated=root.StartTime.ToUniversalTime().Ticks;lease.Save(leasePath);
        }
        public void Show() { }
        /// <summary>
        /// Only flags the request; the next Poll sends the close through DispatchEnd, and the
        /// return value tells the caller whether a session is active.
        /// </summary>
        public bool RequestEnd() { Interlocked.Exchange(ref requestEnd,1);return Active; }
        public void RequestFinish() { Interlocked.Exchange(ref requestFinish,1); }
        public void RequestRetry() { Interlocked.Exchange(ref requestRetry,1); }
        /// <summary>
        /// Stores one pending answer; the next poll applies it only if the key equals the current
        /// prompt's key, and discards it otherwise.
        /// </summary>
        public void Respond(string key,int action) {
            lock(commandLock) {requestedPromptKey=key;requestedPromptAction=action;}
        }
        /// <summary>
        /// Matches only the exact confirmation text with an enabled, visible Yes and No button
        /// pair; ampersands are stripped first, so "&amp;Yes" compares as "Yes".
        /// </summary>
        internal static bool IsDisconnectConfirmation(NativePage page) {
            var yes=page.Get(6);var no=page.Get(Native.IDNO);
            return !page.Agreement&&!page.Controls.Any(c=>c.Incomplete)&&page.Body.Trim()=="Are you sure you wish to cancel servicing of your USB device?"
                &&yes!=null&&yes.Visible&&yes.Enabled&&yes.ClassName=="Button"&&yes.Text.Replace("&","").Trim()=="Yes"
                &&no!=null&&no.Visible&&no.Enabled&&no.ClassName=="Button"&&no.Text.Replace("&","").Trim()=="No";
        }
        /// <summary>
        /// Requires Prompt to be set for this modal; the stored request is consumed whether or not
        /// it matched. Clicking 1000 restarts address entry, and during a disconnect a no or cancel
        /// label aborts it while yes, ok or finish confirms it.
        /// </summary>
        void ConsumePromptResponse(NativePage modal) {
            lock(commandLock) {
                if(requestedPromptKey!=null) {
                    if(requestedPromptKey==Prompt.Key) {
                        var action=Prompt.Actions.FirstOrDefault(a=>a.Id==requestedPromptAction);
                        if(Native.Click(modal,requestedPromptAction)) {
                            if(requestedPromptAction==1000){filled=false;clicked=false;}
                            if(ending&&action!=null) {
                                string label=action.Label.ToLowerInvariant();
                                if(label=="no"||label=="cancel") {ending=false;endConfirmed=false;}
                                else if(label=="yes"||label=="ok"||label=="finish") endConfirmed=true;
                            }
                        }
                    }
                    requestedPromptKey=null;
                }
            }
        }
        /// <summary>
        /// CompareExchange with 0 and 0 reads the flag without clearing it, so when no primary
        /// window is available the request stays pending for a later poll; it is cleared only once
        /// a close is sent to a verified owner or a disconnect is already under way.
        /// </summary>
        bool DispatchEnd() {
            if(Interlocked.CompareExchange(ref requestEnd,0,0)==0) return false;
            if(ending) {Interlocked.Exchange(ref requestEnd,0);return false;}
            if(primary==IntPtr.Zero||!Native.IsWindow(primary)) return false;
            uint pid;Native.GetWindowThreadProcessId(primary,out pid);
            if(!VerifyPid((int)pid)||!Native.RequestClose(primary)) return false;
            Interlocked.Exchange(ref requestEnd,0);
            ending=true;endPromptSeen=false;endConfirmed=false;
            return true;
        }
        /// <summary>
        /// Before any window has appeared, the first 40 seconds after Start are not counted; after
        /// that, five consecutive polls with no live root or known component end the session and
        /// allow Dispose to remove the lease and payload.
        /// </summary>
        bool ObserveClosed() {
            if(RootAlive()||KnownComponentAlive()) {missing=0;return false;}
            if(!sawWindow&&DateTime.UtcNow-launched<TimeSpan.FromSeconds(40)) return false;
            if(++missing<5) return false;
            Active=false;canClearLease=true;Prompt=null;
            try{lease.Clear(leasePath);}catch(Exception e){LastFailure=e;}
            return true;
        }
        /// <summary>
        /// Acts only on connection stages, or on Attention after a connection was once seen, and
        /// leaves other updates unchanged.
        /// </summary>
        EngineUpdate ConfirmConnection(EngineUpdate update) {
            if(ending) return update;
            bool establishmentStage=update.Stage==EngineStage.SessionOpen||update.Stage==EngineStage.WaitingDevice||update.Stage==EngineStage.WaitingTechnician||update.Stage==EngineStage.Servicing||update.Stage==EngineStage.Finished;
            if(!establishmentStage&&!(connectionSeen&&update.Stage==EngineStage.Attention)) return update;
            // Service processes are rescanned at most once per second to add them to the verified
            // cache, so they can count as connection owners.
            if(DateTime.UtcNow-serviceScan>TimeSpan.FromSeconds(1)){
                serviceScan=DateTime.UtcNow;
                foreach(var service in Process.GetProcessesByName("usbredirectortechcsrv")) using(service) VerifyPid(service.Id);
            }
            var owners=new List<int>();if(RootAlive()) owners.Add(lease.RootPid);
            foreach(var known in verified.Where(x=>x.Value.Item2)) {
                try {using(var process=Process.GetProcessById(known.Key)) if(!process.HasExited&&process.StartTime.ToUniversalTime().Ticks==known.Value.Item1) owners.Add(known.Key);}
                catch(ArgumentException) {}
                catch(InvalidOperationException) {}
            }
            if(transport==null) transport=new SessionTransport(lease.Address);
            TransportState state=transport.Sample(owners);
            // Only the transport suffix is replaced, e.g. "1:enabled:shown;transport:Absent"
            // becomes "1:enabled:shown;transport:Established".
            string baseObservation=LastObservation??"";int transportIndex=baseObservation.IndexOf(";transport:",StringComparison.Ordinal);
            LastObservation=(transportIndex<0?baseObservation:baseObservation.Substring(0,transportIndex))+";transport:"+state;
            if(transport.Failure!=null) LastFailure=transport.Failure;
            if(state==TransportState.Unknown) {
                connectionMissingSince=DateTime.MinValue;
                return new EngineUpdate(EngineStage.Unavailable,"The technician connection could not be verified. Keep your device connected and check with your technician.");
            }
            // Before a connection has been seen, absence is reported but never ends the session;
            // after one was seen, absence for at least a second starts an automatic disconnect.
            if(state==TransportState.Absent) {
                if(connectionSeen&&!ending) {
                    if(connectionMissingSince==DateTime.MinValue) connectionMissingSince=DateTime.UtcNow;
                    if(DateTime.UtcNow-connectionMissingSince>=TimeSpan.FromSeconds(1)) {
                        // automaticEnd lets PollPages confirm the disconnect prompt by itself
                        // instead of waiting for the user.
                        automaticEnd=true;
                        RequestEnd();DispatchEnd();
                        return new EngineUpdate(EngineStage.Ending,"Your technician has disconnected. Returning to the connection screen...");
                    }
                }
                return new EngineUpdate(EngineStage.ConnectionLost,connectionSeen?"The technician connection has closed. Checking the session before returning to the connection screen...":"No active technician connection could be verified. Check with your technician or choose Disconnect to try again.");
            }
            // Absence is not a pending state until this process has observed Established.
            connectionMissingSince=DateTime.MinValue;
            if(establishmentStage) connectionSeen=true;
            if(update.Stage==EngineStage.SessionOpen) update.Message="The technician connection is open. Waiting for a device-status update.";
            return update;
        }
        public EngineUpdate Poll() {
            // Both are reset on each poll, so they describe only this poll; any exception becomes
            // Unavailable unless ObserveClosed decides the component has exited.
            LastFailure=null;Prompt=null;
            if(!Active) return new EngineUpdate(EngineStage.Ended,"The customer session has closed.");
            try {
                DispatchEnd();
                return ConfirmConnection(PollPages());
            } catch(Exception e) {LastFailure=e;Prompt=null;if(ObserveClosed()) return new EngineUpdate(EngineStage.Ended,"The customer connection component has closed.");return new EngineUpdate(EngineStage.Unavailable,ending?"Disconnect was requested. Checking whether the component has closed. Save diagnostics from Help if this persists.":"Connection status is unavailable. You can request Disconnect or save diagnostics from Help.");}
        }
        EngineUpdate PollPages() {
            var pages=ReadPages();
            // A page of a recognised kind is preferred as primary; otherwise the last window read
            // is used.
            var page=pages.FirstOrDefault(p=>p.AddressPage||p.ServicePage||p.ConnectingPage||p.WelcomePage)??pages.LastOrDefault();
            if(page!=null) {primary=page.Handle;sawWindow=true;missing=0;}
            // A modal is an error or agreement page, or another window with body text and a
            // visible button.
            var modal=pages.FirstOrDefault(p=>p.Error||p.Agreement||(p.Handle!=primary&&p.Body.Length>0&&p.Controls.Any(c=>c.ClassName=="Button"&&c.Visible)));
            // An unrecognised primary page that has body text is treated as a modal too.
            if(modal==null&&page!=null&&!page.AddressPage&&!page.ServicePage&&!page.ConnectingPage&&!page.WelcomePage&&page.Body.Length>0) modal=page;
            if(modal!=null) {
                Prompt=EnginePrompt.From(modal);
                if(ending) endPromptSeen=true;
                // After the technician closed the link, confirm the disconnect prompt automatically.
                if(automaticEnd&&ending&&IsDisconnectConfirmation(modal)&&Native.Click(modal,6)) {
                    endConfirmed=true;Prompt=null;
                    return new EngineUpdate(EngineStage.Ending,"Your technician has disconnected. Returning to the connection screen...");
                }
                ConsumePromptResponse(modal);
            }
            if(DispatchEnd()) return new EngineUpdate(EngineStage.Ending,"Ending the session. Respond to any confirmation shown here.");
            // The finish flag is cleared even when the page is not Finished; OK is clicked only on
            // a Finished page, and a successful click counts as a confirmed end.
            if(page!=null&&Interlocked.Exchange(ref requestFinish,0)!=0&&page.Classify().Stage==EngineStage.Finished) {ending=Native.Click(page,Native.IDOK);endConfirmed=ending;}
            // On an error page, retry clicks control 1000 when it is enabled and restarts address
            // entry; on the address page it only restarts entry.
            if(page!=null&&Interlocked.Exchange(ref requestRetry,0)!=0) {
                if(page.Error&&page.Get(1000)!=null&&page.Get(1000).Enabled){Native.Click(page,1000);filled=false;clicked=false;}
                else if(page.AddressPage){filled=false;clicked=false;}
            }
            if(modal!=null) return new EngineUpdate((ending&&endConfirmed)?EngineStage.Ending:EngineStage.Attention,(ending&&endConfirmed)?"Ending the session. Please wait for cleanup to complete.":"A session message needs your response. Select View message to continue.");
            // A disconnect prompt was shown but not confirmed and the service page is back, so the
            // disconnect is treated as declined and ending is cleared.
            if(ending&&endPromptSeen&&!endConfirmed&&page!=null&&page.ServicePage) ending=false;
            if(page!=null) {
                if(ending) return new EngineUpdate(EngineStage.Ending,"Ending the session. Please wait for cleanup to complete.");
                // Records the enabled and shown state of the listed controls present on the page,
                // e.g. "1:enabled:shown"; ConfirmConnection then appends the transport state.
                LastObservation=string.Join(",",new[]{Native.IDOK,Native.IDCANCEL,1042,1054,1058,1059,1060}.Where(page.Has).Select(id=>{var c=page.Get(id);return id+":"+(c.Enabled?"enabled":"disabled")+":"+(c.Visible?"shown":"hidden");}));
                if(page.WelcomePage) {
                    var continueButton=page.Get(Native.IDOK);
                    if(continueButton!=null&&continueButton.Enabled) {
                        DateTime last;
                        // The first visit clicks Continue once; if the page is still there more
                        // than ten seconds later it is raised as a prompt rather than clicked
                        // again.
                        if(!welcomeClicks.TryGetValue(page.Handle,out last)) {
                            Native.Click(page,Native.IDOK);welcomeClicks[page.Handle]=DateTime.UtcNow;
                        } else if(DateTime.UtcNow-last>TimeSpan.FromSeconds(10)) {
                            Prompt=EnginePrompt.From(page);ConsumePromptResponse(page);
                            return new EngineUpdate(EngineStage.Attention,"Setup is waiting for a response. Select View message.");
                        }
                    }
                    return page.Classify();
                }
                if(page.AddressPage) {
                    if(recovering) {recovering=false;filled=false;clicked=false;}
                    // The address goes into control 1042 on one poll, and the click waits for a
                    // later poll where ConnectReady holds and the control reads back exactly the
                    // lease address.
                    if(!filled) {
                        if(!Native.SetText(page.Get(1042).Handle,lease.Address)) {
                            return new EngineUpdate(EngineStage.Attention,"The address could not be passed to the connection component. Disconnect and try again.");
                        }
                        filled=true;fillTime=DateTime.UtcNow;
                        return new EngineUpdate(EngineStage.Address,"Technician address received. Preparing to connect.");
                    }
                    if(!clicked&&page.ConnectReady&&Native.Text(page.Get(1042).Handle)==lease.Address) {
                        if(!Native.Click(page,Native.IDOK)) return new EngineUpdate(EngineStage.Attention,"The connection request could not be sent. Disconnect and try again.");
                        clicked=true;clickTime=DateTime.UtcNow;
                    }
                    // Ten seconds without progress, timed from the fill if no click was sent or
                    // from the click otherwise, is reported as stalled so the user can retry.
                    if((clicked&&DateTime.UtcNow-clickTime>TimeSpan.FromSeconds(10))||(!clicked&&DateTime.UtcNow-fillTime>TimeSpan.FromSeconds(10))) {
                        return new EngineUpdate(EngineStage.Attention,"The connection component did not advance. Select Retry to send the address again.");
                    }
                    return new EngineUpdate(EngineStage.Connecting,"Connecting with the address you entered in PORTLINK.");
                }
                return page.Classify();
            }
            // No window of a verified process was found, so this poll counts toward the closure
            // check.
            if(ObserveClosed()) return new EngineUpdate(EngineStage.Ended,"The customer connection component has closed.");
            return new EngineUpdate(ending?EngineStage.Ending:EngineStage.LaunchingEngine,ending?"Ending the session. Please wait for cleanup to complete.":"Preparing the connection components. This may take a moment.");
        }
        public void Dispose() {
            // The disposed flag makes repeated calls return at once.
            if(disposed) return;
            disposed=true;
            if(payloadLock!=null) payloadLock.Dispose();
            if(root!=null) root.Dispose();
            if(desktop!=IntPtr.Zero) Native.CloseDesktop(desktop);
            if(gate!=null){if(ownsGate)gate.Release();gate.Dispose();}
            if(!Active&&canClearLease&&lease!=null) {
                // Remove the lease only when this process can account for it;
                // never discard an active recovery authorization on exception.
                try{lease.Clear(leasePath);}catch(Exception e){LastFailure=e;}
                // The payload is deleted only when its folder sits under the temp path, its name
                // is "OBVITO-Portlink-" (16 characters) followed by a 32-digit GUID, and the file
                // name matches the extracted payload.
                string payload=lease.Payload??"";
                if(string.IsNullOrWhiteSpace(payload)) return;
                try {
                    string dir=Path.GetDirectoryName(payload);
                    string temp=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                    Guid scratch;
                    if(dir!=null && Path.GetFullPath(dir).StartsWith(temp,StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(dir).StartsWith("OBVITO-Portlink-",StringComparison.Ordinal)
                        && Guid.TryParseExact(Path.GetFileName(dir).Substring(16),"N",out scratch)
                        && Path.GetFileName(payload)=="usbredirector-customer-module.exe") {
                        File.Delete(payload);
                        // Non-recursive, so the folder stays if anything else remains in it; the
                        // listed I/O exceptions are recorded in LastFailure instead of being
                        // thrown.
                        Directory.Delete(dir,false);
                    }
                } catch(IOException e){LastFailure=e;} catch(UnauthorizedAccessException e){LastFailure=e;} catch(ArgumentException e){LastFailure=e;} catch(NotSupportedException e){LastFailure=e;}
            }
        }
    }
    sealed class TcpConnection { public int Pid; public int Port; public int State; public IPAddress Address; }
    static class TcpTable {
        [DllImport("iphlpapi.dll")] static extern uint GetExtendedTcpTable(IntPtr table,ref int size,bool ordered,int family,int tableClass,uint reserved);
        /// <summary>
        /// The first call only asks for the size; the table can grow between calls, so up to three
        /// sized attempts are made, and status 122 retries with the size the call just reported.
        /// </summary>
        public static List<TcpConnection> Read() {
            int size=0;uint r=GetExtendedTcpTable(IntPtr.Zero,ref size,false,2,5,0);
            if(r!=122&&r!=0) throw new Win32Exception((int)r);
            for(int attempt=0;attempt<3;attempt++) {
                // Rejects sizes below 4 or above 16 MiB before allocating.
                if(size<4||size>16777216) throw new InvalidOperationException("Unexpected TCP table size.");
                int allocated=size;IntPtr buffer=Marshal.AllocHGlobal(allocated);
                try {
                    r=GetExtendedTcpTable(buffer,ref size,false,2,5,0);
                    if(r==122) continue;
                    if(r!=0) throw new Win32Exception((int)r);
                    int count=Marshal.ReadInt32(buffer);
                    // The buffer holds a 4-byte count followed by 24-byte rows, so the count is
                    // checked against the space allocated; e.g. 100 bytes allow at most 4 rows.
                    if(count<0||count>(allocated-4)/24) throw new InvalidOperationException("Invalid TCP row count.");
                    var rows=new List<TcpConnection>();
                    for(int i=0;i<count;i++) {
                        // Swaps the two low bytes of the port field, e.g. raw 0x901F becomes
                        // 0x1F90, which is 8080.
                        IntPtr row=IntPtr.Add(buffer,4+i*24);uint raw=unchecked((uint)Marshal.ReadInt32(row,16));
                        rows.Add(new TcpConnection{State=Marshal.ReadInt32(row),Address=new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row,12))),Port=((int)raw&255)<<8|((int)raw>>8&255),Pid=Marshal.ReadInt32(row,20)});
                    }
                    return rows;
                } finally { Marshal.FreeHGlobal(buffer); }
            }
            // Reached only after three attempts in a row each returned 122.
            throw new Win32Exception((int)r);
        }
        /// <summary>
        /// Returns Unknown when no owner pids or addresses are available; otherwise a row counts
        /// only when it has state 5, the given port, an owner pid and a listed address.
        /// </summary>
        internal static TransportState Match(IEnumerable<TcpConnection> rows,ICollection<int> owners,ICollection<IPAddress> addresses,int port) {
            if(owners.Count==0||addresses.Count==0) return TransportState.Unknown;
            return rows.Any(r=>r.State==5&&r.Port==port&&owners.Contains(r.Pid)&&addresses.Contains(r.Address))?TransportState.Established:TransportState.Absent;
        }
    }
}
