/*
 * Unpacks a zip archive embedded in this executable into a per-id folder under the local
 * application data directory, starts the program inside it with the launcher's own arguments, and
 * then deletes folders left by other ids. A named mutex built from the same id keeps concurrent
 * launchers from extracting at once. Extraction goes to a staging folder that is renamed into
 * place only after a completion marker is written inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class XRayMapLauncher
{
    const string Exe = "bizgismap_cs.exe";
    const string Done = ".complete";

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            Assembly self = Assembly.GetExecutingAssembly();
            string id;
            using (StreamReader reader = new StreamReader(self.GetManifestResourceStream("id")))
            {
                id = reader.ReadToEnd().Trim();
            }

            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "XRayMap");
            string dir = Path.Combine(root, "app-" + id);
            Directory.CreateDirectory(root);

            using (Mutex setup = new Mutex(false, "XRayMapLauncher-" + id))
            {
                bool locked = false;
                // The wait lasts at most two minutes. On timeout, `locked` stays false and setup
                // continues without the lock. An abandoned mutex is still owned by this thread, so
                // it counts as acquired.
                try { locked = setup.WaitOne(TimeSpan.FromMinutes(2)); }
                catch (AbandonedMutexException) { locked = true; }

                try
                {
                    // The marker is written last, so a folder left by an interrupted extraction
                    // has no marker and is rebuilt.
                    if (!File.Exists(Path.Combine(dir, Done)) || !File.Exists(Path.Combine(dir, Exe)))
                    {
                        // The process ID suffix keeps launchers that timed out on the mutex from
                        // sharing a staging folder.
                        string temporary = dir + ".tmp" + Process.GetCurrentProcess().Id;
                        if (Directory.Exists(temporary)) Directory.Delete(temporary, true);

                        using (Stream stream = self.GetManifestResourceStream("payload"))
                        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            archive.ExtractToDirectory(temporary);
                        }

                        File.WriteAllText(Path.Combine(temporary, Done), id);
                        if (Directory.Exists(dir)) Directory.Delete(dir, true);
                        Directory.Move(temporary, dir);
                    }
                }
                finally
                {
                    if (locked) setup.ReleaseMutex();
                }
            }

            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(dir, Exe));
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            // Backslashes before a quote or the closing quote are doubled and quotes escaped, so
            // each argument arrives as given.
            if (args.Length > 0) start.Arguments = "\"" + string.Join("\" \"", Array.ConvertAll(args,
                arg => Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1"))) + "\"";
            Process.Start(start);

            // This runs after the start, so slow cleanup never delays the program.
            foreach (string old in Directory.GetDirectories(root, "app-*"))
            {
                if (string.Equals(old, dir, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // A staging folder stays while the launcher whose process ID it names still runs.
                    int staging = old.LastIndexOf(".tmp", StringComparison.Ordinal);
                    if (staging >= 0 && Array.Exists(Process.GetProcesses(),
                        process => process.Id.ToString() == old.Substring(staging + 4))) continue;
                    string oldProgram = Path.Combine(old, Exe);
                    if (File.Exists(oldProgram))
                    {
                        // While an old copy of the program is running, this exclusive open throws,
                        // so its folder is kept.
                        using (File.Open(oldProgram, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    }
                    Directory.Delete(old, true);
                }
                catch (Exception) { }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any failure before the program starts, including a missing resource, is shown to the
            // user and gives exit code 1.
            MessageBox.Show("X-Ray Map could not start.\n\n" + ex.Message, "X-Ray Map",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
