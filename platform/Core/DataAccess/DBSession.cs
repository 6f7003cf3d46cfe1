/*
 * Wraps one SQLite connection that stays open for the session's whole life. The constructor opens
 * it and runs the embedded Schema.sql before any other call can be made. The three Execute methods
 * each build a short-lived command through CreateCommand, which binds values by position. Dispose
 * closes the connection.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using TrackIt.Core.Credential;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// An open connection to the product's SQLite database, with the credentials of the user it
    /// works for. Opening applies Schema.sql, so a new file gets the tables and the seed rows.
    /// Values are always passed as parameters: @p0, @p1, ... in the order given.
    /// </summary>
    public class DBSession : IDisposable
    {
        private readonly SqliteConnection _connection;

        public DBSession(string databaseFile, SecurityCredentials credentials)
        {
            Credentials = credentials;
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString());
            _connection.Open();
            // If the assembly has no resource by this name, the stream is null and the
            // StreamReader constructor throws, so the session is never created.
            using (StreamReader reader = new StreamReader(typeof(DBSession).Assembly.GetManifestResourceStream("Schema.sql")))
            {
                // The script runs on every construction, against existing files as well as new
                // ones; Microsoft.Data.Sqlite runs each statement in the text in turn.
                ExecuteNonQuery(reader.ReadToEnd());
            }
        }

        public SecurityCredentials Credentials { get; private set; }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Yields the first column of the first row returned, or null when no row comes back;
        /// SQLite integers arrive boxed as long, hence the callers' (int)(long) casts.
        /// </summary>
        public object ExecuteScalar(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        public DataTable ExecuteDataTable(string sql, params object[] values)
        {
            DataTable table = new DataTable();
            using (SqliteCommand command = CreateCommand(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Columns are typed object, so cells keep the provider's own types (long,
                    // string, double, DBNull) for DataRowReader to convert.
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                // Rows.Add builds a new row from the array's values, so one buffer serves every
                // row; an empty result gives the columns with no rows.
                object[] row = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private SqliteCommand CreateCommand(string sql, object[] values)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // Names follow position: values (5, null) bind @p0 = 5 and @p1 = DBNull, which is
                // SQL NULL.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }
    }
}
