// Stand-in for the OLE DB provider classes (System.Data.OleDb) that every job talks to its database
// through. SQL Server and OLE DB can't be had here (Mono's own OleDb classes throw
// NotImplementedException), so these classes hand the SQL to SQLite through Mono.Data.Sqlite.
// Compiled into the service assembly, they take the place of System.Data's (warning CS0436).
// Only the members the service calls. OleDbType and OleDbException stay System.Data's.
// - Data Source names a folder (a relative one is taken from the application's base directory) and
//   Initial Catalog the database: the file <Data Source>/<Initial Catalog>.db. With no Initial
//   Catalog, Data Source is the file. Only an existing file opens, so a wrong server fails to open.
// - User ID and Password are not checked: SQLite has no logins.
// - "?" marks bind by position, in Add order; parameter names are not passed on.
// - BeginTransaction starts a SQLite transaction; closing the connection rolls back what is not
//   committed.
// - Rewritten outside quoted strings, because the service sends them and SQLite lacks them:
//   SELECT TOP n becomes LIMIT n at the end of that query or subquery, and 0x... binary literals
//   become X'...'. Nothing else.
// - SQLite has no stored procedures: a StoredProcedure command throws, as a provider does for a
//   missing procedure. SQL errors reach the callers as exceptions.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection : IDisposable
	{
		internal SqliteConnection Inner;

		public OleDbConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; set; }

		public ConnectionState State
		{
			get { return Inner == null ? ConnectionState.Closed : Inner.State; }
		}

		public void Open()
		{
			if (Inner != null)
				throw new InvalidOperationException("The connection is already open.");
			DbConnectionStringBuilder given = new DbConnectionStringBuilder();
			given.ConnectionString = ConnectionString;
			object source, catalog;
			if (!given.TryGetValue("Data Source", out source))
				throw new ArgumentException("The connection string names no Data Source.");
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, source.ToString().Trim());
			if (given.TryGetValue("Initial Catalog", out catalog) && catalog.ToString().Trim() != "")
				file = Path.Combine(file, catalog.ToString().Trim() + ".db");
			SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
			sqlite.DataSource = file;
			sqlite.FailIfMissing = true;
			SqliteConnection connection = new SqliteConnection(sqlite.ConnectionString);
			connection.Open();
			Inner = connection;
		}

		public OleDbTransaction BeginTransaction()
		{
			if (Inner == null)
				throw new InvalidOperationException("The connection is not open.");
			return new OleDbTransaction(Inner.BeginTransaction());
		}

		public void Close()
		{
			if (Inner != null)
				Inner.Dispose();
			Inner = null;
		}

		public void Dispose()
		{
			Close();
		}
	}

	public class OleDbCommand : IDisposable
	{
		private static readonly Regex SelectTop = new Regex(@"\GSELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
		private static readonly Regex BinaryLiteral = new Regex(@"\G0[xX]([0-9A-Fa-f]*)(?![0-9A-Za-z_])");
		private OleDbParameterCollection parameters = new OleDbParameterCollection();

		public OleDbCommand()
		{
			CommandType = CommandType.Text;
		}

		public OleDbCommand(string cmdText, OleDbConnection connection) : this()
		{
			CommandText = cmdText;
			Connection = connection;
		}

		public OleDbConnection Connection { get; set; }

		public string CommandText { get; set; }

		public CommandType CommandType { get; set; }

		public OleDbTransaction Transaction { get; set; }

		public OleDbParameterCollection Parameters
		{
			get { return parameters; }
		}

		public int ExecuteNonQuery()
		{
			using (SqliteCommand command = CreateSqliteCommand())
				return command.ExecuteNonQuery();
		}

		public OleDbDataReader ExecuteReader()
		{
			SqliteCommand command = CreateSqliteCommand();
			return new OleDbDataReader(command, command.ExecuteReader());
		}

		public void Dispose()
		{
		}

		internal SqliteCommand CreateSqliteCommand()
		{
			if (CommandType == CommandType.StoredProcedure)
				throw new InvalidOperationException("SQLite has no stored procedure " + CommandText + ".");
			if (Connection == null || Connection.Inner == null)
				throw new InvalidOperationException("The command needs an open connection.");
			SqliteCommand command = Connection.Inner.CreateCommand();
			command.CommandText = Rewrite(CommandText);
			if (Transaction != null)
				command.Transaction = Transaction.Inner;
			foreach (OleDbParameter parameter in parameters)
			{
				SqliteParameter bound = command.CreateParameter();
				bound.Value = parameter.Value ?? DBNull.Value;
				command.Parameters.Add(bound);
			}
			return command;
		}

		private static string Rewrite(string sql)
		{
			StringBuilder output = new StringBuilder();
			Stack<KeyValuePair<int, string>> limits = new Stack<KeyValuePair<int, string>>();
			int depth = 0;
			int i = 0;
			while (i < sql.Length)
			{
				char c = sql[i];
				if (c == '\'' || c == '"')
				{
					int end = sql.IndexOf(c, i + 1);
					if (end < 0)
						end = sql.Length - 1;
					output.Append(sql, i, end - i + 1);
					i = end + 1;
					continue;
				}
				if (c == '(')
					depth++;
				if (c == ')')
				{
					while (limits.Count > 0 && limits.Peek().Key == depth)
						output.Append(" LIMIT ").Append(limits.Pop().Value);
					depth--;
				}
				if (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_'))
				{
					Match top = SelectTop.Match(sql, i);
					if (top.Success)
					{
						limits.Push(new KeyValuePair<int, string>(depth, top.Groups[1].Value));
						output.Append("SELECT ");
						i += top.Length;
						continue;
					}
					Match binary = BinaryLiteral.Match(sql, i);
					if (binary.Success)
					{
						output.Append("X'").Append(binary.Groups[1].Value).Append("'");
						i += binary.Length;
						continue;
					}
				}
				output.Append(c);
				i++;
			}
			while (limits.Count > 0)
				output.Append(" LIMIT ").Append(limits.Pop().Value);
			return output.ToString();
		}
	}

	/// <summary>A transaction of the connection; closing the connection rolls back what is not committed.</summary>
	public class OleDbTransaction
	{
		internal SqliteTransaction Inner;

		internal OleDbTransaction(SqliteTransaction inner)
		{
			Inner = inner;
		}

		public void Commit()
		{
			Inner.Commit();
		}
	}

	public class OleDbParameter
	{
		// The name and the type are not passed on: "?" marks bind by position, and SQLite takes
		// the value's own type.
		public OleDbParameter(string name, OleDbType dataType)
		{
		}

		public object Value { get; set; }
	}

	public class OleDbParameterCollection : IEnumerable
	{
		private List<OleDbParameter> items = new List<OleDbParameter>();

		public OleDbParameter Add(OleDbParameter value)
		{
			items.Add(value);
			return value;
		}

		public OleDbParameter AddWithValue(string parameterName, object value)
		{
			OleDbParameter parameter = new OleDbParameter(parameterName, OleDbType.Variant);
			parameter.Value = value;
			return Add(parameter);
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class OleDbDataAdapter
	{
		public OleDbDataAdapter()
		{
		}

		public OleDbDataAdapter(OleDbCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}

		public OleDbCommand SelectCommand { get; set; }

		public int Fill(DataTable dataTable)
		{
			return Run(adapter => adapter.Fill(dataTable));
		}

		public int Fill(DataSet dataSet)
		{
			return Run(adapter => adapter.Fill(dataSet));
		}

		public int Fill(DataSet dataSet, string srcTable)
		{
			return Run(adapter => adapter.Fill(dataSet, srcTable));
		}

		private int Run(Func<SqliteDataAdapter, int> fill)
		{
			using (SqliteCommand command = SelectCommand.CreateSqliteCommand())
			using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
				return fill(adapter);
		}
	}

	public class OleDbDataReader
	{
		private SqliteCommand command;
		private SqliteDataReader reader;

		internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader)
		{
			this.command = command;
			this.reader = reader;
		}

		public bool HasRows
		{
			get { return reader.HasRows; }
		}

		public bool Read()
		{
			return reader.Read();
		}

		public object GetValue(int ordinal)
		{
			return reader.GetValue(ordinal);
		}

		public void Close()
		{
			reader.Close();
			command.Dispose();
		}
	}
}
