/*
 * Reports whether a game is installed from a "type:value" spec by checking each launcher's own
 * records. Steam is checked through app manifests in every library folder, Epic through its
 * manifest files, Ubisoft through a registry key, Riot through the client path from
 * Ops.FindRiotClient, and Battle.net through a fixed launcher path; "file" checks a plain path.
 * Any failure gives false rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Ethereal
{
    // Game-install checks: registry keys, install manifests and exe paths.
    static class Detect
    {
        // Steam library folders: main install plus extra libraries from libraryfolders.vdf.
        static List<string> SteamLibs()
        {
            // If anything below throws, the libraries gathered so far are returned, possibly none.
            List<string> libs = new List<string>();
            try
            {
                string sp = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                if (sp == null) return libs;
                // SteamPath can hold forward slashes, so it is turned into backslashes before the
                // steamapps path is joined onto it.
                string s = sp.Replace('/', '\\');
                libs.Add(s);
                string vdf = Path.Combine(s, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    MatchCollection mc = Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"");
                    for (int i = 0; i < mc.Count; i++)
                    {
                        // The vdf escapes backslashes, so a doubled pair in the file becomes one
                        // here; the duplicate check is an exact, case-sensitive string match.
                        string p = mc[i].Groups[1].Value.Replace("\\\\", "\\");
                        if (!libs.Contains(p)) libs.Add(p);
                    }
                }
            }
            catch {}
            return libs;
        }

        // Installed platform check; spec is type:value (steam:ID, epic:App, ubi:Key, riot, bnet, file:path).
        public static bool Check(string spec)
        {
            if (spec == null) return false;
            try
            {
                // Splits on the first colon only, e.g. "steam:123" gives t "steam" and v "123";
                // "riot" has no colon, so v is empty.
                int ci = spec.IndexOf(':');
                string t = ci < 0 ? spec : spec.Substring(0, ci);
                string v = ci < 0 ? "" : spec.Substring(ci + 1);
                if (t == "steam")
                {
                    List<string> libs = SteamLibs();
                    for (int i = 0; i < libs.Count; i++)
                        if (File.Exists(Path.Combine(libs[i], @"steamapps\appmanifest_" + v + ".acf"))) return true;
                    return false;
                }
                if (t == "epic")
                {
                    string m = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
                    if (!Directory.Exists(m)) return false;
                    // Each .item manifest is searched for "AppName": "<v>", with v regex-escaped
                    // so its characters match literally.
                    string[] files = Directory.GetFiles(m, "*.item");
                    for (int i = 0; i < files.Length; i++)
                        if (Regex.IsMatch(File.ReadAllText(files[i]), "\"AppName\"\\s*:\\s*\"" + Regex.Escape(v) + "\"")) return true;
                    return false;
                }
                if (t == "ubi") return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\" + v, "InstallDir", null) != null;
                if (t == "riot") return Ops.FindRiotClient() != null;
                if (t == "bnet") return File.Exists(@"C:\Program Files (x86)\Battle.net\Battle.net Launcher.exe");
                if (t == "file") return File.Exists(v);
            }
            catch {}
            // Unknown types and any exception from disk or registry access end here as false.
            return false;
        }
    }
}
