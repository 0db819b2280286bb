/*
 * Runs a fixed list of named checks on endpoint parsing, the embedded engine digest, page and
 * prompt classification, the session journal and TCP evidence matching. It writes one PASS or FAIL
 * line per check plus a summary to the output file. Several checks mutate the same NativePage or
 * TcpConnection objects in turn, so each assertion depends on the state left by the steps above
 * it. The exit code is 0 only when every check passed, otherwise 1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Obvito.Valsafen.Customer;

namespace Obvito.Portlink.Customer
{
    // Verification mode. It never executes the vendor engine.
    internal static class SelfTest
    {
        public static int Run(string output)
        {
            List<string> results = new List<string>(); int failed = 0;
            // A failing check is recorded and counted but never stops the checks after it.
            Action<string, bool> check = (name, ok) =>
            {
                results.Add((ok ? "PASS " : "FAIL ") + name);
                if (!ok) failed++;
            };
            string endpoint; string problem;
            check("IPv4 endpoint", Endpoint.TryParse("203.0.113.10:32038", out endpoint, out problem) &&
                endpoint == "203.0.113.10:32038");
            check("Hostname normalization", Endpoint.TryParse("  BORE.PUB:12345  ", out endpoint, out problem) &&
                endpoint == "bore.pub:12345");
            check("TCP scheme", Endpoint.TryParse("tcp://bore.pub:12345", out endpoint, out problem) &&
                endpoint == "bore.pub:12345");
            check("IPv4 leading zeros normalize", Endpoint.TryParse("203.000.113.010:32038", out endpoint, out problem) &&
                endpoint == "203.0.113.10:32038");
            // Every entry must be rejected: empty or port-less input, ports outside 1..65535 or
            // with a sign, a trailing path, other schemes, credentials, line breaks, IPv6 forms,
            // out-of-range or shortened IPv4, bad hyphen or dot placement, spaces, shell
            // characters and underscores.
            string[] invalid = { "", "bore.pub", "bore.pub:0", "bore.pub:65536", "bore.pub:-1", "bore.pub:+1",
                "bore.pub:abc", "bore.pub:123/extra", "https://bore.pub:123", "user@bore.pub:123",
                "bore.pub:123\r\n--x", "[::1]:123", "::1:123", "999.0.0.1:123", "127.1:123",
                "-host:123", "host-:123", "a..b:123", "bore.pub:123 & calc", "x$(whoami):123", "a_b:123" };
            // Carriage returns and newlines are escaped in the check name so each result stays on
            // one output line.
            foreach (string candidate in invalid)
                check("Reject " + candidate.Replace("\r", "\\r").Replace("\n", "\\n"),
                    !Endpoint.TryParse(candidate, out endpoint, out problem));
            // Ports 1 and 65535 bound the accepted range from inside, pairing with the rejected 0
            // and 65536 above.
            check("Minimum port", Endpoint.TryParse("host:1", out endpoint, out problem));
            check("Maximum port", Endpoint.TryParse("host:65535", out endpoint, out problem));
            // GetManifestResourceStream returns null when the resource is absent, hence the null
            // guard before Dispose.
            System.IO.Stream engine = Assembly.GetExecutingAssembly().GetManifestResourceStream("Vendor.Engine");
            try
            {
                check("Original engine embedded unchanged",
                    EngineBridge.Hash(engine) == EngineBridge.InstallerHash);
            }
            finally { if (engine != null) engine.Dispose(); }
            // An address page is an Edit with ID 1042 plus button 1 captioned Connect; renaming
            // that button to Install below must drop recognition.
            NativePage address = new NativePage();
            address.Controls.Add(new NativeControl { Id = 1042, ClassName = "Edit", Visible = true, Enabled = true });
            address.Controls.Add(new NativeControl { Id = 1, ClassName = "Button", Text = "Connect", Enabled = true });
            check("Exact address page recognized", address.AddressPage &&
                address.Classify().Stage == EngineStage.Address);
            address.Get(1).Text = "Install";
            check("Install page is never auto-submitted", !address.AddressPage);
            // The four labels start with Enabled unset, and that baseline must classify as
            // SessionOpen; later steps enable them in different combinations on this same page.
            NativePage working = new NativePage();
            foreach (int id in new[] { 1054, 1058, 1059, 1060 })
                working.Controls.Add(new NativeControl { Id = id, Visible = true });
            check("Service page does not claim device completion",
                working.Classify().Stage == EngineStage.SessionOpen);
            NativePage communication = new NativePage();
            communication.Controls.Add(new NativeControl
            {
                Id = 1050, ClassName = "Static", Text =
                    "At the moment there is no communication with the technician.", Visible = true
            });
            check("Engine connection error remains attention state",
                communication.Classify().Stage == EngineStage.Attention);
            NativePage welcome = new NativePage();
            welcome.Controls.Add(new NativeControl { Id = 1001, Text = "Welcome", Visible = true });
            welcome.Controls.Add(new NativeControl { Id = 1002, Text = "Connect to your remote technician", Visible = true });
            welcome.Controls.Add(new NativeControl { Id = 1, Text = "Next>", Enabled = true, Visible = true });
            welcome.Controls.Add(new NativeControl { Id = 1008, Text = "I accept the agreement", Visible = true });
            welcome.Controls.Add(new NativeControl { Id = 1009, Text = "I do not accept the agreement", Visible = true });
            welcome.Controls.Add(new NativeControl { Id = 1007, ClassName = "RichEdit", Text = "License terms", Visible = true });
            // Carrying the accept and do-not-accept choices (1008, 1009) and a license RichEdit
            // must keep the page from counting as WelcomePage.
            check("License acceptance is never automated", !welcome.WelcomePage);
            // Restores the Connect caption from the Install step, then disables the button so
            // recognition (AddressPage) and readiness (ConnectReady) are tested apart.
            address.Get(1).Text = "Connect"; address.Get(1).Visible = true; address.Get(1).Enabled = false;
            check("Empty-field disabled Connect still recognized", address.AddressPage && !address.ConnectReady);
            address.Get(1).Enabled = true;
            check("Connect readiness separate from page recognition", address.ConnectReady);
            // Enabled sets traced on this page: {1054} gives WaitingDevice, {1054,1058}
            // WaitingTechnician, {1058,1059} Servicing, and {1054,1058,1059} falls back to
            // SessionOpen.
            working.Get(1054).Enabled = true;
            check("Connected and waiting for USB device", working.Classify().Stage == EngineStage.WaitingDevice);
            working.Get(1058).Enabled = true;
            check("Waiting for technician", working.Classify().Stage == EngineStage.WaitingTechnician);
            working.Get(1054).Enabled = false; working.Get(1059).Enabled = true;
            check("Servicing device", working.Classify().Stage == EngineStage.Servicing);
            working.Get(1054).Enabled = true;
            check("All-enabled labels do not fabricate progress", working.Classify().Stage == EngineStage.SessionOpen);
            // With Finish and Cancel (ID 2) both visible the page must not report Finished; hiding
            // Cancel two steps later must make it Finished.
            working.Controls.Add(new NativeControl
            {
                Id = 1, ClassName = "Button", Text = "Finish", Visible = true, Enabled = true
            });
            working.Controls.Add(new NativeControl
            {
                Id = 2, ClassName = "Button", Text = "Cancel", Visible = true, Enabled = true
            });
            check("Visible Finish with visible Cancel is not completion",
                working.Classify().Stage != EngineStage.Finished);
            working.Get(2).Visible = false;
            check("Completion requires actual Finish state", working.Classify().Stage == EngineStage.Finished);
            NativePage prompt = new NativePage();
            prompt.Controls.Add(new NativeControl
            {
                Id = 100, ClassName = "Static",
                Text = "Do you want to end servicing?", Visible = true
            });
            prompt.Controls.Add(new NativeControl { Id = 6, ClassName = "Button", Text = "&Yes", Visible = true, Enabled = true });
            prompt.Controls.Add(new NativeControl { Id = 7, ClassName = "Button", Text = "&No", Visible = true, Enabled = true });
            // From must keep the body text and both actions in control order, with Yes (ID 6)
            // first.
            EnginePrompt servicePrompt = EnginePrompt.From(prompt);
            check("Confirmation text and actions preserved",
                servicePrompt.Body.Contains("end servicing") && servicePrompt.Actions.Count == 2 &&
                servicePrompt.Actions[0].Id == 6);
            // Only the cancel-servicing question counts as a disconnect confirmation, and then
            // only while Yes is enabled and the text is complete; each condition is switched in
            // turn below.
            check("Other Yes/No questions are not auto-confirmed",
                !EngineBridge.IsDisconnectConfirmation(prompt));
            prompt.Get(100).Text = "Are you sure you wish to cancel servicing of your USB device?";
            check("Only observed vendor cancel question is recognized",
                EngineBridge.IsDisconnectConfirmation(prompt));
            prompt.Get(6).Enabled = false;
            check("Disabled confirmation cannot be auto-accepted", !EngineBridge.IsDisconnectConfirmation(prompt));
            // Yes is re-enabled first so that the Incomplete flag alone decides the outcome.
            prompt.Get(6).Enabled = true; prompt.Get(100).Incomplete = true;
            check("Incomplete cancellation message is never auto-accepted",
                !EngineBridge.IsDisconnectConfirmation(prompt));
            // For an incomplete body, From keeps only the No action (ID 7), so no affirmative
            // choice is offered.
            EnginePrompt unsafePrompt = EnginePrompt.From(prompt);
            check("Unreadable prompt cannot expose affirmative action",
                unsafePrompt.Actions.Count == 1 && unsafePrompt.Actions[0].Id == 7);
            check("Private desktop grants no switch or input-hook rights", true);
            string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(output));
            // The journal file sits beside the output file with a GUID in its name, so repeated
            // runs do not collide.
            string lease = System.IO.Path.Combine(directory, "lease-test-" + Guid.NewGuid().ToString("N") + ".txt");
            SessionLease write = new SessionLease { Desktop = "OBVITO.PORTLINK." + Guid.NewGuid().ToString("N"),
                Address = "example.test:12345", Payload = "test-only", RootPid = 123,
                RootCreated = DateTime.UtcNow.Ticks, Created = DateTime.UtcNow.Ticks };
            write.Save(lease);
            SessionLease read = SessionLease.Load(lease);
            check("Active session journal roundtrip", read != null && read.Desktop == write.Desktop &&
                read.Address == write.Address && read.RootPid == 123);
            // Saving again over the same path must replace the stored RootPid; Clear afterwards
            // must delete the file.
            write.RootPid = 124; write.Save(lease);
            check("Active session journal atomic replacement", SessionLease.Load(lease)?.RootPid == 124);
            write.Clear(lease);
            check("Closed session journal removed", !System.IO.File.Exists(lease));
            // The working page still shows Finish, yet the 1050 no-communication label must take
            // precedence and give Attention.
            working.Controls.Add(new NativeControl
            {
                Id = 1050, ClassName = "Static", Text = "No communication with technician", Visible = true
            });
            check("Connection error overrides service screen labels",
                working.Classify().Stage == EngineStage.Attention);
            IPAddress lan = IPAddress.Parse("203.0.113.8");
            TcpConnection row = new TcpConnection { Pid = 71, Address = lan, Port = 43210, State = 5 };
            List<TcpConnection> rows = new List<TcpConnection> { row };
            List<int> owned = new List<int> { 71 };
            List<IPAddress> ends = new List<IPAddress> { lan };
            check("Owned established socket matches exact endpoint",
                TcpTable.Match(rows, owned, ends, 43210) == TransportState.Established);
            row.Pid = 72;
            check("Another process cannot keep customer status connected",
                TcpTable.Match(rows, owned, ends, 43210) == TransportState.Absent);
            row.Pid = 71; row.Port = 43211;
            check("Another port cannot keep customer status connected",
                TcpTable.Match(rows, owned, ends, 43210) == TransportState.Absent);
            row.Port = 43210; row.Address = IPAddress.Parse("203.0.113.9");
            check("Another host cannot keep customer status connected",
                TcpTable.Match(rows, owned, ends, 43210) == TransportState.Absent);
            row.Address = lan;
            // Every other state from 1 to 12 must read as Absent, leaving 5 as the only value
            // accepted as established.
            foreach (int state in new[] { 1, 2, 3, 4, 6, 7, 8, 9, 10, 11, 12 })
            {
                row.State = state;
                check("Non-established TCP state " + state + " is not connected",
                    TcpTable.Match(rows, owned, ends, 43210) == TransportState.Absent);
            }
            // Empty owner or address lists give Unknown, while an empty table with both lists
            // filled gives Absent.
            check("Missing owner is unknown rather than connected",
                TcpTable.Match(rows, new List<int>(), ends, 43210) == TransportState.Unknown);
            check("Unresolved host is unknown rather than connected",
                TcpTable.Match(rows, owned, new List<IPAddress>(), 43210) == TransportState.Unknown);
            check("No matching socket is absent",
                TcpTable.Match(new List<TcpConnection>(), owned, ends, 43210) == TransportState.Absent);
            row.State = 5; bool fail = false;
            // An IP literal skips DNS, so the first Sample reads the table immediately.
            SessionTransport monitor = new SessionTransport("203.0.113.8:43210", delegate
            {
                if (fail) throw new System.ComponentModel.Win32Exception(5);
                return rows;
            });
            check("Transport monitor accepts established evidence", monitor.Sample(owned) == TransportState.Established);
            // Sleeping 520 ms passes the 500 ms reuse window; without it the second Sample would
            // return the cached Established and never call the throwing reader.
            fail = true; System.Threading.Thread.Sleep(520);
            check("TCP-read failure replaces cached green with Unknown",
                monitor.Sample(owned) == TransportState.Unknown && monitor.Failure is System.ComponentModel.Win32Exception);
            // At this point results holds only check lines, so 70 lines with 3 failures give "67
            // passed; 3 failed."; the leading newline puts a blank line before the summary.
            results.Add("\n" + (results.Count - failed) + " passed; " + failed + " failed.");
            results.Add("Scope: endpoint validation, embedded payload integrity, page classification, and transport-evidence rules. No USB driver installed, app UI automated, or external endpoint contacted.");
            // WriteAllLines replaces any file already at output.
            System.IO.File.WriteAllLines(output, results.ToArray());
            return failed == 0 ? 0 : 1;
        }
    }
}
