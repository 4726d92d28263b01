/*
 * Builds a combo box from a borderless text box, a painted border and a drop button inside a pixel
 * layout, with a borderless pop-up window that draws and scrolls the item list. DataStore supplies
 * the items and must be assigned before LoadComplete, which rebuilds the pop-up, copies the
 * selected item's text and sizes the list to the item count. Arrow, page and Ctrl+Home/End keys,
 * type-ahead, list clicks and list scrolling all set SelectedIndex, which scrolls the list and
 * raises SelectedIndexChanged. Text typed by hand sets Written, so SelectedValue returns null
 * until an item is chosen again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace GarsaNo.Eto
{
  public partial class GtComboBox : Panel
  {
    private TextBox TextControl;
    private BorderDrawable Border;
    private ImageView DropButton;
    private PixelLayout Layout;
    private DropDownWindow DropDown;
    /// <summary>
    /// Rows visible in the pop-up at once; also the step of PageUp and PageDown.
    /// </summary>
    private const int DropDownTextRows = 12;
    private const int TextControlPadding = 4;

    /// <summary>
    /// Paints a one-pixel frame in BorderColor; the focus handlers recolour it and call Invalidate
    /// to repaint.
    /// </summary>
    private class BorderDrawable : Drawable
    {
      public Color BorderColor = Colors.Black;

      public BorderDrawable()
      {
        Paint += (s, e) =>
        {
          var g = e.Graphics;
          g.Clear(SystemColors.WindowBackground);

          g.DrawLine(BorderColor, 0, 0, Width, 0);
          g.DrawLine(BorderColor, Width - 1, 0, Width - 1, Height);
          g.DrawLine(BorderColor, 0, Height - 1, Width, Height - 1);
          g.DrawLine(BorderColor, 0, 0, 0, Height);
        };
      }
    }

    /// <summary>
    /// When read-only, typed keys drive type-ahead search instead of editing. Turning it off clears
    /// the selection, because the text may then no longer match any item.
    /// </summary>
    public bool ReadOnly
    {
      get
      {
        return TextControl.ReadOnly;
      }
      set
      {
        if (TextControl.ReadOnly == value)
          return;
        TextControl.ReadOnly = value;
        if (!value)
          SelectedIndex = -1;
      }
    }

    public string Text
    {
      get
      {
        return TextControl.Text;
      }
      set
      {
        TextControl.Text = value;
      }
    }

    private int _selectedIndex;
    /// <summary>
    /// Scrolls the pop-up so the chosen row is at the top, e.g. index 3 with LineHeight 15.6 gives
    /// Y 47, and records that position so the Scroll handler sees no further step. The event is
    /// raised on each set, even when the value is unchanged.
    /// </summary>
    public int SelectedIndex
    {
      get
      {
        return _selectedIndex;
      }
      set
      {
        _selectedIndex = value;
        if (value != -1)
          if (DropDown != null)
          {
            Scrolling = true;
            DropDown.Scrollable.ScrollPosition = new Point(0, (int)(value * DropDown.LineHeight + 0.5));
            Scrolling = false;
            DropDown.LastScrollPosition = DropDown.Scrollable.ScrollPosition.Y;
          }
        if (SelectedIndexChanged != null)
          SelectedIndexChanged(this, new EventArgs());
      }
    }
    public event EventHandler<EventArgs> SelectedIndexChanged;
    

    /// <summary>
    /// Set when the user edits the text while not read-only; makes SelectedValue return null until
    /// an item is picked again.
    /// </summary>
    private bool Written;
    /// <summary>
    /// True while SelectedIndex scrolls the list, so the Scroll handler keeps the index it set.
    /// </summary>
    private bool Scrolling;
    /// <summary>
    /// Type-ahead characters gathered so far; cleared when more than KeyTimeout (2.5 s) passes
    /// between keys.
    /// </summary>
    private string Prefix = "";
    private DateTime LastKeyTime = DateTime.Now;
    private TimeSpan KeyTimeout = new TimeSpan(0, 0, 0, 2, 500);

    /// <summary>
    /// Pixels taken off the box width for the list content, leaving room beside it in the pop-up.
    /// </summary>
    private const int ListContentRightGap = 20;

    public GtComboBox()
    {
      TextControl = new TextBox { ShowBorder = false};
      Border = new BorderDrawable();
      DropButton = new ImageView();

      var b = Bitmap.FromResource("GarsaNo.Eto.Icons.combo box button.png");
      DropButton.Image = b;
      DropButton.Size = b.Size;

      TextControl.BackgroundColor = SystemColors.WindowBackground;

      // Built here so the members below can reach it before loading; LoadComplete replaces it.
      DropDown = new DropDownWindow(this) { Owner = ParentWindow, Visible = false};
      var dropButtonRouter = new MouseRouter(DropButton);
      // Toggles the pop-up; when opening it focuses the list and moves the window below the box.
      dropButtonRouter.Click += (s, e) =>
      {
        DropDown.Visible = !DropDown.Visible;
        if (DropDown.Visible)
        {
          DropDown.Show();
          DropDown.Content.Focus();
          DropDown.BringToFront();
          DropDown.SetLocation();
        }
      };

      TextControl.TextChanging += (s, e) =>
      {
        if (ReadOnly)
          return;
        Written = true;
      };

      LoadComplete += (s, e) =>
      {		// Delayed loading next to items to set in initializer
        DropDown.Dispose();
        DropDown = new DropDownWindow(this) { Owner = ParentWindow };
        DropDown.Visible = false;
        DropDown.ListContent.GotFocus += HandleGotFocus;
        DropDown.ListContent.LostFocus += HandleLostFocus;
        DropDown.ListContent.KeyDown += HandleKeyDown;

        // Every key, paint and load path indexes DataStore, so a missing store fails here.
        if (DataStore == null)
          throw new NullReferenceException("DataStore must be set in GtComboBox");
        if (!DataStore.IsEmpty() && SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
        int drw = 0;
        // Before layout Width can be 0, which leaves the list content 0 wide until the box is
        // sized.
        if (Width > 0)
          drw = Width - ListContentRightGap;

        // The list is as tall as all items together, e.g. 30 items at 15.6 give 468 pixels, so the
        // scrollbar covers the whole list.
        int dh = (int)(DataStore.Count * DropDown.LineHeight + 0.5);
        DropDown.ListContent.Size = new Size(drw, dh);
        DropDown.Scrollable.ScrollSize = new Size(drw, dh);
      };

      GotFocus += HandleGotFocus;
      // Focus on the panel is passed on to the text box so typing goes there.
      GotFocus += (s, e) => { TextControl.Focus(); };
      TextControl.GotFocus += HandleGotFocus;
      LostFocus += HandleLostFocus;
      TextControl.LostFocus += HandleLostFocus;
      var router = new KeyDownRouter(TextControl);
      // From no selection (-1), Down moves to item 0; the index is clamped to the last item, and
      // the text is replaced by the item's text, so the value counts as chosen again.
      router.Down += (s, e) =>
      {
        if (DataStore.IsEmpty())
          return;
        SelectedIndex++;
        if (SelectedIndex >= DataStore.Count)
          SelectedIndex = DataStore.Count - 1;
        if (SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
      };
      router.Up += (s, e) =>
      {
        if (DataStore.IsEmpty())
          return;
        SelectedIndex--;
        if (SelectedIndex < 0)
          SelectedIndex = 0;
        if (SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
      };
      // Moves 12 rows and clamps to the last item, e.g. index 25 in 30 items goes to 29.
      router.PageDown += (s, e) =>
      {
        if (DataStore.IsEmpty())
          return;
        SelectedIndex += DropDownTextRows;
        if (SelectedIndex >= DataStore.Count)
          SelectedIndex = DataStore.Count - 1;
        if (SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
      };
      router.PageUp += (s, e) =>
      {
        if (DataStore.IsEmpty())
          return;
        SelectedIndex -= DropDownTextRows;
        if (SelectedIndex < 0)
          SelectedIndex = 0;
        if (SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
      };
      router.Control.Home += (s, e) =>
      {
        if (DataStore.IsEmpty())
          return;
        SelectedIndex = 0;
        if (SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
      };
      router.Control.End += (s, e) =>
      {
        if (DataStore.IsEmpty())
          return;
        SelectedIndex = DataStore.Count - 1;
        if (SelectedIndex != -1)
          TextControl.Text = GetText(DataStore[SelectedIndex]);
        Written = false;
      };
      // Editable boxes keep normal typing; only read-only boxes send keys to type-ahead.
      TextControl.KeyDown += (s, e) =>
      {
        if (!ReadOnly)
          return;
        HandleKeyDown(s, e);
      };

      Layout = new PixelLayout();
      Layout.Add(Border, 0, 0);
      Layout.Add(TextControl, 0, 0);
      Layout.Add(DropButton, 10, 0);
      Content = Layout;

      // Lays out the children for the current size, e.g. width 200, height 24 and a 17-pixel
      // button give a 178 by 16 text box at (4,4) and the button at x 182, centred on the text.
      Action sizeMove = () =>
      {
        Border.Width = Width;
        Border.Height = Height;
        Layout.Move(Border, 0, 0);
        int textWidth = Size.Width - TextControlPadding - 1 - DropButton.Width;
        TextControl.Width = textWidth;
        TextControl.Height = Height - TextControlPadding - TextControlPadding;
        Layout.Move(TextControl, TextControlPadding, TextControlPadding);
        Layout.Move(DropButton, textWidth + TextControlPadding, TextControlPadding - DropButton.Height / 2 + TextControl.Height / 2);
      };

      // Keeps the list content as wide as the box minus the gap whenever the box is resized.
      SizeChanged += (s, e) =>
      {
        sizeMove();
        if (Width > 0)
        {
          DropDown.ListContent.Width = Width - ListContentRightGap;
          DropDown.Scrollable.ScrollSize = DropDown.ListContent.Size;
        }
      };
    }

    private void HandleLostFocus(object sender, EventArgs e)
    {
      Border.BorderColor = SystemColors.DisabledText;
      Border.Invalidate();
    }

    private void HandleGotFocus(object sender, EventArgs e)
    {
      Border.BorderColor = SystemColors.Highlight;
      Border.Invalidate();
    }

    /// <summary>
    /// Adds each typed character to Prefix and selects the first item whose text starts with it,
    /// ignoring case; e.g. "b" then "e" within 2.5 s picks "Berry" over "Banana". Navigation keys
    /// reset Prefix so the next character starts a new search.
    /// </summary>
    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
      if (DateTime.Now > LastKeyTime + KeyTimeout)
        Prefix = "";
      LastKeyTime = DateTime.Now;
      if (e.IsChar)
      {
        Prefix += e.KeyChar.ToString();
        string prefix = Prefix.ToLower();
        for (int i = 0; i < DataStore.Count; i++)
        {
          string item = GetText(DataStore[i]);
          // Items shorter than the prefix are compared whole and so cannot match.
          if (item.Substring(0, Math.Min(item.Length, prefix.Length)).ToLower() == prefix)
          {
            SelectedIndex = i;
            TextControl.Text = item;
            if (DropDown.Visible)
              DropDown.ListContent.Invalidate();
            break;
          }
        }
        return;
      }
      switch (e.Key)
      {
        case Keys.Home:
        case Keys.End:
        case Keys.PageUp:
        case Keys.PageDown:
        case Keys.Up:
        case Keys.Down:
          Prefix = "";
          break;
        default:
          break;
      }
    }

    public IReadOnlyList<object> DataStore;

    /// <summary>
    /// Null while no item is selected or the text was edited by hand.
    /// </summary>
    public object SelectedValue
    {
      get
      {
        if (Written || SelectedIndex == -1)
          return null;
        return DataStore[SelectedIndex];
      }
    }

    public Color TextColor
    {
      get
      {
        return TextControl.TextColor;
      }
      set
      {
        TextControl.TextColor = value;
      }
    }

    /// <summary>
    /// Borderless pop-up that holds the scrollable list, opened below the combo box and closed by
    /// Escape, by losing focus or by a click on an item.
    /// </summary>
    private class DropDownWindow : Form
    {
      private GtComboBox GtComboBox;
      public Scrollable Scrollable;
      public float LineHeight;
      public ListContentControl ListContent;

      public DropDownWindow(GtComboBox box)
      {
        GtComboBox = box;
        Visible = true;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        // Row height is taken from the default font; all row, scroll and index sums use it.
        LineHeight = new Font(SystemFont.Default).MeasureString("MM").Height;
        Height = (int)(LineHeight * DropDownTextRows + 0.5);
        var router = new KeyDownRouter(this);
        router.Escape += (s, e) => { Visible = false; };

        LoadComplete += (s, e) =>
        {
          SetLocation();
        };

        LostFocus += (s, e) =>
        {
          Visible = false;
        };

        ListContent = new ListContentControl(GtComboBox, this);
        Scrollable = new Scrollable { Border = BorderType.Line, Content = ListContent };
        // Makes every scroll step at least one whole line: a 5-pixel move down from Y 0 with
        // LineHeight 15.6 becomes a move to Y 16.
        Scrollable.Scroll += (s, e) =>
        {
          int delta = LastScrollPosition - e.ScrollPosition.Y;
          if (delta < 0)
          {
            if (-delta < LineHeight)
            {
              delta = -(int)(LineHeight + 0.5);
              Scrollable.ScrollPosition = new Point(0, LastScrollPosition - delta);
            }
          }
          else if (delta < LineHeight)
          {
            delta = (int)(LineHeight + 0.5);
            Scrollable.ScrollPosition = new Point(0, LastScrollPosition - delta);
          }
          LastScrollPosition = Scrollable.ScrollPosition.Y;
          // On a scroll by the user the top visible row becomes the selection, e.g. Y 47 / 15.6
          // gives index 3.
          if (!GtComboBox.Scrolling)
            GtComboBox.SelectedIndex = (int)(Scrollable.ScrollPosition.Y / LineHeight);
          ListContent.Invalidate();
        };

        Content = Scrollable;
      }

      /// <summary>
      /// Places the window directly under the box on screen, as wide as the box.
      /// </summary>
      public void SetLocation()
      {
        var p1 = GtComboBox.PointToScreen(new PointF(0, 0));
        Location = new Point(p1) + new Size(0, GtComboBox.Height);
        this.Width = GtComboBox.Width;
      }

      /// <summary>
      /// Y scroll position after the last step; the Scroll handler measures each change against it.
      /// </summary>
      public int LastScrollPosition;

      /// <summary>
      /// Draws the visible items, highlights the row under the pointer and picks that row on click.
      /// </summary>
      public class ListContentControl : Drawable
      {
        private GtComboBox GtComboBox;
        private DropDownWindow DropDownWindow;

        public ListContentControl(GtComboBox box, DropDownWindow ddwin)
        {
          HightlightIndex = -1;
          GtComboBox = box;
          DropDownWindow = ddwin;
          CanFocus = true;

          MouseMove += (s, e) =>
          {
            // Row under the pointer: Y 20 / 15.6 gives row 1.
            int dhi = (int)(e.Location.Y / DropDownWindow.LineHeight);
            if (HightlightIndex != dhi)
            {
              HightlightIndex = dhi;
              this.Invalidate();
            }
          };

          MouseLeave += (s, e) =>
          {
            HightlightIndex = -1;
          };


          var router = new MouseRouter(this);
          router.Click += (s, e) =>
          {
            // Clicking puts the highlighted item in the text box, marks it as chosen and closes
            // the pop-up.
            GtComboBox.SelectedIndex = HightlightIndex;
            if (GtComboBox.SelectedIndex != -1)
              GtComboBox.TextControl.Text = GetText(GtComboBox.DataStore[GtComboBox.SelectedIndex]);
            GtComboBox.Written = false;
            DropDownWindow.Visible = false;
          };

          Paint += HandlePaint;
        }

        private int HightlightIndex;

        /// <summary>
        /// Draws from the row at the top of the scroll view, placing text at the scroll position in
        /// content coordinates, and stops once the next row would start below the visible area.
        /// </summary>
        private void HandlePaint(object sender, PaintEventArgs e)
        {
          var g = e.Graphics;
          g.Clear(SystemColors.WindowBackground);
          using var font = new Font(SystemFont.Default);
          var clr = GtComboBox.TextColor;
          var p = new PointF(DropDownWindow.Scrollable.ScrollPosition.X, DropDownWindow.Scrollable.ScrollPosition.Y);

          for (int i = (int)(DropDownWindow.Scrollable.ScrollPosition.Y / DropDownWindow.LineHeight + 0.5); i < GtComboBox.DataStore.Count; i++)
          {
            string item = GetText(GtComboBox.DataStore[i]);
            if (i == HightlightIndex)
            {
              g.FillRectangle(SystemColors.Highlight, p.X, p.Y, Size.Width, DropDownWindow.LineHeight);
              g.DrawText(font, SystemColors.HighlightText, p, item);
            }
            else
              g.DrawText(font, clr, p, item);
            p.Y += DropDownWindow.LineHeight;
            if (p.Y > DropDownWindow.Scrollable.ScrollPosition.Y + DropDownWindow.Scrollable.VisibleRect.Height)
              break;
          }
        }
      }
    }
  }
}
