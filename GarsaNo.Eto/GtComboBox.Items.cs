using Eto.Forms;

namespace GarsaNo.Eto
{
  public partial class GtComboBox
  {
    /// <summary>
    /// The text shown for a DataStore item: an IListItem's Text, else its ToString.
    /// </summary>
    public static string GetText(object item)
    {
      var listItem = item as IListItem;
      if (listItem != null)
        return listItem.Text;
      return item.ToString();
    }
  }
}
