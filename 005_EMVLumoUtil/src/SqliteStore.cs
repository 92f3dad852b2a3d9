/*
 * Opens or creates an SQLite database file when the object is built, choosing by whether the file
 * at path plus fileName already exists. The connection string is joined from a fixed prefix, the
 * checked path, the file name and a fixed suffix, and it is stored in a field before
 * CreateDatabase or OpenDatabase is called. Nine DataTable fields and a setting text are set up as
 * the object is built, and the finalizer disposes six of the tables.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;

internal sealed partial class SqliteStore
{
    private SQLiteConnection connection;
    private SQLiteCommand command;
    private SQLiteTransaction transaction;
    private string connectionString = string.Empty;
    private DataTable table1 = new DataTable(StringDecoder.GetString(-556844647));
    private DataTable table2 = new DataTable(StringDecoder.GetString(-556844598));
    private DataTable table3 = new DataTable(StringDecoder.GetString(-556844551));
    private DataTable table4 = new DataTable(StringDecoder.GetString(-556844568));
    private DataTable table5 = new DataTable(StringDecoder.GetString(-556844769));
    private DataTable table6 = new DataTable(StringDecoder.GetString(-556844790));
    private DataTable table7 = new DataTable(StringDecoder.GetString(-556844745));
    private DataTable table8 = new DataTable(StringDecoder.GetString(-556844946));
    private DataTable table9 = new DataTable(StringDecoder.GetString(-556844708));
    private string settingText = StringDecoder.GetString(-556844728);

    public SqliteStore(string path, string fileName)
    {
        // A null or empty file name falls back to a fixed default name; comparing null with
        // string.Empty is simply false, so this order of checks cannot throw.
        if ((fileName == string.Empty) || (fileName == null))
        {
            fileName = StringDecoder.GetString(-556844734);
        }
        // A null path becomes empty, so the joins below use only the file name.
        if (path == null)
        {
            path = string.Empty;
        }
        try
        {
            // The checked path is used both in the connection string and in the existence test, so
            // the two always refer to the same file.
            path = this.CheckPath(path);
            this.connectionString = StringDecoder.GetString(-556844692) + path + fileName + StringDecoder.GetString(-556843368);
            // Whether to create or to open depends only on whether the file exists at this moment.
            if (!File.Exists(path + fileName))
            {
                this.CreateDatabase();
            }
            else
            {
                this.OpenDatabase();
            }
        }
        catch (Exception exception)
        {
            // A failure in checking the path, creating or opening is logged with its message and
            // then raised again, so no half-built object reaches the caller.
            this.LogError(StringDecoder.GetString(-556843387), exception.Message);
            throw exception;
        }
    }

    /// <summary>
    /// Disposes table2 to table6 and table9 and clears each reference; the null checks keep a
    /// cleared field from causing a failure here.
    /// </summary>
    ~SqliteStore()
    {
        if (this.table2 != null)
        {
            this.table2.Dispose();
        }
        this.table2 = null;
        if (this.table3 != null)
        {
            this.table3.Dispose();
        }
        this.table3 = null;
        if (this.table4 != null)
        {
            this.table4.Dispose();
        }
        this.table4 = null;
        if (this.table5 != null)
        {
            this.table5.Dispose();
        }
        this.table5 = null;
        if (this.table6 != null)
        {
            this.table6.Dispose();
        }
        this.table6 = null;
        if (this.table9 != null)
        {
            this.table9.Dispose();
        }
        this.table9 = null;
    }
}
