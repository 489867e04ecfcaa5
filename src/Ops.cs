using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Ethereal
{
    // Standalone app operations: closing apps, cleaning temp files, per-user tweaks.
    static class Ops
    {
        // End every process whose name is on the CloseList setting.
        public static int CloseApps()
        {
            int killed = 0;
            // An empty CloseList setting yields no names, so nothing is closed; only a missing
            // setting falls back to the defaults.
            foreach (string name in Cfg.CloseList())
            {
                try
                {
                    // GetProcessesByName takes the name without ".exe", which is why CloseList
                    // strips that suffix.
                    Process[] procs = Process.GetProcessesByName(name);
                    for (int i = 0; i < procs.Length; i++)
                    {
                        // A process that exits or refuses between listing and Kill only skips its
                        // own count; the handle is still disposed below.
                        try { procs[i].Kill(); killed++; } catch {}
                        procs[i].Dispose();
                    }
                }
                catch {}
            }
            return killed;
        }

        // Delete everything in a directory (optionally the directory too); returns bytes freed.
        static long DeleteContents(string dir, bool removeSelf)
        {
            long n = 0;
            try
            {
                string[] files = Directory.GetFiles(dir);
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        // The length is read before deletion so bytes are counted only for files
                        // actually removed.
                        long len = new FileInfo(files[i]).Length;
                        // Clearing read-only or system attributes first, because File.Delete fails
                        // on read-only files.
                        File.SetAttributes(files[i], FileAttributes.Normal);
                        File.Delete(files[i]);
                        n += len;
                    }
                    catch {}
                }
                string[] dirs = Directory.GetDirectories(dir);
                // Subfolders are emptied recursively and then removed; one that is locked stays,
                // and its freed bytes still count.
                for (int i = 0; i < dirs.Length; i++) n += DeleteContents(dirs[i], true);
                // Non-recursive delete: it succeeds only when every entry inside was removed, so
                // partly locked folders survive.
                if (removeSelf) { try { Directory.Delete(dir, false); } catch {} }
            }
            catch {}
            return n;
        }

        // Purge the user's temp folder; returns bytes freed.
        public static long CleanTemp()
        {
            // The temp root itself is kept and only its contents go.
            return DeleteContents(Path.GetTempPath(), false);
        }

        // --- per-user, optional tweaks ---
        // Turning a flag off restores the value exactly as it was.
        // flags: G Game Mode, X mouse acceleration off; lowercase undoes.
        public static void UserTweakRun(string flags, Action<string> log)
        {
            foreach (char c in flags)
            {
                try
                {
                    string msg = null;
                    // Unknown characters produce no message and are ignored; one failing tweak
                    // does not stop the rest.
                    if (c == 'G') msg = UserTweaks.GameMode(true);
                    else if (c == 'X') msg = UserTweaks.MouseAccel(true);
                    else if (c == 'g') msg = UserTweaks.GameMode(false);
                    else if (c == 'x') msg = UserTweaks.MouseAccel(false);
                    if (msg != null) log(msg);
                }
                catch (Exception ex) { log("!Could not apply a user setting: " + ex.Message); }
            }
        }

        // Locate the Riot launcher (default path or the path recorded in its install file).
        public static string FindRiotClient()
        {
            string def = @"C:\Riot Games\Riot Client\RiotClientServices.exe";
            if (File.Exists(def)) return def;
            try
            {
                string pd = Environment.GetEnvironmentVariable("ProgramData");
                if (pd != null)
                {
                    string cfg = Path.Combine(pd, @"Riot Games\RiotClientInstalls.json");
                    if (File.Exists(cfg))
                    {
                        // The JSON path is matched by regex, so escaped backslashes stay doubled
                        // and are collapsed below.
                        Match m = Regex.Match(File.ReadAllText(cfg), "\"rc_default\"\\s*:\\s*\"([^\"]+)\"");
                        if (m.Success)
                        {
                            // Forward slashes are turned into backslashes so the path is checked
                            // in Windows form.
                            string p = m.Groups[1].Value.Replace(@"\\", @"\").Replace("/", @"\");
                            if (File.Exists(p)) return p;
                        }
                    }
                }
            }
            catch {}
            // Null means neither the default path nor the recorded one exists.
            return null;
        }
    }
}
