// Stand-in for the Oracle driver and its database server together: the program's SQL runs as given
// on the SQLite database file that the connection string's Data Source names, through
// Microsoft.Data.Sqlite. User ID and Password are taken and not checked, since SQLite has no logins.
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection
    {
        private readonly SqliteConnection connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder oracleSettings = new DbConnectionStringBuilder();
            oracleSettings.ConnectionString = connectionString;
            SqliteConnectionStringBuilder sqliteSettings = new SqliteConnectionStringBuilder();
            sqliteSettings.DataSource = oracleSettings["Data Source"].ToString();
            // A data source that names no database fails on Open, as on Oracle, instead of
            // creating the file.
            sqliteSettings.Mode = SqliteOpenMode.ReadWrite;
            connection = new SqliteConnection(sqliteSettings.ToString());
        }

        public void Open()
        {
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(connection.CreateCommand());
        }
    }

    public class OracleCommand : IDisposable
    {
        private readonly SqliteCommand command;

        internal OracleCommand(SqliteCommand command)
        {
            this.command = command;
        }

        public string CommandText
        {
            set
            {
                command.CommandText = value;
            }
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(command.ExecuteReader());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class OracleDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal OracleDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string columnName]
        {
            get
            {
                return reader[columnName];
            }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public void Close()
        {
            reader.Close();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
