using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace PGSql
{
	/// <summary>
	/// A PostgreSQL connection for the application's IDbConnection callers, on top of Npgsql. The
	/// connection settings come from the CCRSAppServer section of the exe config (keys dbhost,
	/// dbport, dbname, dbuser, dbpassword); a missing key takes the value shipped in App.config.
	/// The connection may be opened again after Close. It carries one open reader at a time, and
	/// closing a reader leaves it open. Every error the server reports comes out as a
	/// DataException in libpq's form (see PGDBError).
	/// </summary>
	public class PGDBConn : IDbConnection
	{
		private const string cConfigSection = "CCRSAppServer";
		private const string cDefaultHost = "127.0.0.1";
		private const string cDefaultPort = "5432";
		private const string cDefaultDatabase = "ccrs";
		private const string cDefaultUser = "postgres";

		private readonly NpgsqlConnection m_conn;

		/// <summary>
		/// The new connection is not open.
		/// </summary>
		public PGDBConn()
		{
			m_conn = new NpgsqlConnection(ConfiguredConnectionString());
		}

		internal NpgsqlConnection NpgsqlConnection
		{
			get { return m_conn; }
		}

		private static string ConfiguredConnectionString()
		{
			NameValueCollection config = (NameValueCollection)ConfigurationSettings.GetConfig(cConfigSection);
			NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
			builder.Host = Setting(config, "dbhost", cDefaultHost);
			builder.Port = Convert.ToInt32(Setting(config, "dbport", cDefaultPort));
			builder.Database = Setting(config, "dbname", cDefaultDatabase);
			builder.Username = Setting(config, "dbuser", cDefaultUser);
			string password = Setting(config, "dbpassword", "");
			if (password.Length > 0)
				builder.Password = password;
			return builder.ConnectionString;
		}

		private static string Setting(NameValueCollection config, string key, string defaultValue)
		{
			string value = (config == null) ? null : config.Get(key);
			return (value == null || value.Trim().Length == 0) ? defaultValue : value.Trim();
		}

		public string ConnectionString
		{
			get { return m_conn.ConnectionString; }
			set { m_conn.ConnectionString = value; }
		}

		public int ConnectionTimeout
		{
			get { return m_conn.ConnectionTimeout; }
		}

		public string Database
		{
			get { return m_conn.Database; }
		}

		public ConnectionState State
		{
			get { return m_conn.State; }
		}

		public void Open()
		{
			try
			{
				m_conn.Open();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Close()
		{
			m_conn.Close();
		}

		public void ChangeDatabase(string databaseName)
		{
			try
			{
				m_conn.ChangeDatabase(databaseName);
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public IDbTransaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.Unspecified);
		}

		public IDbTransaction BeginTransaction(IsolationLevel il)
		{
			try
			{
				return new PGDBTransaction(this, m_conn.BeginTransaction(il));
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public IDbCommand CreateCommand()
		{
			return new PGDBCommand(this);
		}

		public void Dispose()
		{
			m_conn.Dispose();
		}
	}

	/// <summary>
	/// A parameter whose type is set explicitly. Added to a PGDBCommand, a DbType.Guid value goes
	/// to the server as bytea and a null value as NULL.
	/// </summary>
	public class PGDBParameter : NpgsqlParameter
	{
		public PGDBParameter(string name, DbType type) : base(name, type)
		{
		}
	}

	/// <summary>
	/// The command of a PGDBConn. Each execution binds the current text and parameters:
	/// - Text: a parameter named NAME, @NAME or :NAME fills the placeholders :NAME and @NAME.
	/// - StoredProcedure: CommandText names a function, called as "select * from NAME(...)" with
	///   the parameters by position in the order added; their names are not used, as the server's
	///   functions take unnamed arguments.
	/// A Guid value (DbType.Guid) is sent as bytea, its 16 bytes from Guid.ToByteArray(), which is
	/// how every guid column stores it; a null value is sent as NULL.
	/// </summary>
	public class PGDBCommand : IDbCommand
	{
		private PGDBConn m_connection;
		private PGDBTransaction m_transaction;
		private readonly NpgsqlCommand m_cmd = new NpgsqlCommand();
		private readonly PGDBParameterCollection m_parameters = new PGDBParameterCollection();
		private string m_commandText = "";
		private CommandType m_commandType = CommandType.Text;

		internal PGDBCommand(PGDBConn connection)
		{
			m_connection = connection;
		}

		public IDbConnection Connection
		{
			get { return m_connection; }
			set { m_connection = (PGDBConn)value; }
		}

		public IDbTransaction Transaction
		{
			get { return m_transaction; }
			set { m_transaction = (PGDBTransaction)value; }
		}

		public string CommandText
		{
			get { return m_commandText; }
			set { m_commandText = (value == null) ? "" : value; }
		}

		public CommandType CommandType
		{
			get { return m_commandType; }
			set
			{
				if (value != CommandType.Text && value != CommandType.StoredProcedure)
					throw new ArgumentException("Only Text and StoredProcedure commands are supported", "value");
				m_commandType = value;
			}
		}

		public int CommandTimeout
		{
			get { return m_cmd.CommandTimeout; }
			set { m_cmd.CommandTimeout = value; }
		}

		public IDataParameterCollection Parameters
		{
			get { return m_parameters; }
		}

		public UpdateRowSource UpdatedRowSource
		{
			get { return m_cmd.UpdatedRowSource; }
			set { m_cmd.UpdatedRowSource = value; }
		}

		public IDbDataParameter CreateParameter()
		{
			return new NpgsqlParameter();
		}

		/// <summary>
		/// The rows of every statement, as libpq counts them: a SELECT counts the rows it returned.
		/// </summary>
		public int ExecuteNonQuery()
		{
			try
			{
				NpgsqlCommand cmd = Bind();
				cmd.ExecuteNonQuery();
				int rows = 0;
				foreach (NpgsqlStatement statement in cmd.Statements)
					rows += (int)statement.Rows;
				return rows;
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public IDataReader ExecuteReader()
		{
			return ExecuteReader(CommandBehavior.Default);
		}

		public IDataReader ExecuteReader(CommandBehavior behavior)
		{
			try
			{
				return new PGDBDataReader(Bind().ExecuteReader(behavior));
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public object ExecuteScalar()
		{
			try
			{
				return Bind().ExecuteScalar();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Prepare()
		{
			try
			{
				Bind().Prepare();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Cancel()
		{
			m_cmd.Cancel();
		}

		public void Dispose()
		{
			m_cmd.Dispose();
		}

		/// <summary>
		/// Loads the Npgsql command with this command's connection, transaction, text and
		/// parameters. The callers' parameter objects are copied, never changed.
		/// </summary>
		private NpgsqlCommand Bind()
		{
			m_cmd.Connection = m_connection.NpgsqlConnection;
			m_cmd.Transaction = (m_transaction == null) ? null : m_transaction.NpgsqlTransaction;
			m_cmd.Parameters.Clear();
			m_cmd.CommandType = CommandType.Text;

			if (m_commandType == CommandType.StoredProcedure)
			{
				StringBuilder sql = new StringBuilder("select * from ");
				sql.Append(m_commandText).Append('(');
				for (int i = 0; i < m_parameters.Count; i++)
				{
					string name = "p" + (i + 1).ToString();
					if (i > 0)
						sql.Append(", ");
					sql.Append(':').Append(name);
					m_cmd.Parameters.Add(ToNpgsqlParameter((IDataParameter)m_parameters[i], name));
				}
				sql.Append(')');
				m_cmd.CommandText = sql.ToString();
			}
			else
			{
				foreach (IDataParameter p in m_parameters)
				{
					string name = (p.ParameterName == null) ? "" : p.ParameterName.TrimStart('@', ':');
					m_cmd.Parameters.Add(ToNpgsqlParameter(p, name));
				}
				m_cmd.CommandText = m_commandText;
			}
			return m_cmd;
		}

		private static NpgsqlParameter ToNpgsqlParameter(IDataParameter p, string name)
		{
			NpgsqlParameter np;
			if (p is NpgsqlParameter)
			{
				np = ((NpgsqlParameter)p).Clone();
			}
			else
			{
				np = new NpgsqlParameter();
				np.DbType = p.DbType;
			}
			np.ParameterName = name;
			np.Direction = ParameterDirection.Input;

			object value = (p.Value == null) ? DBNull.Value : p.Value;
			if (p.DbType == DbType.Guid || value is Guid)
			{
				np.NpgsqlDbType = NpgsqlDbType.Bytea;
				if (value is Guid)
					value = ((Guid)value).ToByteArray();
			}
			np.Value = value;
			return np;
		}
	}

	/// <summary>
	/// The parameters of a PGDBCommand, in the order added. Any IDataParameter is accepted.
	/// </summary>
	public class PGDBParameterCollection : ArrayList, IDataParameterCollection
	{
		public override int Add(object value)
		{
			return base.Add((IDataParameter)value);
		}

		public object this[string parameterName]
		{
			get { return this[IndexOfExisting(parameterName)]; }
			set { this[IndexOfExisting(parameterName)] = (IDataParameter)value; }
		}

		public bool Contains(string parameterName)
		{
			return IndexOf(parameterName) >= 0;
		}

		public int IndexOf(string parameterName)
		{
			for (int i = 0; i < Count; i++)
			{
				if (((IDataParameter)this[i]).ParameterName == parameterName)
					return i;
			}
			return -1;
		}

		public void RemoveAt(string parameterName)
		{
			RemoveAt(IndexOfExisting(parameterName));
		}

		private int IndexOfExisting(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
				throw new IndexOutOfRangeException("No parameter named " + parameterName);
			return index;
		}
	}

	/// <summary>
	/// A forward-only reader over one command's results. A server error met while reading, as
	/// when a later row fails, comes out as a DataException like the command's own errors.
	/// Closing it leaves the connection open.
	/// </summary>
	public class PGDBDataReader : IDataReader
	{
		private readonly NpgsqlDataReader m_reader;

		internal PGDBDataReader(NpgsqlDataReader reader)
		{
			m_reader = reader;
		}

		public bool Read()
		{
			try
			{
				return m_reader.Read();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public bool NextResult()
		{
			try
			{
				return m_reader.NextResult();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Close()
		{
			try
			{
				m_reader.Close();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Dispose()
		{
			Close();
		}

		public int Depth { get { return m_reader.Depth; } }
		public bool IsClosed { get { return m_reader.IsClosed; } }
		public int RecordsAffected { get { return m_reader.RecordsAffected; } }
		public int FieldCount { get { return m_reader.FieldCount; } }
		public object this[int i] { get { return m_reader[i]; } }
		public object this[string name] { get { return m_reader[name]; } }

		public DataTable GetSchemaTable() { return m_reader.GetSchemaTable(); }
		public bool IsDBNull(int i) { return m_reader.IsDBNull(i); }
		public string GetName(int i) { return m_reader.GetName(i); }
		public int GetOrdinal(string name) { return m_reader.GetOrdinal(name); }
		public string GetDataTypeName(int i) { return m_reader.GetDataTypeName(i); }
		public Type GetFieldType(int i) { return m_reader.GetFieldType(i); }
		public object GetValue(int i) { return m_reader.GetValue(i); }
		public int GetValues(object[] values) { return m_reader.GetValues(values); }
		public bool GetBoolean(int i) { return m_reader.GetBoolean(i); }
		public byte GetByte(int i) { return m_reader.GetByte(i); }
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return m_reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
		public char GetChar(int i) { return m_reader.GetChar(i); }
		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return m_reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
		public Guid GetGuid(int i) { return m_reader.GetGuid(i); }
		public short GetInt16(int i) { return m_reader.GetInt16(i); }
		public int GetInt32(int i) { return m_reader.GetInt32(i); }
		public long GetInt64(int i) { return m_reader.GetInt64(i); }
		public float GetFloat(int i) { return m_reader.GetFloat(i); }
		public double GetDouble(int i) { return m_reader.GetDouble(i); }
		public string GetString(int i) { return m_reader.GetString(i); }
		public decimal GetDecimal(int i) { return m_reader.GetDecimal(i); }
		public DateTime GetDateTime(int i) { return m_reader.GetDateTime(i); }
		public IDataReader GetData(int i) { return m_reader.GetData(i); }
	}

	/// <summary>
	/// A transaction of a PGDBConn. Commands of that connection run inside it until Commit or
	/// Rollback, whether or not their Transaction is set.
	/// </summary>
	public class PGDBTransaction : IDbTransaction
	{
		private readonly PGDBConn m_connection;
		private readonly NpgsqlTransaction m_tran;

		internal PGDBTransaction(PGDBConn connection, NpgsqlTransaction tran)
		{
			m_connection = connection;
			m_tran = tran;
		}

		internal NpgsqlTransaction NpgsqlTransaction
		{
			get { return m_tran; }
		}

		public IDbConnection Connection
		{
			get { return m_connection; }
		}

		public IsolationLevel IsolationLevel
		{
			get { return m_tran.IsolationLevel; }
		}

		public void Commit()
		{
			try
			{
				m_tran.Commit();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Rollback()
		{
			try
			{
				m_tran.Rollback();
			}
			catch (PostgresException e)
			{
				throw PGDBError.ToDataException(e);
			}
		}

		public void Dispose()
		{
			m_tran.Dispose();
		}
	}

	/// <summary>
	/// The callers catch DataException and read its Message as libpq words it: severity, a colon,
	/// two spaces, the message, then an optional DETAIL line. Statement errors, RAISE EXCEPTION
	/// included, have severity ERROR, so a duplicate key reads "ERROR:  duplicate key value
	/// violates unique constraint ...". The server's exception is kept as InnerException.
	/// </summary>
	internal class PGDBError
	{
		internal static DataException ToDataException(PostgresException e)
		{
			string severity = (e.InvariantSeverity != null) ? e.InvariantSeverity : e.Severity;
			string message = severity + ":  " + e.MessageText;
			if (e.Detail != null && e.Detail.Length > 0)
				message += "\nDETAIL:  " + e.Detail;
			return new DataException(message, e);
		}
	}
}
