// Stand-in for SQL Server and its client System.Data.SqlClient: each database is a SQLite file in the folder that Data Source names, and the T-SQL sent is run on SQLite.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
	public sealed class SqlException : DbException
	{
		internal SqlException(string message, Exception innerException = null, int number = 0) : base(message, innerException)
		{
			// SQL Server's client gives every SqlException this code.
			HResult = -2146232060;
			Number = number;
		}

		/// <summary>
		/// SQL Server's number for the error: 208 for an unknown table, 911 for an unknown database, 0 for the others here.
		/// </summary>
		public int Number { get; private set; }

		/// <summary>
		/// Runs an action and hands out what fails in SQLite or in the files as a SqlException.
		/// </summary>
		internal static T Wrap<T>(Func<T> action)
		{
			try
			{
				return action();
			}
			catch (Exception e) when (!(e is SqlException) && !(e is InvalidOperationException))
			{
				throw new SqlException(e.Message, e, e.Message.Contains("no such table") ? 208 : 0);
			}
		}

		internal static void Wrap(Action action)
		{
			Wrap(() => { action(); return 0; });
		}
	}

	/// <summary>
	/// A connection to the server folder: it is on one database's file at a time, master without an Initial Catalog.
	/// </summary>
	public sealed class SqlConnection
	{
		private const string Identifier = @"(\[(?:[^\]]|\]\])+\]|\w+)";
		private readonly string m_folder;
		private readonly string m_initialCatalog;
		private static readonly Text.Encoding s_codePage = Text.CodePagesEncodingProvider.Instance.GetEncoding(1252);
		private readonly HashSet<string> m_attached = new HashSet<string>();
		private SqliteConnection m_inner;
		internal SqliteTransaction m_transaction;

		public SqlConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			object value;
			m_folder = builder.TryGetValue("Data Source", out value) ? value.ToString() : "";
			m_initialCatalog = builder.TryGetValue("Initial Catalog", out value) ? value.ToString() : "";
		}

		public ConnectionState State
		{
			get { return m_inner == null ? ConnectionState.Closed : ConnectionState.Open; }
		}

		public void Open()
		{
			// The folder is the server, relative to the current folder.
			if (!Directory.Exists(m_folder))
				throw new SqlException("A network-related error occurred while establishing a connection to SQL Server: the server '" + m_folder + "' was not found.");
			// Opening an open connection again replaces the inner connection in this stub, where
			// SqlClient throws InvalidOperationException.
			SqlException.Wrap(() => Use(m_initialCatalog == "" ? "master" : m_initialCatalog));
		}

		public void Close()
		{
			m_transaction = null;
			m_attached.Clear();
			if (m_inner != null)
				m_inner.Dispose();
			m_inner = null;
		}

		/// <summary>
		/// The transaction name is ignored in this stub, whereas SqlClient gives the transaction
		/// that name.
		/// </summary>
		public SqlTransaction BeginTransaction(string transactionName)
		{
			CheckOpen();
			m_transaction = SqlException.Wrap(() => m_inner.BeginTransaction());
			return new SqlTransaction(this, m_transaction);
		}

		/// <summary>
		/// A command or transaction on a connection that isn't open fails as in SqlClient.
		/// </summary>
		internal void CheckOpen()
		{
			if (m_inner == null)
				throw new InvalidOperationException("The operation requires an open connection; the connection's current state is closed.");
		}

		internal SqliteCommand Command(string sql)
		{
			CheckOpen();
			SqliteCommand command = m_inner.CreateCommand();
			command.CommandText = sql;
			command.Transaction = m_transaction;
			return command;
		}

		/// <summary>
		/// Carries out the statements that are about databases rather than tables; false for any other.
		/// </summary>
		internal bool CarryOut(string sql)
		{
			Match match = Regex.Match(sql, @"^\s*use\s+" + Identifier + @"\s*;?\s*$", RegexOptions.IgnoreCase);
			if (match.Success)
			{
				Use(Unquote(match.Groups[1].Value));
				return true;
			}
			match = Regex.Match(sql, @"^\s*create\s+database\s+" + Identifier, RegexOptions.IgnoreCase);
			if (match.Success)
			{
				string file = DatabaseFile(Unquote(match.Groups[1].Value));
				if (File.Exists(file))
					throw new SqlException("Database '" + Unquote(match.Groups[1].Value) + "' already exists. Choose a different database name.");
				File.Create(file).Dispose();
				return true;
			}
			match = Regex.Match(sql, @"^\s*drop\s+database\s+" + Identifier + @"\s*;?\s*$", RegexOptions.IgnoreCase);
			if (match.Success)
			{
				string name = Unquote(match.Groups[1].Value);
				if (!File.Exists(DatabaseFile(name)))
					throw new SqlException("Cannot drop the database '" + name + "', because it does not exist.");
				if (m_attached.Remove(name.ToLowerInvariant()))
					Command("DETACH DATABASE " + Quote(name)).ExecuteNonQuery();
				File.Delete(DatabaseFile(name));
				return true;
			}
			// SQLite takes explicit values for an identity column at any time.
			return Regex.IsMatch(sql, @"^\s*set\s+identity_insert\s", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Rewrites the T-SQL that SQLite doesn't take; string literals keep their text, as SQL Server stores it.
		/// </summary>
		internal string Rewrite(string sql)
		{
			string[] parts = Regex.Split(sql, "('(?:[^']|'')*')");
			for (int i = 0; i < parts.Length; i += 2)
			{
				parts[i] = Regex.Replace(parts[i], Identifier + @"\s*\.\s*dbo\s*\.", m => Attach(Unquote(m.Groups[1].Value)) + ".", RegexOptions.IgnoreCase);
				if (i + 1 < parts.Length)
				{
					// A literal without N is varchar, in the code page of the databases' Latin collation.
					string unicode = Regex.Replace(parts[i], @"(?<![\w\]])[Nn]$", "");
					if (unicode == parts[i])
						parts[i + 1] = s_codePage.GetString(s_codePage.GetBytes(parts[i + 1]));
					parts[i] = unicode;
				}
			}
			sql = string.Concat(parts);
			sql = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			sql = Regex.Replace(sql, @"\bint\s+primary\s+key\s+identity\s*\(\s*1\s*,\s*1\s*\)", "integer primary key autoincrement", RegexOptions.IgnoreCase);
			Match match = Regex.Match(sql, @"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (match.Success)
			{
				sql = "";
				foreach (string column in Regex.Split(match.Groups[2].Value, @",(?![^(]*\))"))
					sql += "ALTER TABLE " + match.Groups[1].Value + " ADD COLUMN " + column + ";";
			}
			return sql;
		}

		/// <summary>
		/// A datetime is kept as T-SQL's number for it: days since 1900-01-01.
		/// </summary>
		internal static object ToSqlite(object value)
		{
			if (value is DateTime)
				return ((DateTime)value).ToOADate() - 2;
			return value ?? DBNull.Value;
		}

		private void Use(string name)
		{
			string file = DatabaseFile(name);
			bool master = name.Equals("master", StringComparison.OrdinalIgnoreCase);
			if (!master && !File.Exists(file))
				throw new SqlException("Cannot open database \"" + name + "\". The database does not exist.");
			bool newMaster = master && !File.Exists(file);
			SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
			builder.DataSource = file;
			builder.Pooling = false;
			SqliteConnection connection = new SqliteConnection(builder.ToString());
			connection.Open();
			if (newMaster)
			{
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = "CREATE TABLE sysfiles (fileid int, name nvarchar(128), filename nvarchar(260)); " +
					"INSERT INTO sysfiles (fileid, name, filename) VALUES (1, @dataName, @dataFile), (2, @logName, @logFile)";
				command.Parameters.AddWithValue("@dataName", "master");
				command.Parameters.AddWithValue("@dataFile", file);
				command.Parameters.AddWithValue("@logName", "mastlog");
				command.Parameters.AddWithValue("@logFile", Path.Combine(Path.GetDirectoryName(file), "mastlog.ldf"));
				command.ExecuteNonQuery();
			}
			Close();
			m_inner = connection;
		}

		private string Attach(string name)
		{
			if (!m_attached.Contains(name.ToLowerInvariant()))
			{
				if (!File.Exists(DatabaseFile(name)))
					throw new SqlException("Database '" + name + "' does not exist. Make sure that the name is entered correctly.", null, 911);
				SqliteCommand command = Command("ATTACH DATABASE @file AS " + Quote(name));
				command.Parameters.AddWithValue("@file", DatabaseFile(name));
				command.ExecuteNonQuery();
				m_attached.Add(name.ToLowerInvariant());
			}
			return Quote(name);
		}

		private string DatabaseFile(string name)
		{
			return Path.Combine(Path.GetFullPath(m_folder), name.ToLowerInvariant() + ".sqlite");
		}

		private static string Unquote(string identifier)
		{
			return identifier.StartsWith("[") ? identifier.Substring(1, identifier.Length - 2).Replace("]]", "]") : identifier;
		}

		private static string Quote(string name)
		{
			return "[" + name.ToLowerInvariant().Replace("]", "]]") + "]";
		}
	}

	public sealed class SqlTransaction
	{
		private readonly SqlConnection m_connection;
		private readonly SqliteTransaction m_transaction;

		internal SqlTransaction(SqlConnection connection, SqliteTransaction transaction)
		{
			m_connection = connection;
			m_transaction = transaction;
		}

		public void Commit()
		{
			SqlException.Wrap(() => { m_transaction.Commit(); End(); });
		}

		public void Rollback()
		{
			SqlException.Wrap(() => { m_transaction.Rollback(); End(); });
		}

		private void End()
		{
			if (m_connection.m_transaction == m_transaction)
				m_connection.m_transaction = null;
		}
	}

	public sealed class SqlParameterCollection
	{
		internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

		/// <summary>
		/// In this stub a second value under the same name replaces the first and nothing is
		/// returned, whereas SqlClient's AddWithValue returns the SqlParameter it adds.
		/// </summary>
		public void AddWithValue(string parameterName, object value)
		{
			m_values[parameterName] = value;
		}
	}

	public sealed class SqlCommand
	{
		private readonly SqlConnection m_connection;

		public SqlCommand(string commandText, SqlConnection connection) : this(commandText, connection, null)
		{
		}

		/// <summary>
		/// The connection knows its open transaction, so the one given needs no keeping.
		/// </summary>
		public SqlCommand(string commandText, SqlConnection connection, SqlTransaction transaction)
		{
			CommandText = commandText;
			CommandTimeout = 30;
			Parameters = new SqlParameterCollection();
			// The transaction argument is dropped, and every command runs in the connection's open
			// transaction. SqlClient instead throws InvalidOperationException when a command on a
			// connection with a pending local transaction has not been given that transaction.
			m_connection = connection;
		}

		public string CommandText { get; set; }

		public int CommandTimeout { get; set; }

		public SqlParameterCollection Parameters { get; private set; }

		public int ExecuteNonQuery()
		{
			return SqlException.Wrap(() =>
			{
				m_connection.CheckOpen();
				if (m_connection.CarryOut(CommandText))
					return -1;
				using (SqliteCommand command = Prepare())
					return command.ExecuteNonQuery();
			});
		}

		public object ExecuteScalar()
		{
			SqlDataReader reader = ExecuteReader();
			try
			{
				return reader.Read() ? reader[0] : null;
			}
			finally
			{
				reader.Close();
			}
		}

		public SqlDataReader ExecuteReader()
		{
			return SqlException.Wrap(() => new SqlDataReader(Prepare()));
		}

		private SqliteCommand Prepare()
		{
			SqliteCommand command;
			Match match = Regex.Match(CommandText, @"^\s*EXEC\s+sp_(tables|columns)\s+@table_name\s*=\s*'((?:[^']|'')*)'(?:\s*,\s*@column_name\s*=\s*'((?:[^']|'')*)')?\s*$", RegexOptions.IgnoreCase);
			if (match.Success && match.Groups[1].Value.ToLowerInvariant() == "tables")
			{
				command = m_connection.Command("SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = @type AND name = @table COLLATE NOCASE");
				command.Parameters.AddWithValue("@type", "table");
			}
			else if (match.Success)
			{
				command = m_connection.Command("SELECT name AS COLUMN_NAME FROM pragma_table_info(@table) WHERE name = @column COLLATE NOCASE");
				command.Parameters.AddWithValue("@column", match.Groups[3].Value.Replace("''", "'"));
			}
			else
				command = m_connection.Command(m_connection.Rewrite(CommandText));
			if (match.Success)
				command.Parameters.AddWithValue("@table", match.Groups[2].Value.Replace("''", "'"));
			foreach (KeyValuePair<string, object> parameter in Parameters.m_values)
				command.Parameters.AddWithValue(parameter.Key, SqlConnection.ToSqlite(parameter.Value));
			command.CommandTimeout = CommandTimeout;
			return command;
		}
	}

	public sealed class SqlDataReader
	{
		private readonly SqliteCommand m_command;
		private readonly SqliteDataReader m_reader;

		internal SqlDataReader(SqliteCommand command)
		{
			m_command = command;
			m_reader = command.ExecuteReader();
		}

		public int FieldCount
		{
			get { return m_reader.FieldCount; }
		}

		public bool IsClosed
		{
			get { return m_reader.IsClosed; }
		}

		public object this[int i]
		{
			get { return GetValue(i); }
		}

		public bool Read()
		{
			return SqlException.Wrap(() => m_reader.Read());
		}

		public string GetName(int i)
		{
			return m_reader.GetName(i);
		}

		/// <summary>
		/// Follows the column's declared type, as SQL Server's columns have one; an expression's integer is an int.
		/// </summary>
		public Type GetFieldType(int i)
		{
			string declared = m_reader.GetDataTypeName(i).ToLowerInvariant();
			if (declared.Contains("int"))
				return typeof(int);
			if (declared.Contains("date"))
				return typeof(DateTime);
			if (declared.Contains("char") || declared.Contains("text"))
				return typeof(string);
			Type type = m_reader.GetFieldType(i);
			return type == typeof(long) ? typeof(int) : type;
		}

		public int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
				values[i] = GetValue(i);
			return count;
		}

		public void Close()
		{
			m_reader.Dispose();
			m_command.Dispose();
		}

		private object GetValue(int i)
		{
			if (m_reader.IsDBNull(i))
				return DBNull.Value;
			Type type = GetFieldType(i);
			if (type == typeof(DateTime))
				return DateTime.FromOADate(Convert.ToDouble(m_reader.GetValue(i), CultureInfo.InvariantCulture) + 2);
			return Convert.ChangeType(m_reader.GetValue(i), type, CultureInfo.InvariantCulture);
		}
	}

	public enum SqlBulkCopyOptions
	{
		Default
	}

	/// <summary>
	/// Copies rows into the destination table by column position; the destination gives the identity column its values.
	/// </summary>
	public sealed class SqlBulkCopy : IDisposable
	{
		private readonly SqlConnection m_connection;

		public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction externalTransaction)
		{
			// Both copyOptions and externalTransaction are ignored; the inserts run in whatever
			// transaction the connection has open.
			m_connection = connection;
		}

		public string DestinationTableName { get; set; }

		public void WriteToServer(SqlDataReader reader)
		{
			SqlException.Wrap(() =>
			{
				List<int> positions = new List<int>();
				List<string> columns = new List<string>();
				using (SqliteCommand command = m_connection.Command("SELECT name, type, pk FROM pragma_table_info(@table)"))
				{
					command.Parameters.AddWithValue("@table", DestinationTableName);
					using (SqliteDataReader destination = command.ExecuteReader())
						for (int i = 0; destination.Read() && i < reader.FieldCount; i++)
							if (!(destination.GetString(1).ToLowerInvariant() == "integer" && destination.GetInt32(2) == 1))
							{
								positions.Add(i);
								columns.Add("[" + destination.GetString(0).Replace("]", "]]") + "]");
							}
				}
				string sql = string.Format("INSERT INTO [{0}] ({1}) VALUES (@p{2})", DestinationTableName.Replace("]", "]]"),
					string.Join(", ", columns), string.Join(", @p", positions));
				using (SqliteCommand insert = m_connection.Command(sql))
				{
					foreach (int i in positions)
						insert.Parameters.AddWithValue("@p" + i, DBNull.Value);
					while (reader.Read())
					{
						foreach (int i in positions)
							insert.Parameters["@p" + i].Value = SqlConnection.ToSqlite(reader[i]);
						insert.ExecuteNonQuery();
					}
				}
			});
		}

		public void Dispose()
		{
		}
	}
}
