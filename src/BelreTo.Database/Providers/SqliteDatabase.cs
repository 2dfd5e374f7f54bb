/*
 * Runs SQLite operations on one shared connection that is created on first use and opened on
 * demand. Every query method takes the _sync lock, builds its command through CreateCommand (which
 * opens the connection through EnsureOpen and Open), runs it, and disposes the command before
 * releasing the lock. Configure must run before any other call, because the connection string is
 * built from the stored config. The async methods only hand the sync versions to the thread pool,
 * so they wait on the same lock. Dispose closes and releases the connection, and the finalizer
 * only sets the disposed flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BelreTo.Database.Attributes;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Models;

namespace BelreTo.Database.Providers
{
    /// <summary>
    /// SQLite 数据库实现
    /// 基于 Microsoft.Data.Sqlite；config.Server 为数据库文件路径，连接保持打开（last_insert_rowid() 依赖同一连接），各操作在 _sync 锁内依次使用它
    /// </summary>
    [DatabaseProvider("sqlite", DisplayName = "SQLite", RequiresServer = false,
        Description = "SQLite 本地文件数据库，基于 Microsoft.Data.Sqlite")]
    public class SqliteDatabase : IDatabase
    {
        /// <summary>
        /// Held around every use of _connection. Monitor locks are re-entrant, so Open can lock
        /// again while ExecuteNonQuery already holds the lock on the same thread.
        /// </summary>
        private readonly object _sync = new object();
        private SqliteConnection _connection;
        /// <summary>
        /// Stays null until Configure; GetRawConnectionString throws InvalidOperationException
        /// while it is null.
        /// </summary>
        private DatabaseConfig _config;
        /// <summary>
        /// Makes Dispose(bool) run only once.
        /// </summary>
        private bool _disposed;

        /// <inheritdoc/>
        public Guid Id { get; private set; }

        /// <inheritdoc/>
        public string Name { get; set; }

        /// <inheritdoc/>
        public string ProviderType => "sqlite";

        /// <inheritdoc/>
        public bool IsConnected => _connection != null && _connection.State == ConnectionState.Open;

        /// <inheritdoc/>
        public string ConnectionString => _config == null ? string.Empty : GetRawConnectionString();

        /// <summary>
        /// An explicit config.ConnectionString is returned unchanged. Otherwise only Server becomes
        /// the data source; for example Server "/data/t.db" yields "Data Source=/data/t.db", and
        /// Port, user and password are ignored.
        /// </summary>
        private string GetRawConnectionString()
        {
            if (_config == null) throw new InvalidOperationException("数据库未配置");
            if (!string.IsNullOrWhiteSpace(_config.ConnectionString))
                return _config.ConnectionString;

            return new SqliteConnectionStringBuilder { DataSource = _config.Server }.ConnectionString;
        }

        /// <inheritdoc/>
        public void Configure(DatabaseConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // An empty Guid in the config gets a fresh random Id, so each Configure call with such
            // a config gives a different Id.
            Id = config.Id == Guid.Empty ? Guid.NewGuid() : config.Id;
            // The fallback applies only when Name is null; an empty string is kept as the name.
            Name = config.Name ?? "SQLite_" + _config.Server;
        }

        /// <inheritdoc/>
        public bool Open()
        {
            lock (_sync)
            {
                try
                {
                    // The connection object is built once from the config in force at that moment
                    // and reused afterwards, so a later Configure does not change its connection
                    // string.
                    if (_connection == null)
                        _connection = new SqliteConnection(GetRawConnectionString());
                    if (_connection.State == ConnectionState.Open) return true;
                    _connection.Open();
                    return true;
                }
                catch
                {
                    // Any failure, including a missing config, becomes false and the exception is
                    // dropped; EnsureOpen turns that false into InvalidOperationException.
                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public Task<bool> OpenAsync()
        {
            // Runs the synchronous Open on the thread pool; it contends for the same _sync lock as
            // every other call.
            return Task.Run(() => Open());
        }

        /// <inheritdoc/>
        public void Close()
        {
            lock (_sync)
            {
                if (_connection != null)
                {
                    // The connection object is kept after closing, so a later Open or EnsureOpen
                    // reopens the same instance.
                    try { _connection.Close(); }
                    catch { /* 忽略关闭异常 */ }
                }
            }
        }

        /// <inheritdoc/>
        public Task CloseAsync()
        {
            return Task.Run(() => Close());
        }

        /// <inheritdoc/>
        public (bool Success, string Message) TestConnection()
        {
            try
            {
                // Uses its own short-lived connection and does not take _sync, so it neither opens
                // nor changes the shared connection. A missing config throws inside the try and
                // comes back as (false, message).
                using (var conn = new SqliteConnection(GetRawConnectionString()))
                {
                    conn.Open();
                    return (true, "连接成功");
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <inheritdoc/>
        public Task<(bool Success, string Message)> TestConnectionAsync()
        {
            return Task.Run(() => TestConnection());
        }

        /// <inheritdoc/>
        public int ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null)
        {
            // The lock covers both building and running the command, because CreateCommand may
            // open the shared connection. Exceptions from SQL errors propagate to the caller.
            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <inheritdoc/>
        public Task<int> ExecuteNonQueryAsync(string sql, IDictionary<string, object> parameters = null)
        {
            return Task.Run(() => ExecuteNonQuery(sql, parameters));
        }

        /// <inheritdoc/>
        public DataTable ExecuteQuery(string sql, IDictionary<string, object> parameters = null)
        {
            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            {
                // The whole result set is copied into the DataTable while the lock is held, so the
                // caller gets a table that no longer depends on the reader.
                var table = new DataTable();
                using (var reader = cmd.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            }
        }

        /// <inheritdoc/>
        public Task<DataTable> ExecuteQueryAsync(string sql, IDictionary<string, object> parameters = null)
        {
            return Task.Run(() => ExecuteQuery(sql, parameters));
        }

        /// <inheritdoc/>
        public object ExecuteScalar(string sql, IDictionary<string, object> parameters = null)
        {
            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            {
                // Returns the first column of the first row, or null when the query gives no rows.
                // SQLite integer results such as COUNT(*) come back as long.
                return cmd.ExecuteScalar();
            }
        }

        /// <inheritdoc/>
        public Task<object> ExecuteScalarAsync(string sql, IDictionary<string, object> parameters = null)
        {
            return Task.Run(() => ExecuteScalar(sql, parameters));
        }

        /// <inheritdoc/>
        public bool ExecuteTransaction(IEnumerable<string> sqlCommands)
        {
            // A null list counts as success without opening the connection. An empty list still
            // opens the connection and commits an empty transaction.
            if (sqlCommands == null) return true;
            // Runs before taking the lock; Open takes _sync on its own.
            EnsureOpen();

            lock (_sync)
            using (var tran = _connection.BeginTransaction())
            {
                try
                {
                    foreach (var sql in sqlCommands)
                    {
                        // Blank entries are skipped and do not count as failures.
                        if (string.IsNullOrWhiteSpace(sql)) continue;
                        using (var cmd = _connection.CreateCommand())
                        {
                            // Microsoft.Data.Sqlite rejects a command on a connection with a
                            // pending transaction unless the command is enlisted in that
                            // transaction.
                            cmd.Transaction = tran;
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Reached only after every statement has run; a failure in Commit itself also
                    // lands in the catch block.
                    tran.Commit();
                    return true;
                }
                catch
                {
                    // Any failure rolls back all earlier statements in the list. The caller only
                    // sees false; the exception and the index of the failing statement are not
                    // reported.
                    try { tran.Rollback(); }
                    catch { /* 忽略回滚异常 */ }
                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public Task<bool> ExecuteTransactionAsync(IEnumerable<string> sqlCommands)
        {
            return Task.Run(() => ExecuteTransaction(sqlCommands));
        }

        /// <inheritdoc/>
        public List<string> GetTableNames()
        {
            var list = new List<string>();
            // sqlite_master holds the schema; excluding names that start with sqlite_ leaves out
            // SQLite's internal tables.
            var sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";

            lock (_sync)
            using (var cmd = CreateCommand(sql, null))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader.GetString(0));
                }
            }
            return list;
        }

        /// <inheritdoc/>
        public Task<List<string>> GetTableNamesAsync()
        {
            return Task.Run(() => GetTableNames());
        }

        /// <inheritdoc/>
        public List<ColumnInfo> GetTableSchema(string tableName)
        {
            var list = new List<ColumnInfo>();
            var sql = "SELECT name, type, \"notnull\", pk, dflt_value FROM pragma_table_info(@tableName) ORDER BY cid";
            var parameters = new Dictionary<string, object> { { "@tableName", tableName } };

            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // 形如 VARCHAR(50) 的声明类型取括号内长度
                    var type = reader.GetString(1);
                    // Takes the first parenthesised run of digits in the declared type:
                    // "VARCHAR(50)" gives 50, while "DECIMAL(10,2)" and "INTEGER" do not match, so
                    // MaxLength is 0.
                    var len = Regex.Match(type, @"\((\d+)\)");
                    list.Add(new ColumnInfo
                    {
                        ColumnName = reader.GetString(0),
                        DataType = type,
                        IsNullable = reader.GetInt64(2) == 0,
                        IsPrimaryKey = reader.GetInt64(3) > 0,
                        MaxLength = len.Success ? int.Parse(len.Groups[1].Value) : 0,
                        DefaultValue = reader.IsDBNull(4) ? null : reader.GetString(4)
                    });
                }
            }
            return list;
        }

        /// <inheritdoc/>
        public Task<List<ColumnInfo>> GetTableSchemaAsync(string tableName)
        {
            return Task.Run(() => GetTableSchema(tableName));
        }

        // ========== 私有 ==========
        private SqliteCommand CreateCommand(string sql, IDictionary<string, object> parameters)
        {
            // Opens the connection if needed, or throws InvalidOperationException. The caller must
            // hold _sync and dispose the returned command.
            EnsureOpen();
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    // Adds the @ prefix when it is missing, so the key "id" binds as "@id". Null
                    // values are sent as DBNull.Value.
                    var name = p.Key.StartsWith("@") ? p.Key : "@" + p.Key;
                    cmd.Parameters.AddWithValue(name, p.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }

        private void EnsureOpen()
        {
            // Also covers a connection closed by Close(), so any operation after Close reopens it
            // without an explicit Open.
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                if (!Open()) throw new InvalidOperationException("数据库连接失败");
            }
        }

        // ========== IDisposable ==========
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path touches the managed connection. The finalizer path just marks
        /// the object disposed, because the connection may already have been finalized by then.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                Close();
                _connection?.Dispose();
                _connection = null;
            }
            _disposed = true;
        }

        /// <summary>
        /// Reached only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~SqliteDatabase()
        {
            Dispose(false);
        }
    }
}
