/*
 * Checks that Program.UpdateSource returns AIUM_UPDATE_URL when it is set, and Program.UpdateUrl
 * otherwise.
 */
using System;
using Xunit;

namespace AIUsageMeter.Tests {
    public class ProgramTests {
        [Fact]
        public void UpdateSourceTakesAIUM_UPDATE_URLUnlessItIsEmpty() {
            try {
                Environment.SetEnvironmentVariable("AIUM_UPDATE_URL", "http://localhost:8080/latest.json");
                Assert.Equal("http://localhost:8080/latest.json", Program.UpdateSource());
                // On .NET, setting a variable to an empty string deletes it, so this covers the
                // unset case.
                Environment.SetEnvironmentVariable("AIUM_UPDATE_URL", "");
                Assert.Equal(Program.UpdateUrl, Program.UpdateSource());
            } finally {
                // Removing the variable keeps the override out of other tests.
                Environment.SetEnvironmentVariable("AIUM_UPDATE_URL", null);
            }
        }
    }
}
