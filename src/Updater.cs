/*
 * Checks for a newer release on a background thread and, if the user agrees, downloads, verifies
 * and installs it over the running executable. CheckAsync tries each base in Shared.UpdateBases
 * until one returns version.json, then reads its fields with Field and compares versions. It then
 * shows a prompt on the UI thread, which calls Apply. Apply saves the download beside the
 * executable as .new, renames the running build to .old, moves the new file into place and
 * restarts. CleanOld deletes the .old file on a later launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Ethereal
{
    internal static class Updater
    {
        // ---- tiny JSON field pull (no serializer needed) ----
        private static string Field(string json, string name)
        {
            // Only quoted string values are captured, so a numeric or missing field yields an
            // empty string; for example {"version":"2.1"} with name "version" gives "2.1".
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        // clean leftovers from a previous update
        public static void CleanOld()
        {
            try
            {
                // Apply leaves the previous build under this name, so deleting it finishes an
                // earlier swap; any failure, such as the file still being locked, is ignored.
                string old = Application.ExecutablePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }

        private static WebClient Client()
        {
            // This sets TLS 1.2 for every later request in the process, not just this client;
            // failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            WebClient c = new WebClient();
            // Together with the ticks query strings added to each URL, this keeps caches from
            // serving a stale version.json or build.
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        // Background check; never throws into the UI. Prompts only if newer.
        public static void CheckAsync(Form owner)
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    string json = null;
                    string baseUrl = null;
                    // The first base that answers wins, and its URL is kept so the build is
                    // fetched from the same place.
                    foreach (string b in Shared.UpdateBases)
                    {
                        try
                        {
                            using (WebClient c = Client())
                                json = c.DownloadString(b + "version.json?t=" + DateTime.UtcNow.Ticks);
                            baseUrl = b;
                            break;
                        }
                        catch { }
                    }
                    if (json == null) return;

                    string ver  = Field(json, "version");
                    string file = Field(json, "url");
                    string sha  = Field(json, "sha256").ToLowerInvariant();
                    string notes = Field(json, "notes");
                    // A SHA-256 hex digest is exactly 64 characters, so any other length is
                    // rejected before the user is prompted.
                    if (ver == string.Empty || sha.Length != 64) return;
                    // Allowing only a bare file name keeps the download URL under baseUrl.
                    if (!Regex.IsMatch(file, "^[A-Za-z0-9._-]+$")) return;   // plain asset name only

                    // Version needs at least two parts, so "3" becomes "3.0" while "2.1" is left
                    // as is; an unparsable value throws into the outer catch.
                    Version avail = new Version(ver + (ver.Contains(".") ? string.Empty : ".0"));
                    Version cur   = new Version(Shared.Version);
                    if (avail <= cur) return;

                    // The message box and Apply use the form, so they are posted to its UI thread
                    // rather than run on this worker.
                    owner.BeginInvoke((MethodInvoker)delegate()
                    {
                        string msg = "Ethereal " + ver + " is available (you have " + Shared.Version + ")." +
                                     (notes != string.Empty ? "\n\n" + notes : string.Empty) +
                                     "\n\nUpdate now? Ethereal will restart.";
                        if (MessageBox.Show(owner, msg, "Ethereal update",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            Apply(owner, baseUrl + file, sha);
                    });
                }
                catch { /* silent: never disturb the UI */ }
            });
            t.IsBackground = true;
            t.Start();
        }

        // Download, verify the checksum, then swap in and restart. The old
        // file is kept as .old (swept out on the next launch).
        private static void Apply(Form owner, string url, string sha)
        {
            string cur = Application.ExecutablePath;
            string tmp = cur + ".new";
            string old = cur + ".old";
            try
            {
                owner.Cursor = Cursors.WaitCursor;
                using (WebClient c = Client())
                    c.DownloadFile(url + "?t=" + DateTime.UtcNow.Ticks, tmp);

                byte[] bytes = File.ReadAllBytes(tmp);
                StringBuilder sb = new StringBuilder();
                using (SHA256 sha256 = SHA256.Create())
                    foreach (byte b in sha256.ComputeHash(bytes)) sb.Append(b.ToString("x2"));
                // The digest is built as lowercase hex to match the lowered sha from CheckAsync,
                // and the file must also begin with a fixed two-byte signature.
                if (sb.ToString() != sha || bytes.Length < 2 || bytes[0] != 0x4D || bytes[1] != 0x5A)
                {
                    File.Delete(tmp);                       // corrupt/tampered: drop it, no change
                    owner.Cursor = Cursors.Default;
                    MessageBox.Show(owner, "The download did not match its checksum, so it was discarded. Nothing was changed.",
                        "Ethereal update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The running executable can be renamed but not overwritten, so it moves to .old
                // first, freeing its name for the verified .new file.
                if (File.Exists(old)) File.Delete(old);
                File.Move(cur, old);                        // free the running name
                File.Move(tmp, cur);                        // put the new build in place

                // The new process starts before this one exits, so the user sees a restart rather
                // than a closed program.
                Process.Start(cur);                          // relaunch
                Application.Exit();
            }
            catch (Exception ex)
            {
                owner.Cursor = Cursors.Default;
                // A failed swap leaves no program under its own name: put the running build back.
                try { if (!File.Exists(cur) && File.Exists(old)) File.Move(old, cur); } catch { }
                // Removing any .new file means a later attempt starts clean.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                MessageBox.Show(owner, "Update failed: " + ex.Message + "\n\nYou can download it from the Ethereal site instead.",
                    "Ethereal update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
