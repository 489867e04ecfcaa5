/*
 * Covers the games list and install detection. GamesTests round-trips custom games through Cfg and
 * through the main window. It checks the "(not found)" suffix, removal by selected row, order,
 * stale entries and incomplete registry entries. DetectTests writes fake launcher install records
 * into temp folders, the registry or a redirected ProgramData. It checks the Detect.Check answers
 * with and without those records, and removes them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Ethereal.Tests
{
    public class GamesTests
    {
        public GamesTests()
        {
            // xUnit makes a new instance for each test, so every test starts with no saved
            // settings or games.
            Support.ClearUser();
        }

        static List<CustomGame> Games(params string[] paths)
        {
            List<CustomGame> list = new List<CustomGame>();
            // Each name is the file name without its extension, which is the same rule AddGame
            // uses.
            for (int i = 0; i < paths.Length; i++) list.Add(new CustomGame(Path.GetFileNameWithoutExtension(paths[i]), paths[i]));
            return list;
        }

        static object[] Shown(MainForm form)
        {
            object[] items = new object[form.GamesList.Items.Count];
            form.GamesList.Items.CopyTo(items, 0);
            return items;
        }

        [Fact]
        public void SavedGamesAreListedAndRemoveTakesTheSelectedOneOut()
        {
            string found = Path.Combine(Support.NewFolder(), "Found.exe");
            File.WriteAllText(found, "");
            Cfg.SaveCustoms(Games(found, Path.Combine(Support.NewFolder(), "Gone.exe")));
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Only Found.exe was written to disk, so only Gone gets the suffix.
                Assert.Equal(new object[] { "Found", "Gone (not found)" }, Shown(form));
                form.GamesList.SelectedIndex = 0;
                form.RemoveButton.PerformClick();
                Assert.Equal(new object[] { "Gone (not found)" }, Shown(form));
            }
            // The games are read back from the registry after the form is gone, which shows the
            // removal was saved and not just shown.
            List<CustomGame> left = Cfg.Customs();
            Assert.Single(left);
            Assert.Equal("Gone", left[0].Name);
        }

        [Fact]
        public void CustomsKeepOrderLeaveNoStaleEntriesAndSkipIncompleteOnes()
        {
            string[] paths = new string[12];
            // Twelve entries push the index to two digits, so an order that compared them as text
            // would put g10 and g11 before g2 and fail this loop.
            for (int i = 0; i < paths.Length; i++) paths[i] = "/games/g" + i + ".exe";
            Cfg.SaveCustoms(Games(paths));
            List<CustomGame> all = Cfg.Customs();
            for (int i = 0; i < paths.Length; i++) Assert.Equal(paths[i], all[i].Path);

            Cfg.SaveCustoms(Games("/games/a.exe", "/games/b.exe"));
            // Saving two games must drop the ten older entries. Entry 5 is then recreated with
            // only a Name, and the count of 2 shows that it is skipped.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Shared.SettingsKey + @"\Games\5")) k.SetValue("Name", "no path");
            Assert.Equal(2, Cfg.Customs().Count);
            // These are file names only, joined by semicolons in saved order.
            Assert.Equal("a.exe;b.exe", Cfg.CustomExes());
        }
    }

    public class DetectTests
    {
        [Fact]
        public void SteamFindsManifestsInMainAndExtraLibraries()
        {
            string main = Support.NewFolder();
            string extra = Support.NewFolder();
            Directory.CreateDirectory(main + "/steamapps");
            Directory.CreateDirectory(extra + "/steamapps");
            File.WriteAllText(main + "/steamapps/appmanifest_10.acf", "");
            File.WriteAllText(extra + "/steamapps/appmanifest_20.acf", "");
            // The vdf stores the library path with escaped backslashes, as on Windows.
            File.WriteAllText(main + "/steamapps/libraryfolders.vdf", "\"path\"\t\t\"" + extra.Replace("/", @"\\") + "\"");
            // The Steam folder comes from this value, and id 20 can only be found through the
            // library listed in the vdf.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", main);
            try
            {
                Assert.True(Detect.Check("steam:10"));
                Assert.True(Detect.Check("steam:20"));
                Assert.False(Detect.Check("steam:30"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve", false);
            }
        }

        [Fact]
        public void EpicUbiAndRiotReadTheirInstallRecords()
        {
            string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic");
            // A fresh id means no existing Ubisoft install can make the first check true.
            string ubiKey = Guid.NewGuid().ToString("N");
            string ubi = @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\" + ubiKey;
            string programData = Environment.GetEnvironmentVariable("ProgramData");
            try
            {
                Directory.CreateDirectory(manifests + "/EpicGamesLauncher/Data/Manifests");
                File.WriteAllText(manifests + "/EpicGamesLauncher/Data/Manifests/a.item", "{ \"AppName\": \"SomeApp\" }");
                Assert.True(Detect.Check("epic:SomeApp"));
                // A partial AppName does not match.
                Assert.False(Detect.Check("epic:Some"));

                Assert.False(Detect.Check("ubi:" + ubiKey));
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ubi)) k.SetValue("InstallDir", "/games/ubi");
                Assert.True(Detect.Check("ubi:" + ubiKey));

                string data = Support.NewFolder();
                string client = Path.Combine(data, "RiotClientServices.exe");
                Directory.CreateDirectory(data + "/Riot Games");
                File.WriteAllText(data + "/Riot Games/RiotClientInstalls.json", "{\"rc_default\": \"" + client + "\"}");
                // ProgramData is redirected so the Riot record is looked for under the test
                // folder. The client it names does not exist yet, so the first check is false.
                Environment.SetEnvironmentVariable("ProgramData", data);
                Assert.False(Detect.Check("riot"));
                File.WriteAllText(client, "");
                Assert.True(Detect.Check("riot"));
            }
            finally
            {
                // This removes the whole Epic folder under CommonApplicationData, not just the
                // test manifest.
                Directory.Delete(manifests, true);
                Registry.LocalMachine.DeleteSubKeyTree(ubi, false);
                Environment.SetEnvironmentVariable("ProgramData", programData);
            }
        }

        [Fact]
        public void FileSpecsAndUnknownOrNullSpecs()
        {
            string game = Path.Combine(Support.NewFolder(), "game.exe");
            Assert.False(Detect.Check("file:" + game));
            File.WriteAllText(game, "");
            Assert.True(Detect.Check("file:" + game));
            // An unknown prefix gives false even when the path exists, and so does a null spec.
            Assert.False(Detect.Check("other:" + game));
            Assert.False(Detect.Check(null));
        }
    }
}
