using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and the temp folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ethereal.Tests
{
    static class Support
    {
        // The per-user keys the tweaks write, cleared along with the settings.
        public static readonly string[] TweakKeys = {
            @"Software\Microsoft\GameBar", @"System\GameConfigStore",
            @"Software\Microsoft\Windows\CurrentVersion\GameDVR", @"Control Panel\Mouse"
        };

        public static void ClearUser()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Shared.SettingsKey, false);
            for (int i = 0; i < TweakKeys.Length; i++) Registry.CurrentUser.DeleteSubKeyTree(TweakKeys[i], false);
        }

        public static object UserValue(string key, string name)
        {
            return Registry.GetValue(@"HKEY_CURRENT_USER\" + key, name, null);
        }

        // A new folder inside the run's temp folder.
        public static string NewFolder()
        {
            string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Called before anything empties temp: the machine's own temp folder must never be it.
        public static void RequireOwnTemp()
        {
            string t = Path.GetFullPath(Path.GetTempPath()).TrimEnd('/');
            Assert.True(t != "/tmp" && t != "/var/tmp", "TMPDIR must name a folder made for the tests, not " + t);
        }

        // Runs the window message loop until done is true or the time is up.
        public static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
