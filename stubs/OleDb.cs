// Stand-in for the Jet OLE DB provider, which Mono lacks ("OleDb is not implemented").
// Compiled only off Windows; it holds just the members Program.cs calls and hands the SQL
// on to SQLite through Mono.Data.Sqlite, so the Data Source file is an SQLite database.
// The isolation level and the database password have no SQLite counterpart and stay unused.
// SQLite's errors reach the caller as OleDbException, as Jet's do.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return ContainsKey("Data Source") ? (string)this["Data Source"] : ""; }
            set { this["Data Source"] = value; }
        }

        public string Provider
        {
            get { return ContainsKey("Provider") ? (string)this["Provider"] : ""; }
            set { this["Provider"] = value; }
        }
    }

    public class OleDbConnection
    {
        private readonly SqliteConnection connection;

        public OleDbConnection(string connectionString)
        {
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            DataSource = builder.DataSource;

            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = DataSource;
            sqlite.FailIfMissing = true;
            connection = new SqliteConnection(sqlite.ToString());
        }

        public string DataSource { get; private set; }

        public ConnectionState State
        {
            get { return connection.State; }
        }

        /// <summary>
        /// Open the file; a missing file or one that is no database throws OleDbException, as Jet does
        /// </summary>
        public void Open()
        {
            try
            {
                connection.Open();
            }
            catch (SqliteException err)
            {
                throw new OleDbException(err.Message, err);
            }
        }

        public OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return new OleDbTransaction(this, connection.BeginTransaction());
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand((SqliteCommand)connection.CreateCommand());
        }

        public void Close()
        {
            connection.Close();
        }
    }

    public class OleDbTransaction
    {
        internal readonly SqliteTransaction Inner;

        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner)
        {
            Connection = connection;
            Inner = inner;
        }

        public OleDbConnection Connection { get; private set; }

        public void Commit()
        {
            try
            {
                Inner.Commit();
            }
            catch (SqliteException err)
            {
                throw new OleDbException(err.Message, err);
            }
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class OleDbCommand
    {
        private readonly SqliteCommand command;
        private OleDbTransaction transaction;

        internal OleDbCommand(SqliteCommand command)
        {
            this.command = command;
            Parameters = new OleDbParameterCollection(command.Parameters);
        }

        public OleDbTransaction Transaction
        {
            get { return transaction; }
            set
            {
                transaction = value;
                command.Transaction = value == null ? null : value.Inner;
            }
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public CommandType CommandType
        {
            get { return command.CommandType; }
            set { command.CommandType = value; }
        }

        public OleDbParameterCollection Parameters { get; private set; }

        /// <summary>
        /// Jet gives COUNT(*) as Int32, SQLite as Int64: an Int64 is handed on as Int32
        /// </summary>
        public object ExecuteScalar()
        {
            object result;
            try
            {
                result = command.ExecuteScalar();
            }
            catch (SqliteException err)
            {
                throw new OleDbException(err.Message, err);
            }
            if (result is long)
            {
                return Convert.ToInt32(result);
            }
            return result;
        }

        public int ExecuteNonQuery()
        {
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (SqliteException err)
            {
                throw new OleDbException(err.Message, err);
            }
        }
    }

    public class OleDbParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal OleDbParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// OLE DB binds the ? placeholders by position: the name is not used, so the parameter is added unnamed
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            SqliteParameter parameter = new SqliteParameter();
            parameter.Value = value;
            parameters.Add(parameter);
        }
    }

    public class OleDbException : DbException
    {
        public OleDbException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
