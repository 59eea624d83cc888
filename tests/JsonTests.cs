/*
 * Tests that Json.Write prints two-space indented JSON ending in a newline, escapes quotes,
 * backslashes and control characters, and writes decimal numbers with a point under any thread
 * culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace AIUsageMeter.Tests {
    public class JsonTests {
        [Fact]
        public void WriteIndentsNestedObjectsAndArrays() {
            var o = new Dictionary<string, object> {
                { "env", new Dictionary<string, object> { { "A", "1" } } },
                { "list", new object[] { 1, true, null } },
                { "empty", new Dictionary<string, object>() }
            };
            // An empty object stays on one line as {}, while non-empty ones open a line per entry.
            Assert.Equal("{\n  \"env\": {\n    \"A\": \"1\"\n  },\n  \"list\": [\n    1,\n    true,\n    null\n  ],\n  \"empty\": {}\n}\n", Json.Write(o));
        }

        [Fact]
        public void WriteEscapesQuotesBackslashesAndControlCharacters() {
            Assert.Equal("\"say \\\"hi\\\" C:\\\\x\\r\\n\\t\\u0001\"\n", Json.Write("say \"hi\" C:\\x\r\n\t\u0001"));
        }

        [Fact]
        public void WriteUsesAPointForDecimalsWhateverTheCulture() {
            var was = Thread.CurrentThread.CurrentCulture;
            // German formatting uses a comma, so culture-dependent output would give "1,5"; the
            // finally block restores the culture for later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal("[\n  1.5,\n  2.25\n]\n", Json.Write(new object[] { 1.5, 2.25m })); }
            finally { Thread.CurrentThread.CurrentCulture = was; }
        }
    }
}
