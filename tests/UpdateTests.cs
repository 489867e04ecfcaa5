using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Ethereal.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void NewerServedVersionPromptsAndTheSameVersionDoesNot()
        {
            // Not a program: should a prompt ever be answered Yes, Apply discards it unused.
            string served = Path.Combine(Support.NewFolder(), "Ethereal.exe");
            File.WriteAllText(served, "not a program");
            Assert.True(PromptShown(served, "2.3"));
            Assert.False(PromptShown(served, "2.2"));
        }

        // Serves the file as the given version, opens the main window and answers No to any
        // update prompt; true when one came.
        static bool PromptShown(string file, string version)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + StubPath() + "\" \"" + file + "\" " + version + " " + port);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            bool asked = false;
            ManualResetEvent fetched = new ManualResetEvent(false);
            using (Process server = Process.Start(psi))
            {
                try
                {
                    // The server logs each request on standard error.
                    server.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data != null && e.Data.Contains("version.json")) fetched.Set();
                    };
                    server.BeginErrorReadLine();
                    Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
                    // Shared's fields are read once per process, so the addresses are pointed here in place.
                    for (int i = 0; i < Shared.UpdateBases.Length; i++) Shared.UpdateBases[i] = "http://127.0.0.1:" + port + "/";

                    using (MainForm form = new MainForm())
                    using (System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer())
                    {
                        // The prompt is modal, so it is answered from a timer that ticks inside its loop.
                        answer.Interval = 100;
                        answer.Tick += delegate
                        {
                            for (int i = 0; i < Application.OpenForms.Count; i++)
                            {
                                if (Application.OpenForms[i].Text != "Ethereal update") continue;
                                asked = true;
                                Application.OpenForms[i].DialogResult = DialogResult.No;
                            }
                        };
                        answer.Start();
                        form.Show();
                        Assert.True(Support.PumpUntil(delegate { return fetched.WaitOne(0); }, 15000));
                        Support.PumpUntil(delegate { return asked; }, 2000);
                    }
                }
                finally
                {
                    server.Kill();
                }
            }
            return asked;
        }

        static string StubPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/update-server"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs/update-server");
        }
    }
}
