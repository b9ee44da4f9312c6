/*
 * Starts one copy of the game under dotnet with its own PlayerPrefs file, writes commands to its
 * standard input and collects each line of its standard output. The output handler runs on another
 * thread, so the line list is shared under a lock and pulsed on each new line. WaitFor sleeps on
 * that monitor and moves a cursor past each match, so successive waits find lines in order. Screen
 * and Quit build on Send and WaitFor, and Dispose kills the process tree if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    // One copy of the stand-in game with the mod, started as the README's start
    // command does; the test types the player's commands and reads the log.
    internal sealed class GameProcess : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Every output line so far, in order; the list is also the lock and monitor that the
        /// reader thread and WaitFor share.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Index of the first line WaitFor has not yet consumed; only WaitFor moves it, and Screen
        /// reads it to slice the lines between two markers.
        /// </summary>
        private int mark;

        public GameProcess(string prefsFile, params string[] arguments) : this(null, prefsFile, arguments)
        {
        }

        // environment: more settings for this copy, e.g. AST_STEAM_OFF.
        public GameProcess(Dictionary<string, string> environment, string prefsFile, params string[] arguments)
        {
            // Takes the configuration from the test output folder, so the game built in the same
            // configuration is run. For example, .../bin/Debug/net10.0/ is trimmed and cut to its
            // parent, giving Debug. Without TrimEnd, the trailing slash would make
            // GetDirectoryName return the net10.0 folder itself.
            string build = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            string game = Path.Combine(RepoRoot(), "stubs", "ADOFAI", "bin", build, "net10.0", "ADOFAI.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(game);
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            // Set before the caller's settings, so an entry in environment with the same key
            // overrides it.
            start.Environment["AST_PLAYERPREFS"] = prefsFile;
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> setting in environment)
                {
                    start.Environment[setting.Key] = setting.Value;
                }
            }
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (lines)
                    {
                        lines.Add(e.Data);
                        // Wakes any WaitFor blocked in Monitor.Wait so that it rescans with the
                        // new line.
                        Monitor.PulseAll(lines);
                    }
                }
            };
            // Starts asynchronous line reading; the handler has to be attached before this call.
            process.BeginOutputReadLine();
        }

        public static string NewPrefsFile()
        {
            // Only builds a unique path in the temp folder; the file is not created here.
            return Path.Combine(Path.GetTempPath(), "ast-prefs-" + Guid.NewGuid().ToString("N") + ".txt");
        }

        public string Log
        {
            get
            {
                lock (lines)
                {
                    return string.Join("\n", lines);
                }
            }
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            // Flushes so that the game sees the command at once, not when the writer's buffer
            // fills.
            process.StandardInput.Flush();
        }

        // Waits for a log line after the last one matched that contains the text.
        public string WaitFor(string text, double seconds = 15)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    // Scans from mark, so a line matched once is never returned again and earlier
                    // lines holding the text are skipped.
                    for (int i = mark; i < lines.Count; i++)
                    {
                        if (lines[i].Contains(text))
                        {
                            mark = i + 1;
                            return lines[i];
                        }
                    }
                    TimeSpan left = until - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "No \"" + text + "\" in the log:\n" + string.Join("\n", lines));
                    // Releases the lock while waiting and wakes on a new line or when the
                    // remaining time runs out, then rescans.
                    Monitor.Wait(lines, left);
                }
            }
        }

        // The text the last OnGUI pass drew.
        public string Screen()
        {
            Send("screen");
            WaitFor("[ADOFAI] Screen:");
            int from = mark;
            WaitFor("[ADOFAI] End of screen.");
            lock (lines)
            {
                return string.Join("\n", lines.GetRange(from, mark - 1 - from));
            }
        }

        public void Quit()
        {
            Send("quit");
            Assert.True(process.WaitForExit(15000), "The game did not quit.");
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree when a test did not quit the game.
                process.Kill(true);
            }
            process.Dispose();
        }

        private static string RepoRoot()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the test output folder until it reaches the one that holds stubs.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}
