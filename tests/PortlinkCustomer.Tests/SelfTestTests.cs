/*
 * Runs the self-test in-process against a fresh temp file and checks its report: exit code 1,
 * exactly one FAIL line, the embedded engine check, and a matching summary; the file is deleted
 * even if an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Obvito.Portlink.Customer.Tests
{
    public class SelfTestTests
    {
        // As Program runs --self-test: only the stand-in engine payload fails.
        [Fact]
        public void SelfTestFailsOnlyOnTheStandInPayload()
        {
            string output = Path.Combine(Path.GetTempPath(), "self-test-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Assert.Equal(1, SelfTest.Run(output));
                string[] lines = File.ReadAllLines(output);
                string[] checks = lines.Where(l => l.StartsWith("PASS ") || l.StartsWith("FAIL ")).ToArray();
                Assert.Equal(new[] { "FAIL Original engine embedded unchanged" }, checks.Where(l => l.StartsWith("FAIL ")));
                // With 12 PASS or FAIL lines, for example, the summary must read "11 passed; 1
                // failed."
                Assert.Contains((checks.Length - 1) + " passed; 1 failed.", lines);
            }
            finally { File.Delete(output); }
        }
    }
}
