/*
 * Reads the /demo and /uninstall switches, runs the uninstall or the first-run install offer, and
 * otherwise shows the strip, one instance per session.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace AIUsageMeter {
    public static class Program {
        public const string AppName = "AI Usage Meter";
        public const string Version = "1.6";
        public const string Author = "Example Publisher";
        public const string UpdateUrl = "https://updates.example/projects/ai-usage-meter/latest.json";

        /// <summary>
        /// A non-empty environment variable overrides the built-in update source.
        /// </summary>
        public static string UpdateSource() {
            var env = Environment.GetEnvironmentVariable("AIUM_UPDATE_URL");
            return string.IsNullOrEmpty(env) ? UpdateUrl : env;
        }

        public static string DemoDir = null;   // if set, feed this folder into the strip instead of the real data

        [STAThread]
        public static void Main(string[] args) {
            int demoAt = Array.FindIndex(args, a => string.Equals(a, "/demo", StringComparison.OrdinalIgnoreCase));
            // /demo takes the next argument as its folder; a trailing /demo with nothing after it
            // is ignored.
            if (demoAt >= 0 && demoAt + 1 < args.Length) DemoDir = args[demoAt + 1];
            if (args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase))) {
                Installer.ConfirmAndUninstall(null, true);
                return;
            }
            // Demo mode skips the install offer.
            if (DemoDir == null && Installer.OfferInstall()) return;   // first run: install and quit
            bool createdNew;
            // The mutex is per session and held for the app's lifetime by the using; a second
            // launch exits at once.
            using (var mutex = new Mutex(true, @"Local\AIUsageMeterOverlay", out createdNew)) {
                if (!createdNew) return;
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                app.Run(new Strip());
            }
        }
    }
}
