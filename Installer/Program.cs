/*
 * Installs a Unity Mod Manager mod into a Steam copy of A Dance of Fire and Ice from a folder that
 * sits beside the executable. Main runs Install, which checks the bundled files, refuses while the
 * game runs, and locates the game from Steam registry and library paths, falling back to a folder
 * picker. It then checks that Unity Mod Manager is present and swaps the mod folder, keeping a
 * timestamped backup and restoring it if copying fails. Finally it edits Unity Mod Manager's
 * Params.xml to enable the mod. A denied file or folder access relaunches the installer elevated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace AdofaiSeeTogetherInstaller
{
    internal static class Program
    {
        /// <summary>
        /// Folder name under steamapps\common that FindGameRoot probes in each Steam library.
        /// </summary>
        private const string GameFolderName = "A Dance of Fire and Ice";
        /// <summary>
        /// Names both the payload subfolder beside the executable and the install folder under
        /// Mods, and matches the Mod Id that EnableMod looks up.
        /// </summary>
        private const string ModId = "RealtimeHub";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // Any failure inside Install surfaces here: an access denial triggers an elevated
                // relaunch instead of a message, and every other exception is shown as an error
                // box with its message.
                Install();
            }
            catch (UnauthorizedAccessException)
            {
                // This process then ends without a message, so the elevated copy repeats the whole
                // install from the start.
                RestartAsAdministrator();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    "Adofai See Together",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static void Install()
        {
            // The payload must sit in a RealtimeHub folder next to the executable, because paths
            // resolve from the application base directory rather than the working directory.
            var source = AppDomain.CurrentDomain.BaseDirectory;
            var modSource = Path.Combine(source, ModId);
            RequireFile(Path.Combine(modSource, "RealtimeHub.dll"),
                "The installer payload is incomplete. Download the ZIP again.");
            RequireFile(Path.Combine(modSource, "Info.json"),
                "The installer payload is incomplete. Download the ZIP again.");

            if (IsGameRunning())
            {
                throw new InvalidOperationException("Quit A Dance of Fire and Ice before installing the mod.");
            }

            // The folder picker opens only when none of the Steam libraries holds a valid copy,
            // and the folder the user picks is still validated below.
            var gameRoot = FindGameRoot() ?? AskForGameRoot();
            string managedRoot;
            if (!TryFindManagedRoot(gameRoot, out managedRoot))
            {
                throw new InvalidOperationException(
                    "That folder is not the Steam installation of A Dance of Fire and Ice. Choose the folder named \"A Dance of Fire and Ice\".");
            }

            var unityModManager = Path.Combine(managedRoot, "UnityModManager");
            RequireFile(Path.Combine(unityModManager, "UnityModManager.dll"),
                "Unity Mod Manager is not installed in this ADOFAI copy. Install Unity Mod Manager first, then run this installer again.");

            // Mods is created under the game folder itself, while the Unity Mod Manager check uses
            // the Managed folder found inside the *_Data folder.
            var modsRoot = Path.Combine(gameRoot, "Mods");
            var installDirectory = Path.Combine(modsRoot, ModId);
            Directory.CreateDirectory(modsRoot);

            string backup = null;
            // An existing install is moved aside instead of deleted, so a failed copy can put it
            // back; after a successful copy the backup folder stays in Mods.
            if (Directory.Exists(installDirectory))
            {
                backup = GetBackupPath(modsRoot);
                Directory.Move(installDirectory, backup);
            }

            try
            {
                Directory.CreateDirectory(installDirectory);
                File.Copy(Path.Combine(modSource, "RealtimeHub.dll"),
                    Path.Combine(installDirectory, "RealtimeHub.dll"), true);
                File.Copy(Path.Combine(modSource, "Info.json"),
                    Path.Combine(installDirectory, "Info.json"), true);
            }
            catch
            {
                // Rollback order matters: the partial folder must be removed first, or moving the
                // backup back onto the same name would fail.
                if (Directory.Exists(installDirectory))
                {
                    Directory.Delete(installDirectory, true);
                }
                if (backup != null && Directory.Exists(backup))
                {
                    Directory.Move(backup, installDirectory);
                }
                throw;
            }

            // Runs only after both files are copied; any problem editing Params.xml is swallowed,
            // so the success message still appears.
            EnableMod(Path.Combine(unityModManager, "Params.xml"));
            MessageBox.Show(
                "Adofai See Together was installed successfully.\n\nLaunch A Dance of Fire and Ice through Steam.",
                "Installation complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static string FindGameRoot()
        {
            // Returns the first library, in FindSteamRoots order, whose game folder passes
            // TryFindManagedRoot, so a leftover folder without game files is skipped.
            foreach (var steamRoot in FindSteamRoots())
            {
                var candidate = Path.Combine(steamRoot, "steamapps", "common", GameFolderName);
                string ignored;
                if (TryFindManagedRoot(candidate, out ignored))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static IEnumerable<string> FindSteamRoots()
        {
            // Candidates are tried in order: the current user's Steam path, both machine-wide
            // registry keys, then the default Steam folders under Program Files (x86) and Program
            // Files.
            var roots = new List<string>();
            AddSteamRegistryPath(roots, Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            AddSteamRegistryPath(roots, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            AddSteamRegistryPath(roots, Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
            AddUnique(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            AddUnique(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));

            // The loop reads libraryfolders.vdf only from the initial roots; library paths found
            // there are appended to this copy and not scanned for further vdf files.
            var expanded = new List<string>(roots);
            foreach (var root in roots)
            {
                var libraryFile = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(libraryFile))
                {
                    continue;
                }

                try
                {
                    var content = File.ReadAllText(libraryFile);
                    // Captures the quoted value after each "path" key; the file escapes
                    // backslashes, so a value such as D:\\Games\\Steam becomes D:\Games\Steam
                    // before being added.
                    foreach (Match match in Regex.Matches(content, "\\\"path\\\"\\s+\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase))
                    {
                        AddUnique(expanded, match.Groups[1].Value.Replace("\\\\", "\\"));
                    }
                }
                catch
                {
                }
            }

            return expanded;
        }

        private static void AddSteamRegistryPath(List<string> paths, RegistryKey hive, string keyPath, string valueName)
        {
            try
            {
                using (var key = hive.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        // Missing keys, values that are not strings and registry access errors all
                        // add nothing, leaving the other candidates to decide.
                        AddUnique(paths, key.GetValue(valueName) as string);
                    }
                }
            }
            catch
            {
            }
        }

        private static void AddUnique(List<string> paths, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Only surrounding whitespace and trailing separators are removed, so C:\Steam\ and
            // c:\steam count as the same entry while differently written inner separators do not.
            var normalized = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!paths.Exists(delegate(string existing)
            {
                return string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase);
            }))
            {
                paths.Add(normalized);
            }
        }

        private static string AskForGameRoot()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the Steam folder named \"A Dance of Fire and Ice\".";
                dialog.ShowNewFolderButton = false;
                // Closing or cancelling the dialog aborts the whole install through the error box
                // in Main.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    throw new InvalidOperationException("Installation was cancelled.");
                }

                return dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Succeeds for the first *_Data folder found directly under the game folder whose Managed
        /// subfolder contains Assembly-CSharp.dll, and returns that Managed path.
        /// </summary>
        private static bool TryFindManagedRoot(string gameRoot, out string managedRoot)
        {
            managedRoot = null;
            if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot))
            {
                return false;
            }

            try
            {
                foreach (var dataDirectory in Directory.GetDirectories(gameRoot, "*_Data", SearchOption.TopDirectoryOnly))
                {
                    var candidate = Path.Combine(dataDirectory, "Managed");
                    if (File.Exists(Path.Combine(candidate, "Assembly-CSharp.dll")))
                    {
                        managedRoot = candidate;
                        return true;
                    }
                }
            }
            catch
            {
                // An I/O or permission error while listing folders counts as not a game folder.
                return false;
            }

            return false;
        }

        private static bool IsGameRunning()
        {
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    // Spaces are removed and the match is a case-insensitive substring test, so a
                    // process named "A Dance of Fire and Ice" and one named "ADanceOfFireAndIce"
                    // both match.
                    var name = process.ProcessName.Replace(" ", string.Empty);
                    if (name.IndexOf("ADanceOfFireAndIce", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static string GetBackupPath(string modsRoot)
        {
            // The stamp is to the second; if that backup name already exists, -2, -3 and so on are
            // appended until a free name is found.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var path = Path.Combine(modsRoot, "RealtimeHub.backup." + stamp);
            var suffix = 2;
            while (Directory.Exists(path))
            {
                path = Path.Combine(modsRoot, "RealtimeHub.backup." + stamp + "-" + suffix);
                suffix++;
            }

            return path;
        }

        private static void RestartAsAdministrator()
        {
            try
            {
                // The runas verb needs UseShellExecute, and the working directory is pinned so the
                // relaunched copy resolves the same payload folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // Error code 1223 is passed over silently; any other launch error is reported.
                if (exception.NativeErrorCode != 1223)
                {
                    MessageBox.Show(
                        "Windows could not request administrator access.\n\n" + exception.Message,
                        "Adofai See Together",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        private static void EnableMod(string paramsPath)
        {
            if (!File.Exists(paramsPath))
            {
                return;
            }

            try
            {
                var document = new XmlDocument();
                // Clearing the resolver stops Load from fetching external DTDs or entities
                // referenced by the file.
                document.XmlResolver = null;
                document.Load(paramsPath);

                var keyCode = document.SelectSingleNode("/Param/Hotkey/keyCode");
                // A hotkey of None is changed to F10; any other key the user set is left as it is.
                if (keyCode != null && string.Equals(keyCode.InnerText, "None", StringComparison.OrdinalIgnoreCase))
                {
                    keyCode.InnerText = "F10";
                }

                // Only an entry that already exists for the mod is enabled; no Mod element is
                // created when it is missing.
                var node = document.SelectSingleNode("/Param/ModParams/Mod[@Id='RealtimeHub']") as XmlElement;
                if (node != null)
                {
                    node.SetAttribute("Enabled", "true");
                }

                // The whole file is written back even when neither node changed.
                document.Save(paramsPath);
            }
            catch
            {
            }
        }

        private static void RequireFile(string path, string error)
        {
            if (!File.Exists(path))
            {
                throw new InvalidOperationException(error);
            }
        }
    }
}
