/*
 * Runs the main window: it builds a Canvas around one Network document, exposes every document,
 * edit and view action as an Eto command shared by the menu bar and the toolbar, and guards
 * unsaved changes. The document is loaded from the given file or created new, then handed to the
 * canvas, and every handler afterwards reaches it only through Canvas.Network. New, Open and
 * window closing first call CheckSave, which may prompt and save. Failures are shown in message
 * boxes rather than thrown. A handler on the canvas's Tick event keeps the commands' enabled state
 * and labels in step with the canvas.
 */
using System;
using System.IO;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;

namespace Sia
{
    public class MainForm : Form
    {
        /// <summary>
        /// The single canvas for the window's lifetime; handlers replace its document through
        /// Canvas.SetNetwork, and this field is never reassigned.
        /// </summary>
        Canvas Canvas;

        /// <summary>
        /// An empty name gives the bare "Sia" title; otherwise only the file part is shown, so
        /// "docs/plan.sia" becomes "plan.sia - Sia".
        /// </summary>
        void SetTitle(string filename = "")
        {
            if(filename == "")
                Title = "Sia";
            else
                Title = Path.GetFileName(filename) + " - Sia";
        }

        /// <summary>
        /// An empty filename starts with a new document. The document must exist before the canvas,
        /// because the canvas is constructed with it.
        /// </summary>
        public MainForm(string filename)
        {
            Icon = Icon.FromResource("Sia.Icons.Sia_32x32.ico");
            
            Network network;


            if(filename == "")
                network = Network.NewNetwork();
            else
            {
                // A file that fails to load is reported and replaced by a new document, so the
                // window still opens with something to edit.
                try
                {
                    network = new Network(filename);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Error opening document:\n" + ex.Message, "Error opening document", MessageBoxButtons.OK, MessageBoxType.Error);
                    network = Network.NewNetwork();
                }
            }

            // Initial client size only; the window is maximized at the end of the constructor.
            ClientSize = new Size(800, 450);
            Canvas = new Canvas(network);
            Content = Canvas;

            // The title comes from the network that was actually loaded rather than from the
            // argument, so after a failed load it does not name the file that failed.
            SetTitle(Canvas.Network.Filename);
            
            // The size becomes part of every icon resource name, so on GTK the New icon is loaded
            // from "Sia.Icons.New_32x32.png" and elsewhere from "Sia.Icons.New_16x16.png".
            string sizedir = Platform.IsGtk ? "32x32" : "16x16";
            
            var New = new Command
            {
                MenuText = "&New",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.New_" + sizedir + ".png"),
                Shortcut = Keys.Control | Keys.N,
                ToolTip = "New"
            };
            New.Executed += (object sender, EventArgs ev) =>
            {
                // Tells the catch block whether the exception came from CheckSave, which can
                // itself save, or from building the new document afterwards.
                bool saveChecked = false;
                try
                {
                    // A false result means the user cancelled, so the current document stays on
                    // the canvas untouched.
                    if(!CheckSave(Canvas.Network))
                        return;
                    saveChecked = true;
                    Network network = Network.NewNetwork();
                    Canvas.SetNetwork(network);
                    Canvas.Layout();
                    SetTitle("");
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Error creating new document:\n" + ex.Message, "Error creating new document", MessageBoxButtons.OK, MessageBoxType.Error);
                    // A failed save keeps the unsaved document. After any later failure the canvas
                    // still gets a document, built with the parameterless constructor instead of
                    // NewNetwork.
                    if(!saveChecked)
                        return;
                    Network network = new Network();
                    Canvas.SetNetwork(network);
                    Canvas.Layout();
                    SetTitle("");
                }
            };

            var Open = new Command
            {
                MenuText = "&Open...",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Open_" + sizedir + ".png"),
                Shortcut = Keys.Control | Keys.O,
                ToolTip = "Open"
            };
            Open.Executed += (object sender, EventArgs ev) =>
            {
                try
                {
                    // The unsaved-changes prompt runs before the file dialog, so cancelling it
                    // never shows the dialog.
                    if(!CheckSave(Canvas.Network))
                        return;
                    OpenFileDialog dialog = new OpenFileDialog
                    {
                        Title = "Open Sia Document"
                    };
                    dialog.Filters.Add("Sia Documents|.sia");
                    if(dialog.ShowDialog(this) == DialogResult.Cancel)
                        return;
                    // If loading throws, SetNetwork is never reached and the canvas keeps the
                    // previous document; the catch only reports the error.
                    Network network = new Network(dialog.FileName);
                    Canvas.SetNetwork(network);
                    SetTitle(Canvas.Network.Filename);
                    Canvas.Layout();
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Error opening document:\n" + ex.Message, "Error opening document", MessageBoxButtons.OK, MessageBoxType.Error);
                }
            };
            
            var Save = new Command
            {
                MenuText = "&Save",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Save_" + sizedir + ".png"),
                Shortcut = Keys.Control | Keys.S,
                ToolTip = "Save"
            };
            Save.Executed += (object sender, EventArgs ev) =>
            {
                try
                {
                    // A document that already has a file is written in place with no dialog;
                    // otherwise this behaves like Save As, and only that path changes the title.
                    if(Canvas.Network.HasFilename)
                        Canvas.Network.Save();
                    else
                    {
                        SaveFileDialog dialog = new SaveFileDialog
                        {
                            Title = "Save Sia Document"
                        };
                        dialog.Filters.Add("Sia Documents|.sia");
                        // Cancelling leaves the document unsaved and the title unchanged.
                        if(dialog.ShowDialog(this) == DialogResult.Cancel)
                            return;
                        Canvas.Network.SaveAs(dialog.FileName);
                        SetTitle(Canvas.Network.Filename);
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Error saving document:\n" + ex.Message, "Error saving document", MessageBoxButtons.OK, MessageBoxType.Error);
                }
            };

            var SaveAs = new Command
            {
                MenuText = "Save &As...",
                ToolTip = "Save As"
            };
            SaveAs.Executed += (object sender, EventArgs ev) =>
            {
                try
                {
                    // Save As always shows the dialog, even when the document already has a file
                    // name.
                    SaveFileDialog dialog = new SaveFileDialog
                    {
                        Title = "Save Sia Document As"
                    };
                    // For a named document the dialog is pre-filled with its current name and
                    // folder; a new document gets the dialog's defaults.
                    if(Canvas.Network.HasFilename)
                    {
                        dialog.FileName = Canvas.Network.Filename;
                        // GetFullPath turns a relative filename into an absolute one first,
                        // because a Uri built from a relative path throws.
                        dialog.Directory = new Uri(Path.GetDirectoryName(Path.GetFullPath(Canvas.Network.Filename)));
                    }
                    dialog.Filters.Add("Sia Documents|.sia");
                    if(dialog.ShowDialog(this) == DialogResult.Cancel)
                        return;
                    Canvas.Network.SaveAs(dialog.FileName);
                    // The title follows the new name that SaveAs gave the network.
                    SetTitle(Canvas.Network.Filename);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Error saving document as:\n" + ex.Message, "Error saving document as", MessageBoxButtons.OK, MessageBoxType.Error);
                }
            };

            var PageSetup = new Command
            {
                MenuText = "Page Set&up..."
            };
            PageSetup.Executed += (object sender, EventArgs e) =>
            {
                // Page setup and printing are left entirely to the canvas.
                Canvas.PageSetup();
            };

            // CommonModifier is the platform's usual command modifier, unlike the fixed Control
            // key used by New, Open and Save.
            var Print = new Command
            {
                MenuText = "&Print...",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Print_" + sizedir + ".png"),
                Shortcut = Application.Instance.CommonModifier | Keys.P
            };
            Print.Executed += (object sender, EventArgs e) =>
            {
                Canvas.Print();
            };

            var Exit = new Command
            {
                MenuText = "E&xit",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Log Out_" + sizedir + ".png"),
                Shortcut = Application.Instance.CommonModifier | Keys.Q
            };
            Exit.Executed += (object sender, EventArgs e) =>
            {
                // Exit is attached as the menu bar's QuitItem below rather than listed in the File
                // submenu.
                Application.Instance.Quit();
            };

            var About = new Command
            {
                MenuText = "&About Sia...",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Sia_" + sizedir + ".png")
            };
            About.Executed += (object sender, EventArgs e) =>
            {
                new AboutDialog().ShowModal();
            };

            
            var Home = new Command
            {
                MenuText = "&Home",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Home_" + sizedir + ".png"),
                Shortcut = Application.Instance.CommonModifier | Keys.Home,
                ToolTip = "Home"
            };
            Home.Executed += (object sender, EventArgs e) =>
            {
                Canvas.GoHome();
            };

            // Enabled is read from the canvas once here; afterwards the Tick handler keeps it
            // current.
            var back = new Command
            {
                MenuText = "&Back",
                ToolTip = "Back",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Previous_" + sizedir + ".png"),
                Enabled = Canvas.CanGoBack,
                Shortcut = Keys.Backspace
            };
            back.Executed += (object sender, EventArgs e) =>
            {
                Canvas.GoBack();
            };

            var forward = new Command
            {
                MenuText = "&Forward",
                ToolTip = "Forward",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Next_" + sizedir + ".png"),
                Enabled = Canvas.CanGoForward,
                Shortcut = Keys.Shift | Keys.Backspace
            };
            forward.Executed += (object sender, EventArgs e) =>
            {
                Canvas.GoForward();
            };

            // The check mark starts from the stored setting.
            var ShowHidden = new CheckCommand
            {
                MenuText = "&Show Hidden",
                Checked = Config.ShowHidden,
                Shortcut = Keys.Control | Keys.H
            };
            ShowHidden.Executed += (object sender, EventArgs e) =>
            {
                // The handler flips the Config value itself instead of reading the command's
                // Checked state, so the two agree only because both start from Config.ShowHidden;
                // relayout applies the new setting to the canvas.
                Config.ShowHidden = !Config.ShowHidden;
                Canvas.Layout();
            };

            var undo = new Command
            {
                MenuText = "&Undo",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Undo_" + sizedir + ".png"),
                ToolTip = "Undo",
                Shortcut = Keys.Control | Keys.Z
            };
            undo.Executed += (object s, EventArgs e) =>
            {
                Canvas.Undo();
            };

            var redo = new Command
            {
                MenuText = "&Redo",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Redo_" + sizedir + ".png"),
                ToolTip = "Redo",
                Shortcut = Keys.Control | Keys.Y
            };
            redo.Executed += (object s, EventArgs e) =>
            {
                Canvas.Redo();
            };

            var find = new Command
            {
                MenuText = "&Find...",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.Search_" + sizedir + ".png"),
                ToolTip = "Find",
                Shortcut = Keys.Control | Keys.F
            };
            find.Executed += (object s, EventArgs e) =>
            {
                Canvas.Find();
            };

            var findNext = new Command
            {
                MenuText = "Find &Next",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.FindNext_" + sizedir + ".png"),
                ToolTip = "Find Next",
                Shortcut = Keys.F3
            };
            findNext.Executed += (object s, EventArgs e) =>
            {
                // FindNext takes a flag that Find Previous does not supply; it is passed false
                // here.
                Canvas.FindNext(false);
            };

            var findPrevious = new Command
            {
                MenuText = "Find &Previous",
                Image = Eto.Drawing.Bitmap.FromResource("Sia.Icons.FindPrevious_" + sizedir + ".png"),
                ToolTip = "Find Previous",
                Shortcut = Keys.Shift | Keys.F3
            };
            findPrevious.Executed += (object s, EventArgs e) =>
            {
                Canvas.FindPrevious();
            };

            var gc = new Command
            {
                MenuText = "&Garbage Collect",
                ToolTip = "Garbage Collect",
            };
            gc.Executed += (object s, EventArgs e) =>
            {
                Canvas.GarbageColect();
            };

            // Menu items for undo and redo are kept in variables so the Tick handler can rewrite
            // their Text together with the commands' MenuText.
            var undoItem = new ButtonMenuItem(undo);
            var redoItem = new ButtonMenuItem(redo);
            // Each Tick recomputes navigation, undo/redo and find state from the canvas. For
            // example, an UndoName of "Move" gives the menu text "&Undo Move" and the tooltip
            // "Undo Move"; an empty name leaves "&Undo " with a trailing space.
            Canvas.Tick += () =>
            {
                back.Enabled = Canvas.CanGoBack;
                forward.Enabled = Canvas.CanGoForward;

                undo.Enabled = Canvas.CanUndo;
                undo.MenuText = "&Undo " + Canvas.UndoName;
                undoItem.Text = undo.MenuText;
                undo.ToolTip = "Undo " + Canvas.UndoName;

                redo.Enabled = Canvas.CanRedo;
                redo.MenuText = "&Redo " + Canvas.RedoName;
                redoItem.Text = redo.MenuText;
                redo.ToolTip = "Redo " + Canvas.RedoName;
                
                // Find Next and Find Previous are enabled only while a search text is stored in
                // Config.Find.
                findNext.Enabled = Config.Find.Text != "";
                findPrevious.Enabled = Config.Find.Text != "";
            };

            // Exit and About go into QuitItem and AboutItem, which Eto places where the platform
            // expects them, instead of into the File submenu.
            Menu = new MenuBar
            {
                Items =
                {
                    // File submenu
                    new ButtonMenuItem { Text = "&File", Items = { New, Open, Save, SaveAs, new SeparatorMenuItem(), PageSetup, Print } },
                    // Edit submenu
                    new ButtonMenuItem { Text = "&Edit",  Items =
                    {
                        undoItem, redoItem,
                        new SeparatorMenuItem(), find, findNext, findPrevious,
                        new SeparatorMenuItem(), gc
                    }},
                    // View submenu
                    new ButtonMenuItem { Text = "&View", Items =
                    {
                        Home, back, forward,
                        new SeparatorMenuItem(), ShowHidden
                    }}
                },
                QuitItem = Exit,
                AboutItem = About
            };
            
            // The toolbar uses the same command objects as the menu, so the Tick handler's
            // enabling and disabling applies to both.
            ToolBar = new ToolBar
            {
                Items =
                {
                    New,
                    Open,
                    Save,
                    new SeparatorToolItem(),
                    Home,
                    new SeparatorToolItem(),
                    back, forward,
                    new SeparatorToolItem(),
                    undo, redo,
                    new SeparatorToolItem(),
                    find, findNext, findPrevious
                },
                Style = "large-toolbar"
            };


            Closing += (object s, CancelEventArgs e) =>
            {
                try
                {
                    // Closing is cancelled when the user cancels either the save prompt or the
                    // save dialog.
                    if(!CheckSave(Canvas.Network))
                        e.Cancel = true;
                }
                catch(Exception ex)
                {
                    // A failed save keeps the window open, so the unsaved changes are not lost.
                    MessageBox.Show("Error saving document:\n" + ex.Message, "Error saving document", MessageBoxButtons.OK, MessageBoxType.Error);
                    e.Cancel = true;
                }
            };

            
            
            // Focus is requested on the canvas now and again after loading completes.
            Maximize();
            Canvas.Focus();
            LoadComplete += (object s, EventArgs e) =>
            {
                Canvas.Focus();
            };
        }

        /// <summary>
        /// Returns true when the caller may drop or replace the document and false when it should
        /// stop. An unchanged document returns true with no prompt. After a change, Yes saves and
        /// returns true, No returns true without saving, and Cancel returns false. For an unnamed
        /// document Yes opens a save dialog, and cancelling that dialog also returns false.
        /// Exceptions from saving are not caught here; they reach the caller's catch block.
        /// </summary>
        bool CheckSave(Network network)
        {
            if(!network.HasChanged())
                return true;
            if(network.HasFilename)
            {
                // A named document is saved to its existing file, so the prompt shows that name.
                DialogResult result = MessageBox.Show("Save changed document '" + network.Filename + "'?", "Document unsaved", MessageBoxButtons.YesNoCancel, MessageBoxType.Question);
                if(result == DialogResult.Cancel)
                    return false;
                if(result == DialogResult.No)
                    return true;
                network.Save();
                return true;
            }
            else
            {
                // An unnamed document has no file to save to, so Yes leads to a save dialog below.
                DialogResult result = MessageBox.Show("Save changed document?", "Document unsaved", MessageBoxButtons.YesNoCancel, MessageBoxType.Question);
                if(result == DialogResult.Cancel)
                    return false;
                if(result == DialogResult.No)
                    return true;
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "Save Sia Document"
                };
                dialog.Filters.Add("Sia Documents|.sia");
                if(dialog.ShowDialog(this) == DialogResult.Cancel)
                    return false;
                // SaveAs gives the network this file name, but the window title is not updated
                // here.
                network.SaveAs(dialog.FileName);
                return true;
            }
        }
    }
}
