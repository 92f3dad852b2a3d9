/*
 * Holds debug hooks: BreakHere has an empty body, and DebugPrintTrace returns an empty string.
 */
namespace fi.zenleren.EMVLumoUtil
{
  /// <summary>
  /// Debug print helpers
  /// </summary>
  public class Debugging
  {
    public Debugging()
    {
    }
    public static void BreakHere(string className, string functionName, string errorMessage)
    {
    }

    public static string DebugPrintTrace()
    {
      string db = "";
      if (db != "")
        db += ", ";

      return db;
    }
  }
}
