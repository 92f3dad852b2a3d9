using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace fi.zenleren.EMVLumoUtil.Storage
{
    /// <summary>Maksupäätteen tietovarasto annetussa kansiossa.</summary>
    /// <remarks>
    /// One SQLite file, DataStorage.sqlite, in the folder: settings, the errors reported, the
    /// downloaded parameter files, the hotcard list, the messages of the transactions (kept until
    /// their batch is delivered), counters, split sales and the translation script's tables.
    /// </remarks>
    public class DataStorage
    {
        private readonly string m_ConnectionString;
        private DataTable m_SplitSale;

        private static readonly string[] Schema =
        {
            "CREATE TABLE IF NOT EXISTS settings (name TEXT PRIMARY KEY, value TEXT)",
            "CREATE TABLE IF NOT EXISTS errors (time TEXT, category TEXT, source TEXT, message TEXT)",
            "CREATE TABLE IF NOT EXISTS parameterstore (configfile TEXT, paramname TEXT, paramdate TEXT, paramdata BLOB, PRIMARY KEY (configfile, paramname))",
            "CREATE TABLE IF NOT EXISTS hotcards (pan TEXT PRIMARY KEY, code TEXT)",
            "CREATE TABLE IF NOT EXISTS messages (id INTEGER PRIMARY KEY AUTOINCREMENT, session TEXT, type TEXT, data TEXT, responsecode TEXT, salt INTEGER, payload TEXT, time TEXT, delivered INTEGER DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS counters (name TEXT PRIMARY KEY, value INTEGER)",
            "CREATE TABLE IF NOT EXISTS splitsale (id INTEGER PRIMARY KEY, amount INTEGER, cardreference TEXT, time TEXT)"
        };

        public DataStorage(string path)
        {
            path = path ?? string.Empty;
            if (path != string.Empty)
                Directory.CreateDirectory(path);
            m_ConnectionString = "Data Source=" + Path.Combine(path, "DataStorage.sqlite") + ";Version=3;";
            RunScript(Schema);
        }

        private SQLiteConnection Open()
        {
            SQLiteConnection connection = new SQLiteConnection(m_ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>Runs one statement with its values as @p0, @p1...; returns the rows it reads, if any.</summary>
        private DataTable Query(string sql, params object[] values)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                DataTable table = new DataTable();
                using (SQLiteDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }

        /// <summary>Runs each non-empty line as one SQL statement, in one transaction.</summary>
        public void RunScript(string[] lines)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                foreach (string line in lines)
                {
                    if (line.Trim() == string.Empty)
                        continue;
                    using (SQLiteCommand command = new SQLiteCommand(line, connection, transaction))
                        command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void ReceiveError(string category, string source, string message)
        {
            Query("INSERT INTO errors VALUES (@p0, @p1, @p2, @p3)", DateTime.Now.ToString("s"), category, source, message);
        }

        public bool GetSettingString(string key, ref string value)
        {
            DataTable table = Query("SELECT value FROM settings WHERE name = @p0", key);
            if (table.Rows.Count == 0)
                return false;
            value = table.Rows[0][0].ToString();
            return true;
        }

        public void SaveSettingString(string key, string value)
        {
            Query("INSERT OR REPLACE INTO settings VALUES (@p0, @p1)", key, value);
        }

        /// <summary>DateTime.MinValue when the file was never stored.</summary>
        public DateTime GetParameterStoreParamDate(string configFile, string paramName)
        {
            DataTable table = Query("SELECT paramdate FROM parameterstore WHERE configfile = @p0 AND paramname = @p1", configFile, paramName);
            return table.Rows.Count == 0 || table.Rows[0][0] is DBNull ? DateTime.MinValue : DateTime.Parse(table.Rows[0][0].ToString());
        }

        public void SetParameterStoreParamDate(DateTime date, string configFile, string paramName)
        {
            Query("INSERT OR IGNORE INTO parameterstore (configfile, paramname) VALUES (@p0, @p1)", configFile, paramName);
            Query("UPDATE parameterstore SET paramdate = @p0 WHERE configfile = @p1 AND paramname = @p2", date.ToString("s"), configFile, paramName);
        }

        /// <summary>Null when the file was never stored.</summary>
        public byte[] GetParameterStoreParamData(string configFile, string paramName)
        {
            DataTable table = Query("SELECT paramdata FROM parameterstore WHERE configfile = @p0 AND paramname = @p1", configFile, paramName);
            return table.Rows.Count == 0 ? null : table.Rows[0][0] as byte[];
        }

        /// <summary>Stores the file and dates it now.</summary>
        public void UpdateParameterStore(string configFile, string paramName, byte[] data)
        {
            Query("INSERT OR REPLACE INTO parameterstore VALUES (@p0, @p1, @p2, @p3)", configFile, paramName, DateTime.Now.ToString("s"), data);
        }

        /// <summary>
        /// Replaces the hotcard list. A line is a card number or the start of one, a space and the
        /// action code.
        /// </summary>
        public void SaveHotcardRows(string[] lines)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                new SQLiteCommand("DELETE FROM hotcards", connection, transaction).ExecuteNonQuery();
                foreach (string line in lines)
                {
                    string[] parts = line.Trim().Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        continue;
                    SQLiteCommand command = new SQLiteCommand("INSERT OR REPLACE INTO hotcards VALUES (@p0, @p1)", connection, transaction);
                    command.Parameters.AddWithValue("@p0", parts[0]);
                    command.Parameters.AddWithValue("@p1", parts[1].Trim());
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        /// <summary>The hotcard rows for the card: the card itself, or a range its number starts with.</summary>
        public DataTable GetHotcards(string pan)
        {
            return Query("SELECT pan, code FROM hotcards WHERE @p0 LIKE pan || '%' ORDER BY length(pan) DESC", pan);
        }

        /// <summary>Keeps the host's answer to a transaction's message (a hex message and its response code).</summary>
        public void SaveMessage(string sessionId, string messageType, string messageData, string responseCode)
        {
            Query("INSERT INTO messages (session, type, data, responsecode, time, delivered) VALUES (@p0, @p1, @p2, @p3, @p4, 1)", sessionId, messageType, messageData, responseCode, DateTime.Now.ToString("s"));
        }

        /// <summary>Keeps a message to send in the next batch, with its encrypted payload and salt.</summary>
        public bool SaveMessage(string sessionId, string messageType, string messageData, int salt, string payload)
        {
            Query("INSERT INTO messages (session, type, data, salt, payload, time) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", sessionId, messageType, messageData, salt, payload, DateTime.Now.ToString("s"));
            return true;
        }

        /// <summary>The messages not yet delivered in a batch, oldest first.</summary>
        public DataTable TransactionMessages()
        {
            return Query("SELECT id, data, payload, salt, time FROM messages WHERE delivered = 0 ORDER BY id");
        }

        public void SetSettlementRowStateDelivered(int rowId)
        {
            Query("UPDATE messages SET delivered = 1 WHERE id = @p0", rowId);
        }

        /// <summary>
        /// The stored batch messages of a session, as a cancellation needs them: approved when the
        /// host's answer to the session has response code 000.
        /// </summary>
        public DataTable TransactionMessageForCancellation(string sessionId)
        {
            return Query("SELECT CASE WHEN EXISTS (SELECT 1 FROM messages a WHERE a.session = m.session AND a.responsecode = '000') THEN 'Y' ELSE 'N' END AS bApproved, " +
                "m.data AS msgToHost, m.payload AS paymentstatus, m.salt AS PaymentStatusReason FROM messages m WHERE m.session = @p0 AND m.payload IS NOT NULL", sessionId);
        }

        /// <summary>The next value of the named counter, starting at 1.</summary>
        public int NewCounterValue(string counterName)
        {
            Query("INSERT OR IGNORE INTO counters VALUES (@p0, 0)", counterName);
            Query("UPDATE counters SET value = value + 1 WHERE name = @p0", counterName);
            return Convert.ToInt32(Query("SELECT value FROM counters WHERE name = @p0", counterName).Rows[0][0]);
        }

        /// <summary>The split sales; SaveSplitSale writes this same table back.</summary>
        public DataTable GetSplitSale()
        {
            m_SplitSale = Query("SELECT id, amount, cardreference, time FROM splitsale ORDER BY id");
            return m_SplitSale;
        }

        public void SaveSplitSale()
        {
            if (m_SplitSale == null)
                return;
            Query("DELETE FROM splitsale");
            foreach (DataRow row in m_SplitSale.Rows)
                if (row.RowState != DataRowState.Deleted)
                    Query("INSERT INTO splitsale VALUES (@p0, @p1, @p2, @p3)", row["id"], row["amount"], row["cardreference"], row["time"].ToString());
        }
    }
}
