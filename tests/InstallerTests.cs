/*
 * Tests installing and uninstalling the program by calling the Installer's non-public static
 * methods through reflection, against a temporary HOME, the Claude settings file and the per-user
 * uninstall registry key. The constructor first checks that every path lies under the temporary
 * folder. It then deletes the settings folder, the install folder and the registry key, and builds
 * a download folder holding a plugin manifest and a hooks file for Install to copy. Each test
 * writes its own settings JSON first, then asserts on the merged settings, the backup, the copied
 * files and the registry values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace AIUsageMeter.Tests {
    /// <summary>Runs the installer inside the temporary HOME that the test host was started with.
    /// Its paths are process-wide, so these tests share one class and run one after another.</summary>
    public class InstallerTests {
        /// <summary>
        /// Settings env variable holding a semicolon-separated folder list, to which Install
        /// appends the plugin folder and from which Uninstall removes it.
        /// </summary>
        const string Key = "CLAUDE_CODE_PLUGIN_DIRS";
        /// <summary>
        /// Looked up under HKEY_CURRENT_USER, so the tests need no admin rights.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIUsageMeter";
        readonly string home = Environment.GetEnvironmentVariable("HOME");
        readonly string claudeDir, download, other;

        public InstallerTests() {
            // Nothing is written unless the home and every path the installer uses lie in a
            // temporary folder.
            Assert.StartsWith(Path.GetTempPath(), home);
            // The trailing slash keeps a sibling folder from passing: with home "/tmp/h", a path
            // "/tmp/h2/x" would satisfy a bare prefix check.
            Assert.StartsWith(home + "/", Installer.ClaudeSettings);
            Assert.StartsWith(home + "/", Installer.Dir);

            claudeDir = Path.GetDirectoryName(Installer.ClaudeSettings);
            foreach (string d in new[] { claudeDir, Installer.Dir })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            // Passing false means a missing key raises no error, so the first run on a clean
            // machine works.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Directory.CreateDirectory(claudeDir);

            download = Path.Combine(home, "download");
            other = Path.Combine(home, "other-plugins");
            Directory.CreateDirectory(Path.Combine(download, "plugin", "hooks"));
            // The tests later compare the copied file with this exact text.
            File.WriteAllText(Path.Combine(download, "plugin", "plugin.json"), "{\"name\": \"usage-meter\"}");
            File.WriteAllText(Path.Combine(download, "plugin", "hooks", "hooks.json"), "{}");
        }

        /// <summary>
        /// Reflection reaches the non-public methods; unwrapping TargetInvocationException lets the
        /// tests check the installer's own exception message.
        /// </summary>
        static object Call(string name, params object[] args) {
            try { return typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// JavaScriptSerializer returns nested objects as Dictionary&lt;string, object&gt;, which
        /// is why Env can cast the "env" entry.
        /// </summary>
        static Dictionary<string, object> ReadSettings() {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Installer.ClaudeSettings));
        }

        static Dictionary<string, object> Env(Dictionary<string, object> settings) {
            return (Dictionary<string, object>)settings["env"];
        }

        [Fact]
        public void InstallCopiesTheProgramAndPluginAndAddsThePluginFolder() {
            // The unrelated "model" and "DEBUG" values are there to show that Install keeps keys
            // it does not manage.
            string before = "{\"model\": \"opus\", \"env\": {\"" + Key + "\": \"" + other + "\", \"DEBUG\": \"1\"}}";
            File.WriteAllText(Installer.ClaudeSettings, before);

            // There is no COM here, so the Start menu shortcut fails and its warning comes back.
            string warning = (string)Call("Install", download);

            Assert.Contains("The Start menu shortcut could not be created", warning);
            Assert.True(File.Exists(Installer.InstalledExe));
            Assert.Equal("{\"name\": \"usage-meter\"}", File.ReadAllText(Path.Combine(Installer.PluginDir, "plugin.json")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(Installer.PluginDir, "hooks", "hooks.json")));
            var settings = ReadSettings();
            Assert.Equal("opus", settings["model"]);
            // The existing folder stays first and the plugin folder is appended after a semicolon.
            Assert.Equal(other + ";" + Installer.PluginDir, Env(settings)[Key]);
            Assert.Equal("1", Env(settings)["DEBUG"]);
            // The backup must hold the settings exactly as they were before Install rewrote them.
            Assert.Equal(before, File.ReadAllText(Installer.ClaudeSettings + ".bak-usage-meter"));
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
                Assert.Equal(Program.AppName, k.GetValue("DisplayName"));
                Assert.Equal(Program.Version, k.GetValue("DisplayVersion"));
                Assert.Equal("\"" + Installer.InstalledExe + "\" /uninstall", k.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void UninstallRemovesOnlyWhatInstallAdded() {
            File.WriteAllText(Installer.ClaudeSettings, "{\"model\": \"opus\", \"env\": {\"" + Key + "\": \"" + other + "\"}}");
            Call("Install", download);
            // These stand for files the program writes beside the settings; Uninstall is expected
            // to delete them too.
            File.WriteAllText(Path.Combine(claudeDir, "usage-meter.json"), "{}");
            File.WriteAllText(Path.Combine(claudeDir, "usage-meter-settings.json"), "{}");

            Call("Uninstall");

            var settings = ReadSettings();
            Assert.Equal("opus", settings["model"]);
            // Only the plugin folder is removed, leaving the list as it was before Install.
            Assert.Equal(other, Env(settings)[Key]);
            Assert.False(File.Exists(Path.Combine(claudeDir, "usage-meter.json")));
            Assert.False(File.Exists(Path.Combine(claudeDir, "usage-meter-settings.json")));
            Assert.False(Directory.Exists(Installer.PluginDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));

            // With no other folder listed, the env that Install created goes too.
            File.WriteAllText(Installer.ClaudeSettings, "{\"model\": \"opus\"}");
            Call("Install", download);
            Call("Uninstall");
            Assert.False(ReadSettings().ContainsKey("env"));
        }

        [Fact]
        public void SettingsJsonKeepsOneEntryDropsTheOldFolderAndIsLeftAloneWhenUnreadable() {
            // An older install folder beside Installer.Dir, listed first so the test can see it
            // dropped.
            string oldPlugin = Path.Combine(Path.GetDirectoryName(Installer.Dir), "ClaudeUsageMeter", "plugin");
            File.WriteAllText(Installer.ClaudeSettings, "{\"env\": {\"" + Key + "\": \"" + oldPlugin + ";" + other + "\"}}");
            Call("Install", download);
            // A second Install must not add the plugin folder a second time.
            Call("Install", download);
            Assert.Equal(other + ";" + Installer.PluginDir, Env(ReadSettings())[Key]);

            byte[] broken = Encoding.UTF8.GetBytes("not json {\n");
            File.WriteAllBytes(Installer.ClaudeSettings, broken);
            var ex = Assert.ThrowsAny<Exception>(() => Call("Install", download));
            Assert.Contains("could not be read as JSON", ex.Message);
            // A failed parse must leave the file byte for byte as it was.
            Assert.Equal(broken, File.ReadAllBytes(Installer.ClaudeSettings));

            // Uninstall stops at the same error before it removes anything.
            ex = Assert.ThrowsAny<Exception>(() => Call("Uninstall"));
            Assert.Contains("could not be read as JSON", ex.Message);
            // The key and plugin folder from the earlier successful Install must still exist.
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.True(Directory.Exists(Installer.PluginDir));
        }
    }
}
