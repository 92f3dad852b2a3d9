using System.Data.SQLite;
using System.IO;
using fi.zenleren.EMVLumoUtil;

internal sealed partial class SqliteStore
{
    /// <summary>
    /// Creates the folder if needed and returns it with a separator at its end; an empty path
    /// stays empty (the current folder).
    /// </summary>
    private string CheckPath(string path)
    {
        if (path == string.Empty)
            return path;
        Directory.CreateDirectory(path);
        return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
    }

    /// <summary>Opening a connection to a file that does not exist creates it.</summary>
    private void CreateDatabase()
    {
        this.OpenDatabase();
    }

    private void OpenDatabase()
    {
        this.connection = new SQLiteConnection(this.connectionString);
        this.connection.Open();
        this.command = this.connection.CreateCommand();
    }

    private void LogError(string functionName, string errorMessage)
    {
        TxtLogger.Instance.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.T21, "SqliteStore." + functionName + ": " + errorMessage);
    }
}
