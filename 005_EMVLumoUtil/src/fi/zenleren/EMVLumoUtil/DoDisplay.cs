using System.Collections;


namespace fi.zenleren.EMVLumoUtil
{
  /// <summary>
  /// Display text.
  /// </summary>
  public class DoDisplay
  {
    /// <summary>
    /// Clear the text area before adding more
    /// </summary>
    public bool ClearScreen = false;
    /// <summary>
    /// One of the DoDisplays can be active. Ow you have to complete that before
    /// adding more rows.
    /// </summary>
    public bool Active = false;
    /// <summary>
    /// This can be empty in the beginning. Calling GetRows() new rows are
    /// added. Every row can be individually changed.
    /// </summary>
    public ArrayList Rows = new ArrayList();

    public DoDisplay()
    {
    }
    /// <summary>
    /// Insert rows to the DoDisplay parameter. Then you can change text
    /// and colors.
    /// </summary>
    /// <returns></returns>
    public DisplayRow[] GetRows()
    {
      // Basic checks
      if (Rows.Count == 0)
      {
        // Callers get null rather than an empty array when there are no rows, so they must check
        // for null.
        return null;
      }

      DisplayRow[] displayRows = new DisplayRow[Rows.Count];

      for (int i = 0; i < Rows.Count; i++)
      {
        // Every element of Rows must be a DisplayRow, or this cast throws InvalidCastException.
        displayRows[i] = (DisplayRow)Rows[i];
      }
      return displayRows;
    }
  }
}
