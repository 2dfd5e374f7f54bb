/*
 * Implements the IDatabase contract for MySQL over one shared MySqlConnection, which is built
 * lazily from a DatabaseConfig and reused by later calls. Configure must run first. Open builds
 * the connection from GetRawConnectionString. Each query method takes the _sync lock and calls
 * CreateCommand, which opens the connection through EnsureOpen and binds parameters. The async
 * variants only wrap the synchronous ones in Task.Run, so they still serialize on the same lock.
 * TestConnection uses its own short-lived connection and never touches the shared one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using BelreTo.Database.Attributes;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Models;

namespace BelreTo.Database.Providers
{
    /// <summary>
    /// MySQL 数据库实现
    /// 基于 MySqlConnector（Nuget 官方支持 .NET Framework 4.8）
    /// </summary>
    [DatabaseProvider("mysql", DisplayName = "MySQL", RequiresServer = true,
        Description = "MySQL / MariaDB 数据库，基于 MySqlConnector")]
    public class MySqlDatabase : IDatabase
    {
        /// <summary>
        /// Serializes use of the shared connection. Monitor locks are reentrant, which matters
        /// because query methods hold this lock while CreateCommand and EnsureOpen call Open, which
        /// takes it again on the same thread.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Created on the first Open and kept until Dispose. Close only closes it, so a later Open
        /// reopens the same object with the same connection string.
        /// </summary>
        private MySqlConnection _connection;
        /// <summary>
        /// Stays null until Configure runs; while null, ConnectionString returns empty and
        /// GetRawConnectionString throws.
        /// </summary>
        private DatabaseConfig _config;
        private bool _disposed;

        /// <inheritdoc/>
        public Guid Id { get; private set; }

        /// <inheritdoc/>
        public string Name { get; set; }

        /// <inheritdoc/>
        public string ProviderType => "mysql";

        /// <inheritdoc/>
        public bool IsConnected => _connection != null && _connection.State == ConnectionState.Open;

        /// <inheritdoc/>
        public string ConnectionString
        {
            // Returns a display form of the connection settings that has the password masked,
            // never the real one.
            get
            {
                if (_config == null) return string.Empty;
                // An explicit connection string takes precedence over the separate fields, and
                // only its password is replaced.
                if (!string.IsNullOrWhiteSpace(_config.ConnectionString))
                    return MaskPassword(_config.ConnectionString);

                // Pwd=*** is written even when no password is configured. Port and timeout appear
                // only when positive, so Port 0 is left out here although GetRawConnectionString
                // connects on 3306 in that case.
                var sb = new StringBuilder();
                sb.Append($"Server={_config.Server};");
                if (_config.Port > 0) sb.Append($"Port={_config.Port};");
                sb.Append($"Database={_config.DatabaseName};");
                sb.Append($"Uid={_config.UserId};");
                sb.Append("Pwd=***;");
                if (_config.ConnectionTimeout > 0) sb.Append($"Connection Timeout={_config.ConnectionTimeout};");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Produces the real connection string, password included. It is used only to build live
        /// connections, never for display.
        /// </summary>
        private string GetRawConnectionString()
        {
            // The null-conditional lets a null config fall through to the throw below. An explicit
            // string is returned verbatim, and ExtraParams are not applied to it.
            if (!string.IsNullOrWhiteSpace(_config?.ConnectionString))
                return _config.ConnectionString;

            if (_config == null) throw new InvalidOperationException("数据库未配置");

            // Port and timeout fall back to 3306 and 30 seconds when zero or negative, so the uint
            // casts never receive a negative value.
            var csb = new MySqlConnectionStringBuilder
            {
                Server = _config.Server,
                Port = (uint)(_config.Port > 0 ? _config.Port : 3306),
                Database = _config.DatabaseName,
                UserID = _config.UserId,
                Password = _config.Password,
                ConnectionTimeout = (uint)(_config.ConnectionTimeout > 0 ? _config.ConnectionTimeout : 30)
            };

            // 附加额外参数
            if (_config.ExtraParams != null)
            {
                // Each extra key is set through the builder's indexer. A key or value the builder
                // rejects throws and is skipped, so the remaining entries still apply.
                foreach (var kv in _config.ExtraParams)
                {
                    try { csb[kv.Key] = kv.Value; }
                    catch { /* 忽略不支持的参数 */ }
                }
            }
            return csb.ConnectionString;
        }

        /// <inheritdoc/>
        public void Configure(DatabaseConfig config)
        {
            // Throws before any state changes when config is null.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // An empty Guid is replaced with a new one, so instances configured without an id each
            // get a distinct Id.
            Id = config.Id == Guid.Empty ? Guid.NewGuid() : config.Id;
            // Falls back to "MySQL_" plus the server name; for example, server "db1" gives
            // "MySQL_db1".
            Name = config.Name ?? "MySQL_" + _config.Server;
        }

        /// <inheritdoc/>
        public bool Open()
        {
            lock (_sync)
            {
                try
                {
                    // The connection string is read only when the connection object is first
                    // created. Calling Configure again after Open does not change the target until
                    // Dispose clears the connection.
                    if (_connection == null)
                        _connection = new MySqlConnection(GetRawConnectionString());
                    if (_connection.State == ConnectionState.Open) return true;
                    _connection.Open();
                    return true;
                }
                catch
                {
                    // Any exception, including a missing config or an unreachable server, becomes
                    // false and its message is lost; TestConnection is the way to get a reason.
                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public Task<bool> OpenAsync()
        {
            return Task.Run(() => Open());
        }

        /// <inheritdoc/>
        public void Close()
        {
            lock (_sync)
            {
                if (_connection != null)
                {
                    // Close errors are ignored, and the connection object is kept for reuse.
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
                // A throwaway connection disposed by the using block; on failure the exception
                // text becomes the returned message.
                using (var conn = new MySqlConnection(GetRawConnectionString()))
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
            // The lock is taken before the command is created, so no other thread can use the
            // connection between creating and executing it. EnsureOpen below is a no-op while the
            // connection stays open.
            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            {
                EnsureOpen();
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
                EnsureOpen();
                var table = new DataTable();
                using (var reader = cmd.ExecuteReader())
                {
                    // Load reads every row before the reader is disposed, so the table remains
                    // usable after the lock is released.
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
                EnsureOpen();
                // Gives the first column of the first row, null when there are no rows, or DBNull
                // for a NULL value.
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
            // A null list counts as success without touching the connection. An empty list still
            // opens the connection and commits an empty transaction.
            if (sqlCommands == null) return true;
            // Opens the connection before the lock; the lock then covers BeginTransaction and
            // every statement.
            EnsureOpen();

            lock (_sync)
            using (var tran = _connection.BeginTransaction())
            {
                try
                {
                    foreach (var sql in sqlCommands)
                    {
                        // Blank entries are skipped and do not count as failures. Statements run
                        // in list order, and the first exception stops the rest.
                        if (string.IsNullOrWhiteSpace(sql)) continue;
                        using (var cmd = _connection.CreateCommand())
                        {
                            // Binding the transaction ties each command to it, so Rollback can
                            // undo the earlier statements.
                            cmd.Transaction = tran;
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                    return true;
                }
                catch
                {
                    // A failure rolls back the statements already run. Rollback errors are
                    // ignored, and the result is false either way.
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
            // Lists only the configured database's tables, sorted by name. _config must be set,
            // because DatabaseName is read before the connection is opened.
            var sql = "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = @dbName ORDER BY TABLE_NAME";
            var parameters = new Dictionary<string, object> { { "@dbName", _config.DatabaseName } };

            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            {
                EnsureOpen();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(reader.GetString(0));
                    }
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
            // Rows come back in column-definition order for the named table in the configured
            // schema.
            var sql = @"
                SELECT 
                    COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_KEY,
                    CHARACTER_MAXIMUM_LENGTH, COLUMN_DEFAULT, COLUMN_COMMENT
                FROM information_schema.COLUMNS 
                WHERE TABLE_SCHEMA = @dbName AND TABLE_NAME = @tableName
                ORDER BY ORDINAL_POSITION";
            var parameters = new Dictionary<string, object>
            {
                { "@dbName", _config.DatabaseName },
                { "@tableName", tableName }
            };

            lock (_sync)
            using (var cmd = CreateCommand(sql, parameters))
            {
                EnsureOpen();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // IS_NULLABLE 'YES' and COLUMN_KEY 'PRI' become booleans, so keys such as
                        // 'UNI' count as not primary. CHARACTER_MAXIMUM_LENGTH can exceed int
                        // range (LONGTEXT reports 4294967295), so it is clamped to int.MaxValue,
                        // and NULL becomes 0.
                        list.Add(new ColumnInfo
                        {
                            ColumnName = reader.GetString(0),
                            DataType = reader.GetString(1),
                            IsNullable = reader.GetString(2) == "YES",
                            IsPrimaryKey = reader.GetString(3) == "PRI",
                            MaxLength = reader.IsDBNull(4) ? 0 : (int)Math.Min(Convert.ToInt64(reader[4]), int.MaxValue),
                            DefaultValue = reader.IsDBNull(5) ? null : reader.GetString(5),
                            Description = reader.IsDBNull(6) ? null : reader.GetString(6)
                        });
                    }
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
        private MySqlCommand CreateCommand(string sql, IDictionary<string, object> parameters)
        {
            // Opens the connection first and throws InvalidOperationException if that fails.
            EnsureOpen();
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    // MySqlConnector 使用 @ 前缀
                    var name = p.Key.StartsWith("@") ? p.Key : "@" + p.Key;
                    // With or without a leading @, a key binds the same parameter; for example,
                    // "id" and "@id" both become @id. Null values are sent as DBNull.Value so they
                    // reach SQL as NULL.
                    cmd.Parameters.AddWithValue(name, p.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }

        /// <summary>
        /// Open swallows the underlying exception, so the caller sees only this generic
        /// InvalidOperationException.
        /// </summary>
        private void EnsureOpen()
        {
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                if (!Open()) throw new InvalidOperationException("数据库连接失败");
            }
        }

        /// <summary>
        /// The builder reparses and re-emits the string, replacing only a non-blank password. Text
        /// the builder cannot parse is returned exactly as given.
        /// </summary>
        private static string MaskPassword(string connStr)
        {
            try
            {
                var csb = new MySqlConnectionStringBuilder(connStr);
                if (!string.IsNullOrWhiteSpace(csb.Password))
                    csb.Password = "***";
                return csb.ConnectionString;
            }
            catch
            {
                return connStr;
            }
        }

        // ========== IDisposable ==========
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The connection is closed and disposed only on the Dispose path, not from the finalizer.
        /// After Dispose, _disposed makes repeat calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                Close();
                _connection?.Dispose();
                // Clearing the field means a later Open would build a fresh connection from the
                // current config.
                _connection = null;
            }
            _disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and then skips the managed cleanup.
        /// </summary>
        ~MySqlDatabase()
        {
            Dispose(false);
        }
    }
}
