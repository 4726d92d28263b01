/*
 * Modal editor for a node's content and its optional "With" node. The constructor fills the text
 * area from an existing node. It fills the combo box from the network's with nodes plus a trailing
 * "<New>" entry, preselecting the triple's with node. Key handlers route Shift-Enter to insert
 * newlines, route F2 or any key in the combo to the "<New>" entry, and on Gtk route Enter to
 * confirm. The caller shows the dialog, then checks OKed and reads the results through GetText,
 * TryGetWith and GetWithText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using GarsaNo;
using GarsaNo.Eto;

namespace Sia {
    class NodeDialog : Dialog {
        private readonly Network Network;
        private readonly Node ?Node;
        private readonly Triple ?Triple;
        private ComboBox With = new ComboBox { TextColor = Canvas.WithColor, ReadOnly = false };
        private TextArea Text = new TextArea() { ToolTip = "Shift-Enter for newline" };
        private Button Cancel = new Button() { Text = "Cancel" };
        private Button Ok = new Button() { Text = "Ok" };

        /// <summary>
        /// Set only by OkClicked; it stays false when the dialog is cancelled or closed another
        /// way, so the caller tests it before reading results.
        /// </summary>
        public bool OKed = false;

        public bool IsNew { get { return Node == null; } }

        /// <summary>
        /// A null node opens a blank "New Node" dialog; a triple, when given, picks the preselected
        /// with entry; enableWith false disables the combo so TryGetWith reports false.
        /// </summary>
        public NodeDialog(Network network, Node ?node = null, Triple ?triple = null, bool enableWith = true) {
            this.Network = network;
            this.Node = node;
            this.Triple = triple;

            // set title for new/edit dialogs
            if (IsNew) {
                Title = "New Node";
            } else {
                Title = "Edit Node";
                Text.Text = this.Node!.Content;
            }

            // fill in With combo box
            if (enableWith) {
                Node? suggestion = null;
                if (this.Triple != null) {
                    suggestion = this.Triple.With;
                }
                foreach (Node with in Sia.Network.UniqueNodes(suggestion, this.Network.GetWithNodes())) {
                    With.Items.Add(new ListItem() { Text = with.Content, Tag = with });
                }
                // The final "<New>" entry has a null Tag, and several handlers below rely on it
                // being last.
                With.Items.Add(new ListItem() { Text = "<New>", Tag = null });
                if (this.Triple != null) {
                    bool found = false;
                    int index = 0;
                    foreach (var i in With.Items.AsEnumerable<IListItem>()) {
                        // Matches by reference on Tag; throws LogicException when the triple's
                        // with node is absent from the list.
                        if (i is ListItem && (i as ListItem)!.Tag == this.Triple.With) {
                            With.SelectedIndex = index;
                            found = true;
                            break;
                        }
                        index++;
                    }
                    if (!found)
                        throw new LogicException("Could not find with node");
                } else
                    With.SelectedValue = "";
            } else {
                With.Enabled = false;
            }
            KeyDownRouter textRouter = new KeyDownRouter(Text);
            textRouter.F2 += (object? s, KeyEventArgs e) => {
                try {
                    // F2 from the text area jumps to the trailing "<New>" entry, which makes the
                    // combo editable.
                    With.SelectedIndex = With.Items.Count - 1;
                } catch (Exception ex) {
                    MessageBox.Show(ex.Message, MessageBoxType.Error);
                }
            };

            // Any key in the combo switches to "<New>", so typing starts a new with text instead
            // of editing a listed entry.
            With.KeyDown += (object? s, KeyEventArgs e) => {
                With.SelectedIndex = With.Items.Count - 1;
            };

            // layout dialog
            ClientSize = new Size(700, 400);
            MinimumSize = ClientSize;
            Resizable = true;
            Cancel.Click += Close;
            AbortButton = Cancel;
            Ok.Click += OkClicked;
            DefaultButton = Ok;
            Text.AcceptsReturn = false;
            Text.AcceptsTab = false;
            With.SelectedIndexChanged += (object? s, EventArgs e) => {
                // Editable only with no selection or on "<New>"; existing nodes stay read-only so
                // their text can't be changed in the combo.
                if (With.SelectedIndex == -1 || With.SelectedIndex == With.Items.Count - 1) {
                    With.ReadOnly = false;
                } else {
                    With.ReadOnly = true;
                }
            };
            new KeyDownRouter(this).Shift.Enter += (object s, KeyEventArgs e) => {
                // replace selection by finding indices of the cursor/mark and then splicing
                // first in the text, position the CaretIndex correctly, then cancel the pass through
                var selection = Text.Selection;
                // End is inclusive: for "abcd" with Start 1 and End 2, two characters are removed,
                // giving "ad", then the insert gives "a\nd" with the caret at 2.
                if (selection.End >= selection.Start) {
                    // an empty selection has End < Start, so nothing is removed and the newline is just inserted
                    Text.Text = Text.Text.Remove(selection.Start, selection.End - selection.Start + 1);
                }
                Text.Text = Text.Text.Insert(selection.Start, "\n");
                Text.CaretIndex = selection.Start + 1;
                e.Handled = true;
            };
            // On Gtk, Enter in the text area confirms the dialog through OkClicked.
            if (this.Platform.IsGtk) {
                textRouter.Enter += (object? s, KeyEventArgs e) => {
                    OkClicked(s, e);
                };
                new KeyDownRouter(Text).Enter += (object? s, KeyEventArgs e) => {
                    OkClicked(s, e);
                };
            }
            Content = new TableLayout {
                Padding = 10,
                Spacing = new Size(5, 5),
                Rows = {
                    // With
                    new TableRow(

                        new TableCell(
                            new TableLayout {
                                Rows = {
                                    new TableRow(
                                        new Label { Text = "With:" },
                                        With
                                    ) { ScaleHeight = false },
                                }
                            }
                        )
                    ),
                    // Text
                    new TableRow(
                        new TableCell(
                            new TableLayout {
                                Rows = {
                                    new TableRow(Text) { ScaleHeight = true },
                                }
                            }
                        )
                    ) { ScaleHeight = true },
                    // Buttons
                    new TableRow(
                        new TableCell(
                                new TableLayout {
                                    Spacing = new Size(5, 5),
                                    Rows = {
                                        new TableRow(
                                            null,
                                            Cancel,
                                            Ok
                                        ) { ScaleHeight = false }
                                    }
                                }
                        )
                    ),
                }
            };
            Text.Focus();
            // Focus is requested again once shown, so the text area has the keyboard when the
            // window appears.
            Shown += (object? s, EventArgs e) => { Text.Focus(); };
        }

        public void SetWithColor() {
            Text.TextColor = Canvas.WithColor;
        }

        void Close(object? sender, EventArgs e) {
            this.Close();
        }

        void OkClicked(object? sender, EventArgs e) {
            OKed = true;
            Close();
        }

        public string GetText() {
            return Text.Text;
        }

        /// <summary>
        /// Returns false when the combo is disabled or nothing is selected; on "&lt;New&gt;" it
        /// returns true with a null node, and the typed name is then available from GetWithText.
        /// </summary>
        public bool TryGetWith(out Node? with) {
            if (With.Enabled && With.SelectedIndex >= 0) {
                var selected = With.SelectedValue as ListItem;
                with = selected!.Tag as Node;
                return true;
            } else {
                with = null;
                return false;
            }
        }

        /// <summary>
        /// Whatever the combo shows: an existing node's content or text typed after choosing
        /// "&lt;New&gt;".
        /// </summary>
        public string GetWithText() {
            return With.Text;
        }
    }
}
