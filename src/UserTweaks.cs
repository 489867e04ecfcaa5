/*
 * Applies and undoes per-user Game Mode/DVR values and the three mouse acceleration values. Before
 * a value is first overwritten, its old contents are saved as a string under the Prev key, named
 * "keyPath|valueName" or "mouse|valueName", with a sentinel when the value did not exist. Undo
 * writes the saved value back, or deletes the value when the sentinel was saved, and then drops
 * the record. When there is no record, undo leaves the value alone, so undo only changes something
 * after an apply.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ethereal
{
    // Per-user-only optional tweaks (Game Mode and GameDVR background recording,
    // mouse acceleration), kept separate from the silent system optimizer.
    // Each change saves the prior value on first apply and restores it on undo.
    static class UserTweaks
    {
        const string PrevKey = @"Software\EtherealOptimizer\Prev";
        /// <summary>
        /// A record holding this makes undo delete the value instead of writing one back.
        /// </summary>
        const string None = "<none>"; // sentinel meaning "value did not exist"

        const string GameBar = @"Software\Microsoft\GameBar";
        const string GameStore = @"System\GameConfigStore";
        const string Dvr = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        const string MouseKey = @"Control Panel\Mouse";

        // --- prior-value records in HKCU\Software\EtherealOptimizer\Prev ---

        static void SaveOnce(string name, object val)
        {
            // An existing record is never replaced, so applying twice still keeps the value from
            // before the first apply, not the tweak's own value.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(PrevKey))
                if (k.GetValue(name) == null) k.SetValue(name, val == null ? None : val.ToString(), RegistryValueKind.String);
        }

        static string ReadPrev(string name)
        {
            // Null when either the Prev key or the record is missing; callers treat that as "never
            // changed".
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(PrevKey))
                return k == null ? null : k.GetValue(name) as string;
        }

        static void ClearPrev(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(PrevKey, true))
                if (k != null) k.DeleteValue(name, false);
        }

        static void SetInt(string keyPath, string name, int v)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // The record is taken before the write, so it holds the user's value, e.g. a DWORD
                // 1 is saved as "1".
                SaveOnce(keyPath + "|" + name, k.GetValue(name));
                k.SetValue(name, v, RegistryValueKind.DWord);
            }
        }

        static void RestoreInt(string keyPath, string name)
        {
            string id = keyPath + "|" + name;
            string prev = ReadPrev(id);
            if (prev == null) return; // we never changed it
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // A record of "1" is written back as DWORD 1; a record that does not parse leaves
                // the current value as it is, and the record is still cleared.
                if (prev == None) k.DeleteValue(name, false);
                else { int pi; if (int.TryParse(prev, out pi)) k.SetValue(name, pi, RegistryValueKind.DWord); }
            }
            ClearPrev(id);
        }

        // --- Game Mode + Game DVR ---

        public static string GameMode(bool apply)
        {
            if (apply)
            {
                SetInt(GameBar, "AutoGameModeEnabled", 1);     // Game Mode (auto for games)
                SetInt(GameBar, "AllowAutoGameMode", 1);
                SetInt(GameStore, "GameDVR_Enabled", 0);        // background recording off
                SetInt(Dvr, "AppCaptureEnabled", 0);            // app capture off (HKCU)
                return "+Game Mode on, Game DVR background recording off";
            }
            RestoreInt(GameBar, "AutoGameModeEnabled");
            RestoreInt(GameBar, "AllowAutoGameMode");
            RestoreInt(GameStore, "GameDVR_Enabled");
            RestoreInt(Dvr, "AppCaptureEnabled");
            return "+Game Mode and Game DVR put back how they were";
        }

        // --- mouse acceleration (Enhance pointer precision) ---

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint param, int[] vparam, uint winIni);

        static readonly string[] MouseVals = { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" };

        static void ApplyMouse(int speed, int t1, int t2)
        {
            // The array passes the two thresholds before the speed, the reverse of this method's
            // argument order; any exception from the call is swallowed.
            try { SystemParametersInfo(0x0004, 0, new int[] { t1, t2, speed }, 0x0001 | 0x0002); } catch {}
        }

        public static string MouseAccel(bool apply)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(MouseKey))
            {
                if (apply)
                {
                    // All three records are saved before any of the values is overwritten.
                    foreach (string v in MouseVals) SaveOnce("mouse|" + v, k.GetValue(v));
                    k.SetValue("MouseSpeed", "0", RegistryValueKind.String);
                    k.SetValue("MouseThreshold1", "0", RegistryValueKind.String);
                    k.SetValue("MouseThreshold2", "0", RegistryValueKind.String);
                    ApplyMouse(0, 0, 0);    // takes effect immediately, no sign-out needed
                    return "+Mouse acceleration (Enhance pointer precision) turned off";
                }
                // Only MouseSpeed's record decides whether there is anything to undo; returning
                // null means Ops.UserTweakRun logs nothing.
                if (ReadPrev("mouse|MouseSpeed") == null) return null;
                string[] prev = new string[MouseVals.Length];
                for (int i = 0; i < MouseVals.Length; i++)
                {
                    // A missing record counts as the sentinel, so that value is deleted.
                    prev[i] = ReadPrev("mouse|" + MouseVals[i]) ?? None;
                    if (prev[i] == None) k.DeleteValue(MouseVals[i], false);
                    else k.SetValue(MouseVals[i], prev[i], RegistryValueKind.String);
                    ClearPrev("mouse|" + MouseVals[i]);
                }
                // A value that does not parse, including the sentinel, falls back to 1, 6 or 10
                // for the live call only; e.g. a deleted MouseThreshold1 gives t1 = 6 while the
                // registry value stays deleted.
                int s; if (!int.TryParse(prev[0], out s)) s = 1;
                int t1; if (!int.TryParse(prev[1], out t1)) t1 = 6;
                int t2; if (!int.TryParse(prev[2], out t2)) t2 = 10;
                ApplyMouse(s, t1, t2);
                return "+Mouse settings put back how they were";
            }
        }
    }
}
