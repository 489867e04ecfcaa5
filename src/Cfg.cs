using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace Ethereal
{
    // All settings persist in the per-user HKCU registry.
    // Options and toggles are DWORDs; the close list, last-run time and custom games are strings.
    static class Cfg
    {
        /// <summary>
        /// Index order matters: Flags and UserFlags read fixed positions, so entries must not be
        /// reordered.
        /// </summary>
        public static readonly bool[] DefaultOpts = { true, true, true, true, true, true, true, true, true, true, false };
        /// <summary>
        /// Must equal DefaultOpts.Length; opt7 and opt10 feed UserFlags, the rest feed Flags.
        /// </summary>
        public const int OptCount = 11; // includes per-user G (Game Mode/DVR) and X (mouse accel)

        static object Get(string name)
        {
            // A missing key or a read error both read as "not saved".
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Shared.SettingsKey)) { return k == null ? null : k.GetValue(name); } }
            catch { return null; }
        }

        static void Set(string name, object v, RegistryValueKind kind)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Shared.SettingsKey)) k.SetValue(name, v, kind); }
            catch {}
        }

        // Optimize choices, falling back to the defaults for any not saved.
        public static bool[] LoadOpts()
        {
            // Cloned so the caller can change the result without altering the defaults.
            bool[] o = (bool[])DefaultOpts.Clone();
            for (int i = 0; i < o.Length; i++)
            {
                object v = Get("opt" + i);
                // Only DWORD values count; any other stored kind leaves the default in place.
                if (v is int) o[i] = ((int)v) != 0;
            }
            return o;
        }

        public static void SaveOpts(bool[] o)
        {
            for (int i = 0; i < o.Length; i++) Set("opt" + i, o[i] ? 1 : 0, RegistryValueKind.DWord);
        }

        public static bool GetFlag(string name)
        {
            object v = Get(name);
            return v is int && ((int)v) != 0;
        }

        public static void SetFlag(string name, bool on)
        {
            Set(name, on ? 1 : 0, RegistryValueKind.DWord);
        }

        // CloseList is a semicolon-separated string of process names (".exe" is dropped).
        public static string[] CloseList()
        {
            string s = Get("CloseList") as string;
            // Null means never saved; an empty saved string gives an empty list, not the defaults.
            if (s == null) return Shared.DefaultCloseList;
            List<string> r = new List<string>();
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string n = parts[i].Trim();
                // Example: " Teams.EXE " becomes "Teams"; empty pieces from ";;" are dropped.
                if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
                if (n.Length > 0) r.Add(n);
            }
            return r.ToArray();
        }

        public static void SaveCloseList(string[] names)
        {
            Set("CloseList", string.Join(";", names), RegistryValueKind.String);
        }

        // User-added games: HKCU\Software\EtherealOptimizer\Games\<index> with Name/Path.
        public static List<CustomGame> Customs()
        {
            List<CustomGame> list = new List<CustomGame>();
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(Shared.SettingsKey + @"\Games"))
                {
                    if (root == null) return list;
                    string[] subs = root.GetSubKeyNames();
                    // The registry lists subkeys in its own order ("10" before "2"), so the
                    // indices are put back in number order.
                    Array.Sort(subs, delegate(string a, string b) { return a.Length != b.Length ? a.Length - b.Length : string.CompareOrdinal(a, b); });
                    for (int i = 0; i < subs.Length; i++)
                    {
                        using (RegistryKey k = root.OpenSubKey(subs[i]))
                        {
                            string name = k.GetValue("Name") as string;
                            string path = k.GetValue("Path") as string;
                            // Subkeys lacking either value are skipped rather than failing the
                            // whole load.
                            if (name != null && path != null) list.Add(new CustomGame(name, path));
                        }
                    }
                }
            }
            catch {}
            return list;
        }

        public static void SaveCustoms(List<CustomGame> list)
        {
            try
            {
                // The old tree is removed first so stale higher indices do not survive a shorter
                // list.
                try { Registry.CurrentUser.DeleteSubKeyTree(Shared.SettingsKey + @"\Games", false); } catch {}
                using (RegistryKey root = Registry.CurrentUser.CreateSubKey(Shared.SettingsKey + @"\Games"))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Indices are rewritten from 0, so the list order is the saved order.
                        using (RegistryKey k = root.CreateSubKey(i.ToString()))
                        {
                            k.SetValue("Name", list[i].Name, RegistryValueKind.String);
                            k.SetValue("Path", list[i].Path, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch {}
        }

        // Semicolon list of custom-game exe names for the watcher.
        public static string CustomExes()
        {
            List<string> names = new List<string>();
            List<CustomGame> list = Customs();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Exe.Length > 0) names.Add(list[i].Exe);
            return string.Join(";", names.ToArray());
        }

        // Flags string fed to the silent optimizer (S D P U T W M).
        public static string Flags(bool[] o)
        {
            StringBuilder f = new StringBuilder();
            // o[0], o[1], o[7] and o[10] are not part of this string; o[7] and o[10] go to
            // UserFlags.
            if (o[2]) f.Append("S"); if (o[3]) f.Append("D"); if (o[4]) f.Append("P"); if (o[5]) f.Append("U"); if (o[6]) f.Append("T");
            if (o[8]) f.Append("W"); if (o[9]) f.Append("M");
            return f.ToString();
        }

        // Per-user tweaks the background runner applies (G Game Mode/DVR, X mouse accel).
        public static string UserFlags(bool[] o)
        {
            StringBuilder f = new StringBuilder();
            if (o[7]) f.Append("G");
            if (o[10]) f.Append("X");
            return f.ToString();
        }

        // Record that an optimization just happened (suppresses watcher re-fire right after).
        public static void MarkOptimized()
        {
            // Ticks are stored as text so the full 64-bit value survives.
            Set("LastOptimized", DateTime.UtcNow.Ticks.ToString(), RegistryValueKind.String);
        }

        public static double SecondsSinceOptimized()
        {
            string s = Get("LastOptimized") as string;
            long ticks;
            // A missing or unreadable time reads as a very long time ago, so the watcher is never
            // held back.
            if (s == null || !long.TryParse(s, out ticks)) return 1e9;
            return (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
