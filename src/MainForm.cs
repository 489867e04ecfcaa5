/*
 * Builds the main window and carries out its two jobs. The Optimize button copies the four shown
 * check boxes into the full option array loaded from Cfg and saves it with the close list. It then
 * closes apps, cleans temp and runs the user tweaks, logging each result into the read-only box at
 * the bottom. The games list mirrors Cfg.Customs: adding or removing edits the in-memory list,
 * saves it, then reloads and redraws, so list box rows and games stay index for index. An update
 * check starts when the window loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Ethereal
{
    // The main window: the Optimize choices and close list, the user's games, and a log.
    class MainForm : Form
    {
        // Only these options are carried out here; the other seven feed the system optimizer
        // (Cfg.Flags), so they are kept as loaded and saved back unchanged.
        static readonly int[] ShownOpts = { 0, 1, 7, 10 };
        static readonly string[] ShownNames = {
            "Close background apps", "Clean temporary files",
            "Game Mode on, Game DVR recording off", "Mouse acceleration off"
        };

        readonly bool[] opts = Cfg.LoadOpts();
        List<CustomGame> games;

        internal readonly CheckBox[] OptBoxes = new CheckBox[ShownOpts.Length];
        internal readonly TextBox CloseBox = new TextBox();
        internal readonly Button OptimizeButton = new Button();
        internal readonly ListBox GamesList = new ListBox();
        internal readonly Button AddButton = new Button();
        internal readonly Button RemoveButton = new Button();
        internal readonly TextBox LogBox = new TextBox();

        public MainForm()
        {
            Text = "Ethereal " + Shared.Version;
            Icon = Shared.LoadIcon();
            ClientSize = new System.Drawing.Size(440, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            for (int i = 0; i < ShownOpts.Length; i++)
            {
                OptBoxes[i] = new CheckBox();
                OptBoxes[i].Text = ShownNames[i];
                OptBoxes[i].Checked = opts[ShownOpts[i]];
                // Rows are 24 pixels apart: the four boxes sit at 10, 34, 58 and 82, so the last
                // one ends at 106, just above the caption at 110.
                Place(OptBoxes[i], 10 + i * 24, 24);
            }
            Place(Caption("Apps to close (separated by ;)"), 110, 18);
            CloseBox.Text = string.Join(";", Cfg.CloseList());
            Place(CloseBox, 130, 22);
            OptimizeButton.Text = "Optimize";
            OptimizeButton.SetBounds(10, 160, 100, 28);
            OptimizeButton.Click += delegate { Optimize(); };

            Place(Caption("Your games"), 200, 18);
            Place(GamesList, 220, 100);
            AddButton.Text = "Add game...";
            AddButton.SetBounds(10, 325, 100, 28);
            AddButton.Click += delegate { AddGame(); };
            RemoveButton.Text = "Remove";
            RemoveButton.SetBounds(120, 325, 100, 28);
            RemoveButton.Click += delegate { RemoveGame(); };

            LogBox.Multiline = true;
            LogBox.ReadOnly = true;
            LogBox.ScrollBars = ScrollBars.Vertical;
            Place(LogBox, 365, 185);
            // The buttons get their bounds from SetBounds rather than Place, so they have to be
            // added to Controls here.
            Controls.AddRange(new Control[] { OptimizeButton, AddButton, RemoveButton });
            ShowGames();

            Load += delegate { Updater.CheckAsync(this); };
        }

        static Label Caption(string text)
        {
            Label l = new Label();
            l.Text = text;
            return l;
        }

        // Adds a control spanning the window's width at the given height.
        void Place(Control c, int top, int height)
        {
            // This leaves a 10-pixel margin on each side, so in the 440-wide client area each
            // placed control is 420 wide.
            c.SetBounds(10, top, ClientSize.Width - 20, height);
            Controls.Add(c);
        }

        void Log(string msg)
        {
            LogBox.AppendText(msg + Environment.NewLine);
        }

        void Optimize()
        {
            for (int i = 0; i < ShownOpts.Length; i++) opts[ShownOpts[i]] = OptBoxes[i].Checked;
            Cfg.SaveOpts(opts);
            Cfg.SaveCloseList(CloseBox.Text.Split(';'));
            if (opts[0]) Log("+Closed " + Ops.CloseApps() + " apps");
            // Integer division rounds down, so 3,500,000 freed bytes log as 3 MB, and anything
            // under 1 MiB logs as 0 MB.
            if (opts[1]) Log("+Freed " + Ops.CleanTemp() / (1024 * 1024) + " MB of temporary files");
            // A tweak that is off is undone (lowercase); UserTweaks restores only what it recorded.
            string flags = Cfg.UserFlags(opts) + (opts[7] ? "" : "g") + (opts[10] ? "" : "x");
            // With Game Mode checked and mouse acceleration unchecked, the suffix is just "x": no
            // "g" goes in, and "x" asks for the mouse tweak to be undone.
            Ops.UserTweakRun(flags, Log);
            Cfg.MarkOptimized();
        }

        void ShowGames()
        {
            // The list is reloaded from Cfg each time, so after an add or remove it matches what
            // was just saved.
            games = Cfg.Customs();
            GamesList.Items.Clear();
            for (int i = 0; i < games.Count; i++)
                GamesList.Items.Add(games[i].Name + (Detect.Check("file:" + games[i].Path) ? "" : " (not found)"));
        }

        void AddGame()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "Programs (*.exe)|*.exe";
                // A cancelled dialog returns here, before anything is saved.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The name is the file name without its extension, so C:\Games\Foo.exe is listed
                // as Foo.
                games.Add(new CustomGame(Path.GetFileNameWithoutExtension(d.FileName), d.FileName));
            }
            Cfg.SaveCustoms(games);
            ShowGames();
        }

        void RemoveGame()
        {
            // With no selection the index is -1, which would make RemoveAt throw.
            if (GamesList.SelectedIndex < 0) return;
            // The selected row can index games directly because ShowGames adds exactly one row per
            // game, in list order.
            games.RemoveAt(GamesList.SelectedIndex);
            Cfg.SaveCustoms(games);
            ShowGames();
        }
    }
}
