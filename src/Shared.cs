using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Ethereal
{
    // Values shared by the app and the background watcher.
    static class Shared
    {
        public const string Version = "2.2";
        public const string PlanName = "Ethereal Power Plan";
        public const string TaskName = "Ethereal Watcher";
        public const string SettingsKey = @"Software\EtherealOptimizer";
        // Update server base addresses; ETHEREAL_UPDATE_BASE, when set, stands in their place.
        public static readonly string[] UpdateBases = Environment.GetEnvironmentVariable("ETHEREAL_UPDATE_BASE") != null
            ? new string[] { Environment.GetEnvironmentVariable("ETHEREAL_UPDATE_BASE") } : new string[] {
            "https://updates.example/",
            "https://updates-mirror.example/"
        };
        /// <summary>
        /// The watcher holds this named mutex while it runs; WatcherRunning only tests whether it
        /// exists.
        /// </summary>
        public const string WatcherMutex = "EtherealWatcher_v2";
        // Games we detect for priority Gaming mode.
        public static readonly string[] PriorityExes = {
            "FortniteClient-Win64-Shipping.exe", "RainbowSix.exe", "RainbowSix_Vulkan.exe",
            "RainbowSix_DX12.exe", "cod.exe", "RustClient.exe", "VALORANT-Win64-Shipping.exe",
            "Overwatch.exe", "r5apex.exe", "r5apex_dx12.exe"
        };

        public static readonly string[] DefaultCloseList = {
            "OneDrive", "ms-teams", "Teams", "PhoneExperienceHost", "Widgets"
        };

        // Run a program, returning its standard output.
        public static string RunCapture(string file, string args, out int exitCode)
        {
            exitCode = -1;
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Both output streams are redirected, so both must be drained or a chatty child can
            // block on a full pipe.
            using (Process p = Process.Start(psi))
            {
                // Standard error is read and discarded on its own thread, so it cannot fill while
                // standard output is read to its end.
                p.BeginErrorReadLine();
                string o = p.StandardOutput.ReadToEnd();
                // WaitForExit comes after the reads so ExitCode is available; reading first avoids
                // the deadlock of waiting on a blocked writer.
                p.WaitForExit();
                exitCode = p.ExitCode;
                return o;
            }
        }

        public static bool IsElevated()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        // App icon, embedded as an .ico in the executable.
        public static System.Drawing.Icon LoadIcon()
        {
            try
            {
                // The resource name must match the embedded manifest name exactly; a missing
                // resource ends in the catch and yields null.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    return new System.Drawing.Icon(s);
            }
            catch
            {
                return null;
            }
        }

        // True while the background watcher process is running.
        public static bool WatcherRunning()
        {
            try
            {
                Mutex m = Mutex.OpenExisting(WatcherMutex);
                m.Close();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex exists but this user may not open it, which still means the watcher is
                // running.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    // A user-added game for Gaming mode.
    class CustomGame
    {
        public string Name;
        public string Path;
        public CustomGame(string n, string p) { Name = n; Path = p; }
        /// <summary>
        /// Only the file name is kept, so two games with the same exe under different folders look
        /// alike to the watcher.
        /// </summary>
        public string Exe { get { return System.IO.Path.GetFileName(Path); } }
    }
}
