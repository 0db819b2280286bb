/*
 * Tests for the update-handover checks in CustomerUpdates. One test writes temporary pending files
 * and asserts which manifests make SavedRequirement return true. The other feeds ConfirmStartup
 * bad tokens, bad hashes and the test's own process id, then compares the exception messages.
 * Requirement owns each temp file and deletes it after the call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Obvito.Portlink.Customer.Tests
{
    public class UpdateTests
    {
        // Writes pending.json as the helper does: an envelope whose manifest is base64url without
        // padding. The "???" note puts a '_' into the encoding and leaves it needing padding.
        static bool Requirement(string manifest, string raw = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "pending-" + Guid.NewGuid().ToString("N") + ".json");
            // A null manifest leaves encoded null, so a caller passing null supplies raw file text
            // instead.
            string encoded = manifest == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            File.WriteAllText(path, raw ?? "{\"manifest\":\"" + encoded + "\"}");
            // The finally block removes the file even when SavedRequirement throws, so failing
            // cases leave no temp files behind.
            try { return CustomerUpdates.SavedRequirement(path); } finally { File.Delete(path); }
        }

        [Fact]
        public void SavedRequirementFollowsThePendingRelease()
        {
            // A path that was never created must give false.
            Assert.False(CustomerUpdates.SavedRequirement(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
            Assert.True(Requirement("{\"release\":{\"version\":\"0.4.0\"},\"note\":\"???\"}"));
            Assert.False(Requirement("{\"release\":{\"version\":\"0.3.3\"},\"note\":\"???\"}"));
            Assert.False(Requirement("{\"release\":{\"version\":\"0.3.2\"},\"note\":\"???\"}"));
            Assert.False(Requirement("{\"release\":\"0.4.0\",\"note\":\"???\"}"));
            Assert.True(Requirement("{\"release\":{\"version\":\"next\"},\"note\":\"???\"}"));
            // A file that is not JSON gives true, unlike a missing file.
            Assert.True(Requirement(null, "not json"));
        }

        [Fact]
        public void ConfirmStartupRefusesABadHandover()
        {
            string token = Guid.NewGuid().ToString("N"), hash = UpdateBuild.Hash;
            int self = Process.GetCurrentProcess().Id;
            Assert.Equal("Invalid update handover.", Assert.Throws<ArgumentException>(() => CustomerUpdates.ConfirmStartup("not-a-token", self, hash)).Message);
            Assert.Equal("Invalid update handover.", Assert.Throws<ArgumentException>(() => CustomerUpdates.ConfirmStartup(token, self, hash.Substring(1))).Message);
            Assert.Equal("Invalid update handover.", Assert.Throws<ArgumentException>(() => CustomerUpdates.ConfirmStartup(token, self, hash.ToUpperInvariant())).Message);
            // With a well-formed token and the exact lowercase hash, the check passes the handover
            // and rejects the current process id.
            Assert.Equal("Invalid updater process.", Assert.Throws<ArgumentException>(() => CustomerUpdates.ConfirmStartup(token, self, hash)).Message);
        }
    }
}
