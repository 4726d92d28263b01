/*
 * Holds which of Control, Shift and Alt are pressed and turns them into display text.
 */
namespace GarsaNo.Eto
{
  public class KeyModifiers
  {
    public bool Control;
    public bool Shift;
    public bool Alt;

    /// <summary>
    /// Joins the pressed keys with "+" in the order Ctrl, Shift, Alt; returns an empty string when
    /// none is pressed.
    /// </summary>
    public override string ToString()
    {
      if (Control)
      {
        if (Shift)
        {
          if (Alt)
            return "Ctrl+Shift+Alt";
          return "Ctrl+Shift";
        }
        if (Alt)
          return "Ctrl+Alt";
        return "Ctrl";
      }
      if (Shift)
      {
        if (Alt)
          return "Shift+Alt";
        return "Shift";
      }
      if (Alt)
        return "Alt";
      return "";
    }
  }
}
