/*
 * Exercises the session journal and the bridge from outside. The first test writes a lease to the
 * default journal path, reads its address back through EngineBridge.RecoveryAddress, and then
 * expects null once the lease is cleared. The second starts bridges against a private journal path
 * and checks the exception each stage raises, and that no journal is left behind; temp directories
 * matching OBVITO-Portlink-* that appear during the run are removed afterwards. The third builds
 * NativePage snapshots directly to check EnginePrompt.From.
 */
using System;
using System.IO;
using System.Linq;
using Obvito.Valsafen.Customer;
using Xunit;

namespace Obvito.Portlink.Customer.Tests
{
    public class SessionTests
    {
        [Fact]
        public void RecoveryReadsTheSessionJournal()
        {
            var lease = new SessionLease { Desktop = "OBVITO.PORTLINK.test", Address = "technician.example:12345", Created = DateTime.UtcNow.Ticks };
            // This writes to the user's real local app data path and replaces any journal already
            // there; the finally removes it.
            lease.Save(SessionLease.FilePath);
            try { Assert.Equal("technician.example:12345", EngineBridge.RecoveryAddress()); }
            finally { lease.Clear(SessionLease.FilePath); }
            // Once the file is deleted, RecoveryAddress must report no address.
            Assert.Null(EngineBridge.RecoveryAddress());
        }

        // As Connect runs it: Endpoint's refusal, then the integrity check on the stand-in payload;
        // Dispose hands the single-session gate on to the next bridge.
        [Fact]
        public void ConnectStopsAtTheAddressOrThePayloadCheck()
        {
            string journal = Path.Combine(Path.GetTempPath(), "lease-" + Guid.NewGuid().ToString("N") + ".json");
            const string refusal = "The bundled connection component failed its integrity check.";
            var before = Directory.GetDirectories(Path.GetTempPath(), "OBVITO-Portlink-*");
            try
            {
                foreach (string address in new[] { "", "[::1]:80" })
                    using (var bridge = new EngineBridge(journal))
                    {
                        string normalized, error;
                        Endpoint.TryParse(address, out normalized, out error);
                        // The expected message is whatever Endpoint.TryParse reports for the same
                        // address, so the test follows Endpoint's wording rather than fixing its
                        // own.
                        Assert.Equal(error, Assert.Throws<ArgumentException>(() => bridge.Start(address)).Message);
                    }
                using (var first = new EngineBridge(journal))
                {
                    Assert.Equal(refusal, Assert.Throws<InvalidDataException>(() => first.Start("technician.example:12345")).Message);
                    // While first is still undisposed, a second bridge is refused at the
                    // single-session gate.
                    using (var second = new EngineBridge(journal))
                        Assert.Equal("A PORTLINK customer session is already open.", Assert.Throws<InvalidOperationException>(() => second.Start("technician.example:12345")).Message);
                }
                // After first is disposed, a new bridge passes the gate and fails at the payload
                // check again.
                using (var next = new EngineBridge(journal))
                    Assert.Equal(refusal, Assert.Throws<InvalidDataException>(() => next.Start("technician.example:12345")).Message);
                Assert.False(File.Exists(journal));
            }
            finally
            {
                foreach (var dir in Directory.GetDirectories(Path.GetTempPath(), "OBVITO-Portlink-*").Except(before)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PromptRules()
        {
            var page = new NativePage { Handle = (IntPtr)4660 };
            Assert.Equal("An additional setup step requires a response. Available actions are shown below.\n\nNo response button is available yet. You can request Disconnect from the session window.", EnginePrompt.From(page).Body);
            page.Controls.Add(new NativeControl { Id = 2, ClassName = "Button", Text = "Cancel", Visible = true, Enabled = true });
            string key = EnginePrompt.From(page).Key;
            // Get returns the object held in Controls, so this edit changes the next snapshot; the
            // key input ends in "2:Cancel:False" instead of "2:Cancel:True".
            page.Get(2).Enabled = false;
            Assert.NotEqual(key, EnginePrompt.From(page).Key);
        }
    }
}
