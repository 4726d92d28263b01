/*
 * Small modal dialog letting the user pick portrait or landscape page orientation. The Orientation
 * property maps between the radio list's string keys and PageOrientation, so the caller can set it
 * before showing the dialog and read it back after. Ok sets Oked and closes; Cancel closes without
 * setting it.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Sia {
    public class PageSetupDialog : Dialog {
        /// <summary>
        /// Read by the caller to tell Ok from cancel; stays false otherwise.
        /// </summary>
        public bool Oked = false;
        GroupBox OrientationButtonsBox;
        RadioButtonList OrientationButtons;
        Button Ok;
        Button Cancel;

        public PageOrientation Orientation {
            get {
                // Any key other than "Portrait", including no selection, reads as Landscape.
                if (OrientationButtons.SelectedKey == "Portrait")
                    return PageOrientation.Portrait;
                else
                    return PageOrientation.Landscape;
            }
            set {
                // Every value other than Portrait selects the Landscape key.
                if (value == PageOrientation.Portrait) {
                    OrientationButtons.SelectedKey = "Portrait";
                } else {
                    OrientationButtons.SelectedKey = "Landscape";
                }
            }
        }

        public PageSetupDialog() {
            this.OrientationButtonsBox = new GroupBox { Text = "Orientation" };
            // The item strings double as the keys the Orientation property compares against, so
            // renaming them changes the mapping.
            this.OrientationButtons = new RadioButtonList { Orientation = Eto.Forms.Orientation.Vertical, 
                Items= { "Portrait", "Landscape" } };
            this.Ok = new Button { Text = "Ok" };
            this.Cancel = new Button { Text = "Cancel" };
            this.ClientSize = new Size(200, 150);
            this.MinimumSize = this.ClientSize;
            this.Resizable = false;
            // AbortButton and DefaultButton let Escape trigger Cancel and Enter trigger Ok.
            this.AbortButton = Cancel;
            this.DefaultButton = Ok;
            this.Title = "Page Setup";
            this.Ok.Click += (s, e) => { Oked = true; Close(); };
            this.Cancel.Click += (s, e) => { Close(); };
            OrientationButtonsBox.Content = OrientationButtons;

            this.Content = new TableLayout {
                Spacing = new Size(5, 5),
                Padding = 5,
                Rows = {
                    new TableRow (
                        new TableCell (
                            new TableLayout {
                                Rows = {
                                    new TableRow (
                                        this.OrientationButtonsBox
                                    )
                                }
                            }
                        )
                    ) { ScaleHeight = true },
                    new TableRow (
                        new TableCell (
                            new TableLayout {
                                Rows = {
                                    new TableRow(
                                        this.Cancel,
                                        null,
                                        this.Ok
                                    )
                                }
                            }
                        )
                    )
                }
            };
        }
    }
}
