/*
 * Drives the optimize path end to end and piece by piece. The first test clicks Optimize on a real
 * window with default options, against a sleeping process it started. The rest call Cfg and Ops
 * directly to pin down option loading, close-list parsing, temp cleaning, and how the user tweaks
 * apply and undo. Each test starts from cleared settings and tweak keys. The tests that empty temp
 * first check that it is a folder made for the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Ethereal.Tests
{
    public class OptimizeTests
    {
        const string GameBar = @"Software\Microsoft\GameBar";
        const string Mouse = @"Control Panel\Mouse";

        public OptimizeTests()
        {
            Support.ClearUser();
        }

        [Fact]
        public void OptimizeButtonClosesListedAppCleansTempAndAppliesGameMode()
        {
            // Optimize empties temp, so this check must pass before any click.
            Support.RequireOwnTemp();
            // A copy of sleep under a unique name is the only process the close list can match.
            string name = "eth" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string exe = Path.Combine(Support.NewFolder(), name);
            File.Copy("/bin/sleep", exe);
            // Sleeping 60 seconds keeps it running well past the five-second wait below, so only
            // the close can end it in time.
            Process app = Process.Start(exe, "60");
            try
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    form.CloseBox.Text = name + ".exe";
                    // No box is changed, so this relies on the default options having close, clean
                    // and Game Mode on.
                    form.OptimizeButton.PerformClick();
                    Assert.True(app.WaitForExit(5000));
                    Assert.Contains("+Closed 1 apps", form.LogBox.Text);
                    Assert.Contains("MB of temporary files", form.LogBox.Text);
                    Assert.Contains("+Game Mode on, Game DVR background recording off", form.LogBox.Text);
                }
                // The copy lived in temp, and apps are closed before temp is cleaned, so cleaning
                // removed it once the process had exited.
                Assert.False(File.Exists(exe));
                Assert.Equal(1, Support.UserValue(GameBar, "AutoGameModeEnabled"));
                Assert.Equal(0, Support.UserValue(@"System\GameConfigStore", "GameDVR_Enabled"));
                // Optimize ends by marking the time, which this reads back.
                Assert.True(Cfg.SecondsSinceOptimized() < 60);
            }
            finally
            {
                if (!app.HasExited) app.Kill();
            }
        }

        [Fact]
        public void OptionsFallBackToDefaultsAndOnlyDwordsCount()
        {
            Assert.Equal(Cfg.DefaultOpts, Cfg.LoadOpts());
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Shared.SettingsKey))
            {
                // The string "0" is ignored, so opt0 keeps its default of on; only the DWord 0
                // turns opt1 off.
                k.SetValue("opt0", "0", RegistryValueKind.String);
                k.SetValue("opt1", 0, RegistryValueKind.DWord);
            }
            bool[] o = Cfg.LoadOpts();
            Assert.True(o[0]);
            Assert.False(o[1]);
        }

        [Fact]
        public void CloseListDropsExeAndEmptyPiecesAndEmptyClosesNothing()
        {
            Assert.Equal(Shared.DefaultCloseList, Cfg.CloseList());
            Cfg.SaveCloseList(new string[] { " Teams.EXE ", "", "other" });
            // Pieces are trimmed, a trailing .EXE is dropped whatever its case, and empty pieces
            // vanish.
            Assert.Equal(new string[] { "Teams", "other" }, Cfg.CloseList());
            Cfg.SaveCloseList(new string[0]);
            Assert.Empty(Cfg.CloseList());
            Assert.Equal(0, Ops.CloseApps());
        }

        [Fact]
        public void CleanTempRemovesFilesAndFoldersKeepsTheFolderAndCountsBytes()
        {
            Support.RequireOwnTemp();
            // Temp is emptied first so the count covers only the 10 and 20 bytes written below.
            Ops.CleanTemp();
            string sub = Path.Combine(Path.GetTempPath(), @"sub/deeper");
            Directory.CreateDirectory(sub);
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "a.tmp"), new byte[10]);
            string locked = Path.Combine(sub, "b.tmp");
            File.WriteAllBytes(locked, new byte[20]);
            File.SetAttributes(locked, FileAttributes.ReadOnly);
            // The read-only file is removed and counted too: 10 + 20 = 30.
            Assert.Equal(30, Ops.CleanTemp());
            Assert.True(Directory.Exists(Path.GetTempPath()));
            Assert.Empty(Directory.GetFileSystemEntries(Path.GetTempPath()));
        }

        [Fact]
        public void TweaksUndonePutBackExactlyWhatWasThere()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(GameBar)) k.SetValue("AutoGameModeEnabled", 0, RegistryValueKind.DWord);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Mouse))
            {
                k.SetValue("MouseSpeed", "1");
                k.SetValue("MouseThreshold1", "6");
            }
            List<string> log = new List<string>();
            // Upper case applies both tweaks and records the values they replace.
            Ops.UserTweakRun("GX", log.Add);
            Assert.Equal(1, Support.UserValue(GameBar, "AllowAutoGameMode"));
            Assert.Equal("0", Support.UserValue(Mouse, "MouseThreshold2"));

            // Undo puts back the old DWord and strings, and deletes values that did not exist
            // before, such as AllowAutoGameMode and MouseThreshold2.
            Ops.UserTweakRun("gx", log.Add);
            Assert.Equal(0, Support.UserValue(GameBar, "AutoGameModeEnabled"));
            Assert.Null(Support.UserValue(GameBar, "AllowAutoGameMode"));
            Assert.Null(Support.UserValue(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled"));
            Assert.Equal("1", Support.UserValue(Mouse, "MouseSpeed"));
            Assert.Equal("6", Support.UserValue(Mouse, "MouseThreshold1"));
            Assert.Null(Support.UserValue(Mouse, "MouseThreshold2"));
            // The two runs together log four lines.
            Assert.Equal(4, log.Count);
        }

        [Fact]
        public void UndoWithoutApplyChangesNothing()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(GameBar)) k.SetValue("AutoGameModeEnabled", 1, RegistryValueKind.DWord);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Mouse)) k.SetValue("MouseSpeed", "2");
            // With no apply recorded, undo neither resets these values nor removes anything.
            Ops.UserTweakRun("gx", delegate(string msg) { });
            Assert.Equal(1, Support.UserValue(GameBar, "AutoGameModeEnabled"));
            Assert.Null(Support.UserValue(GameBar, "AllowAutoGameMode"));
            Assert.Equal("2", Support.UserValue(Mouse, "MouseSpeed"));
        }
    }
}
