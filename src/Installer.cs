/*
 * Installs the program by copying the running exe and the plugin folder beside it into a per-user
 * folder under local app data. It adds that plugin folder to a semicolon-separated list in the
 * user's settings.json, registers a per-user uninstall entry and creates a Start menu shortcut.
 * OfferInstall drives the first run: it asks, calls Install, then starts the installed copy.
 * ConfirmAndUninstall reverses the steps through Uninstall. Both directions go through
 * UpdatePluginDirs, which edits only that list and writes the file back through Json.Write, and
 * both clear entries left under the older folder and shortcut names.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;

namespace AIUsageMeter {
    /// <summary>Self-installer: copies the unzipped download into %LOCALAPPDATA%\AIUsageMeter,
    /// registers its Claude Code plugin folder in settings.json and creates a Start menu shortcut.
    /// Run the exe by hand from the download folder and it installs; it is removed again
    /// through the strip's Settings or the /uninstall switch.</summary>
    static class Installer {
        static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Shortcut file name used before the rename; Install and Uninstall delete such shortcuts
        /// from the Programs and Startup folders.
        /// </summary>
        const string OldName = "Claude Usage Meter";

        public static readonly string Dir = Path.Combine(LocalAppData, "AIUsageMeter");
        public static readonly string PluginDir = Path.Combine(Dir, "plugin");
        public static readonly string InstalledExe = Path.Combine(Dir, "AIUsageMeter.exe");
        public static readonly string ClaudeSettings = Path.Combine(Home, ".claude", "settings.json");
        /// <summary>
        /// Name of the entry inside the "env" object of settings.json whose value is a
        /// semicolon-separated list of plugin folders.
        /// </summary>
        const string Key = "CLAUDE_CODE_PLUGIN_DIRS";

        /// <summary>
        /// Install location under the older name; its plugin path is dropped from the list, and the
        /// folder is deleted on both install and uninstall.
        /// </summary>
        static readonly string OldDir = Path.Combine(LocalAppData, "ClaudeUsageMeter");
        static readonly string OldPluginDir = Path.Combine(OldDir, "plugin");

        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIUsageMeter";

        static string ProgramsFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
        static string StartupFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.Startup); } }
        /// <summary>
        /// Full path of the running exe; it is what Install copies and what IsInstalledCopy
        /// compares against Dir.
        /// </summary>
        public static readonly string ExePath = Process.GetCurrentProcess().MainModule.FileName;

        /// <summary>
        /// Compares case-insensitively after trimming trailing slashes, so "C:\X\" equals "c:\x";
        /// other spelling differences of the same path still compare unequal.
        /// </summary>
        static bool SamePath(string a, string b) {
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsInstalledCopy { get {
            return SamePath(Path.GetDirectoryName(ExePath), Dir);
        } }

        /// <summary>Not installed yet and running from a folder that has a plugin next to it -> ask.
        /// Returns true if the app should exit afterwards.</summary>
        public static bool OfferInstall() {
            string here = Path.GetDirectoryName(ExePath);
            // Returning false lets Main go on and run the strip: either this is already the
            // installed copy, or no plugin folder sits next to the exe.
            if (IsInstalledCopy || !Directory.Exists(Path.Combine(here, "plugin"))) return false;

            string ask =
                "Install " + Program.AppName + " " + Program.Version + "?\n\n" +
                "This will:\n" +
                "  1. Copy the program to\n" +
                "      " + Dir + "\n" +
                "  2. Add its Claude Code add-on to " + Key + " in\n" +
                "      " + ClaudeSettings + "\n" +
                "      (a backup is saved first as settings.json.bak-usage-meter)\n" +
                "  3. Add \"" + Program.AppName + "\" to the Start menu\n\n" +
                "It does not start at login unless you switch that on in Settings.\n" +
                "To remove it later: right-click the strip > Settings > Uninstall.";
            // Declining still returns true, so the downloaded copy exits without running.
            if (MessageBox.Show(ask, "Install " + Program.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return true;

            string optional;
            // Install returns extra text for the success message, empty unless the shortcut
            // failed; any exception is shown and the app exits.
            try { optional = Install(here); }
            catch (Exception ex) { MessageBox.Show("Installation failed: " + ex.Message, "AI Usage Meter", MessageBoxButton.OK, MessageBoxImage.Error); return true; }

            MessageBox.Show("Installed.\n\n" +
                "Restart the Claude desktop app and open a Claude Code session. The strip fills in after Claude's first reply.\n\n" +
                "You can delete the unzipped folder now." + optional, Program.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            // This process returns before Main takes the single-instance mutex, so the launched
            // installed copy is not blocked by it.
            Process.Start(InstalledExe);
            return true;
        }

        static string Install(string from) {
            // Release the files first if another copy is running (e.g. re-running the new download).
            int me = Process.GetCurrentProcess().Id;
            // Stops other instances under the current and older process names, waiting up to 3 s
            // each, so the files being overwritten are not held open; failures are ignored.
            foreach (string pName in new[] { "AIUsageMeter", "ClaudeUsageMeter" }) {
                foreach (var p in Process.GetProcessesByName(pName)) {
                    if (p.Id == me) continue;
                    try { p.Kill(); p.WaitForExit(3000); } catch {}
                }
            }

            Directory.CreateDirectory(Dir);
            File.Copy(ExePath, InstalledExe, true);
            // Deleting the old plugin folder first means files absent from the new download do not
            // linger.
            if (Directory.Exists(PluginDir)) Directory.Delete(PluginDir, true);
            CopyDir(Path.Combine(from, "plugin"), PluginDir);
            // Throws if settings.json cannot be parsed; the files copied above stay in place.
            UpdatePluginDirs(true);
            // Runs after the copy so the size it records includes the new files.
            RegisterUninstall();

            // Removal of older shortcuts is best effort; a failure is ignored.
            foreach (string menu in new[] { ProgramsFolder, StartupFolder }) {
                try { DeleteIfExists(Path.Combine(menu, OldName + ".lnk")); } catch {}
            }
            if (Directory.Exists(OldDir)) { try { Directory.Delete(OldDir, true); } catch {} }

            // A shortcut failure is not fatal: the returned note is appended to the success
            // message.
            try {
                Shortcut(Path.Combine(ProgramsFolder, Program.AppName + ".lnk"), InstalledExe);
            } catch {
                return "\n\n" +
                    "The Start menu shortcut could not be created (your antivirus may have blocked it). " +
                    "Start the program from:\n" + InstalledExe;
            }
            return "";
        }

        static void RegisterUninstall() {
            // Adds up the sizes of all files under Dir, subfolders included.
            long bytes = 0;
            foreach (string f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories))
                bytes += new FileInfo(f).Length;

            // Opens or creates the key under the current user, so no admin rights are needed and a
            // reinstall overwrites the values.
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", Program.AppName);
                k.SetValue("DisplayVersion", Program.Version);
                k.SetValue("Publisher", Program.Author);
                k.SetValue("DisplayIcon", InstalledExe + ",0");
                k.SetValue("InstallLocation", Dir);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // quoted exe path plus the switch the app already listens for
                k.SetValue("UninstallString", "\"" + InstalledExe + "\" /uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in kilobytes by integer division with a floor of 1, e.g. 300,000 bytes
                // gives 292.
                k.SetValue("EstimatedSize", (int)Math.Max(1, bytes / 1024), RegistryValueKind.DWord);
            }
        }

        public static bool ConfirmAndUninstall(Window owner, bool fromCommandLine) {
            string ask =
                "Uninstall " + Program.AppName + "?\n\n" +
                "This will:\n" +
                "  - remove its Start menu and login shortcuts and its entry in Installed apps\n" +
                "  - take its add-on out of\n" +
                "      " + ClaudeSettings + "\n" +
                "  - delete its settings and its add-on folder\n\n" +
                "The program then closes.";
            // Anything but Yes returns false with nothing changed.
            if (Show(owner, ask, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;

            try {
                // Only on the command-line path are other instances stopped, under the current
                // process name, each waited on up to 3 s.
                if (fromCommandLine) {
                    int me = Process.GetCurrentProcess().Id;
                    foreach (var p in Process.GetProcessesByName("AIUsageMeter"))
                        if (p.Id != me) { try { p.Kill(); p.WaitForExit(3000); } catch {} }
                }
                // Any exception is reported and returns false; steps already done stay done.
                Uninstall();
            } catch (Exception ex) {
                Show(owner, "Uninstall failed: " + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Uninstall leaves the exe in Dir, so the message asks the user to delete the folder.
            Show(owner, Program.AppName + " has been removed.\n\n" +
                "To finish:\n" +
                "  1. Delete the folder " + Dir + "\n" +
                "      (it now only holds the program file; it opens for you after this message)\n" +
                "  2. Restart the Claude desktop app.", MessageBoxButton.OK, MessageBoxImage.Information);
            // Show the install folder selected in Explorer so it can be deleted.
            try { Process.Start("explorer.exe", "/select,\"" + Dir + "\""); } catch {}
            return true;
        }

        /// <summary>
        /// With an owner the box is tied to that window; the command-line path passes null. The
        /// title is always the uninstall title.
        /// </summary>
        static MessageBoxResult Show(Window owner, string text, MessageBoxButton buttons, MessageBoxImage icon) {
            const string title = "Uninstall " + Program.AppName;
            return owner == null ? MessageBox.Show(text, title, buttons, icon) : MessageBox.Show(owner, text, title, buttons, icon);
        }

        static void Uninstall() {
            // Runs first, so an unreadable settings.json throws before any shortcut, registry key
            // or file is removed.
            UpdatePluginDirs(false);
            foreach (string menu in new[] { ProgramsFolder, StartupFolder })
                foreach (string name in new[] { Program.AppName, OldName })
                    DeleteIfExists(Path.Combine(menu, name + ".lnk"));
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // The app's own data files sit next to settings.json and are removed with it.
            string userDir = Path.GetDirectoryName(ClaudeSettings);
            DeleteIfExists(Path.Combine(userDir, "usage-meter.json"));
            DeleteIfExists(Path.Combine(userDir, "usage-meter-settings.json"));
            if (Directory.Exists(PluginDir)) Directory.Delete(PluginDir, true);
            // Unlike PluginDir above, which fails the uninstall if it cannot be deleted, the old
            // folder is removed best effort.
            if (Directory.Exists(OldDir)) { try { Directory.Delete(OldDir, true); } catch {} }
        }

        // --- settings.json: add/remove our plugin dir, keep everything else untouched --------

        static void UpdatePluginDirs(bool add) {
            // Stays null when the file is missing or only whitespace.
            Dictionary<string, object> root = null;
            if (File.Exists(ClaudeSettings)) {
                string txt = File.ReadAllText(ClaudeSettings);
                if (txt.Trim().Length > 0) {
                    // A parse failure is rethrown before any write or backup, so the file really
                    // is left as it was.
                    try { root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt); }
                    catch { throw new Exception(ClaudeSettings + " could not be read as JSON, so it was left unchanged."); }
                }
                // Backs up only when adding, replacing any earlier backup.
                if (add) File.Copy(ClaudeSettings, ClaudeSettings + ".bak-usage-meter", true);
            }
            // Removing with no usable file returns without creating one; adding starts from an
            // empty object.
            if (root == null) { if (!add) return; root = new Dictionary<string, object>(); }

            object envObj; Dictionary<string, object> env;
            // An "env" value that is not an object counts as missing; when adding, it is replaced
            // by a new object.
            env = root.TryGetValue("env", out envObj) ? envObj as Dictionary<string, object> : null;
            if (env == null) { if (!add) return; env = new Dictionary<string, object>(); root["env"] = env; }

            object raw;
            var dirs = new List<string>();
            // Splits on ';' and drops empty pieces, so "A;;B;" becomes A and B.
            if (env.TryGetValue(Key, out raw) && raw != null)
                dirs.AddRange(raw.ToString().Split(';').Where(d => d.Length > 0));

            // drop our own entries (current and the old pre-rename location)
            dirs.RemoveAll(d => SamePath(d, PluginDir) || SamePath(d, OldPluginDir));
            // Appended after removing earlier copies, so repeated installs keep exactly one entry,
            // at the end.
            if (add) dirs.Add(PluginDir);

            // An empty list removes the key and an empty env removes "env", so a file holding only
            // our entry becomes {}.
            if (dirs.Count > 0) env[Key] = string.Join(";", dirs); else env.Remove(Key);
            if (env.Count == 0) root.Remove("env");

            Directory.CreateDirectory(Path.GetDirectoryName(ClaudeSettings));
            // Written as UTF-8 without a byte order mark; the folder is created in case .claude
            // does not exist yet.
            File.WriteAllText(ClaudeSettings, Json.Write(root), new UTF8Encoding(false));
        }

        // --- shortcut via WScript.Shell COM (no compile-time reference needed) --------------

        public static void Shortcut(string lnkPath, string target) {
            // Late-bound COM through dynamic; any failure throws to the caller, which Install
            // catches.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic lnk = shell.CreateShortcut(lnkPath);
            lnk.TargetPath = target;
            lnk.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" selects the first icon embedded in the exe.
            lnk.IconLocation = target + ",0";
            lnk.Description = "AI Usage Meter";
            lnk.Save();
        }

        /// <summary>
        /// Copies recursively, overwriting files that already exist in the target.
        /// </summary>
        static void CopyDir(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        static void DeleteIfExists(string path) { if (File.Exists(path)) File.Delete(path); }
    }
}
