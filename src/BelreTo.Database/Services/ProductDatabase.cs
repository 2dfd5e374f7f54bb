/*
 * Keeps one database per product holding production records, run logs, alarm history and device
 * readings, behind an IDatabase provider chosen from a DatabaseConfig. The constructor only picks
 * and configures the provider. Initialize must run next to open the connection and create the five
 * tables and their indexes, since the read and write methods below assume they exist. Production
 * and alarm rows follow a start/finish cycle: the insert methods return the new row id, which the
 * caller passes back to FinishProduction, AcknowledgeAlarm or ResolveAlarm. Timestamps come from
 * the database's own localtime clock, and Dispose releases the provider.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Models;
using BelreTo.Database.Providers;

namespace BelreTo.Database.Services
{
    /// <summary>
    /// 产品级数据库管理
    /// 每个产品一个独立数据库，存储：生产记录、运行日志、报警历史、设备数据
    /// </summary>
    public class ProductDatabase : IDisposable
    {
        /// <summary>
        /// Provider instance created in the constructor and owned by this object; Dispose releases
        /// it.
        /// </summary>
        private readonly IDatabase _db;
        private readonly DatabaseConfig _config;
        private bool _disposed;

        public IDatabase Database => _db;
        public DatabaseConfig Config => _config;
        public bool IsConnected => _db?.IsConnected ?? false;
        /// <summary>
        /// Taken from config.Name and used as the key of the product_info row that CreateTables
        /// writes.
        /// </summary>
        public string ProductName { get; private set; }

        public ProductDatabase(DatabaseConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            ProductName = config.Name;

            // Provider choice is case-insensitive. A null, empty or unrecognized ProviderType
            // falls to SQLite, so only "mysql" in any case selects MySQL.
            switch ((config.ProviderType ?? "sqlite").ToLowerInvariant())
            {
                case "mysql":
                    _db = new MySqlDatabase();
                    break;
                case "sqlite":
                default:
                    _db = new SqliteDatabase();
                    break;
            }
            // Only hands the settings to the provider; no connection is opened until Initialize
            // runs.
            _db.Configure(config);
        }

        /// <summary>
        /// 创建并打开产品数据库（SQLite）
        /// </summary>
        public static ProductDatabase CreateDefaultSqlite(string productDir, string productName)
        {
            // The SQLite file path goes into Server, from which Initialize later derives the
            // folder to create; e.g. productDir C:\p\A gives C:\p\A\product.db.
            var dbPath = Path.Combine(productDir, "product.db");
            var config = new DatabaseConfig
            {
                Id = Guid.NewGuid(),
                Name = productName,
                ProviderType = "sqlite",
                Server = dbPath
            };
            // The returned instance is not yet open; Initialize must be called before any read or
            // write.
            return new ProductDatabase(config);
        }

        /// <summary>
        /// 初始化数据库（创建表结构）
        /// </summary>
        public (bool Success, string Message) Initialize()
        {
            try
            {
                // For SQLite, Server holds the file path, so its parent folder is created first. A
                // bare file name yields an empty directory and that step is skipped.
                if ((_config.ProviderType ?? "sqlite").ToLowerInvariant() == "sqlite")
                {
                    var dir = Path.GetDirectoryName(_config.Server);
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                }

                // A failed open is reported through the returned tuple rather than thrown.
                if (!_db.Open())
                    return (false, "产品数据库打开失败");

                // Tables are created only after a successful open. Any exception from this step or
                // from creating the directory is caught below and returned as a failure message.
                CreateTables();
                return (true, "产品数据库初始化成功");
            }
            catch (Exception ex)
            {
                return (false, "产品数据库初始化失败：" + ex.Message);
            }
        }

        private void CreateTables()
        {
            // All DDL uses IF NOT EXISTS, so calling Initialize again on an existing file leaves
            // tables and data untouched. The column types and datetime('now','localtime') defaults
            // are SQLite syntax.
            var statements = new List<string>
            {
                // 生产记录表
                @"CREATE TABLE IF NOT EXISTS prod_records (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    recipe_name TEXT,
                    batch_no TEXT,
                    serial_no TEXT,
                    result INTEGER DEFAULT 0,
                    start_time TEXT,
                    end_time TEXT,
                    duration_ms INTEGER,
                    operator_name TEXT,
                    remark TEXT,
                    created_at TEXT DEFAULT (datetime('now','localtime'))
                )",
                // 运行日志表
                @"CREATE TABLE IF NOT EXISTS run_logs (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    log_level TEXT DEFAULT 'INFO',
                    module TEXT,
                    message TEXT,
                    detail TEXT,
                    created_at TEXT DEFAULT (datetime('now','localtime'))
                )",
                // 报警历史表
                @"CREATE TABLE IF NOT EXISTS alarm_history (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    alarm_code TEXT,
                    alarm_name TEXT,
                    alarm_level INTEGER DEFAULT 2,
                    description TEXT,
                    source TEXT,
                    start_time TEXT,
                    end_time TEXT,
                    ack_by TEXT,
                    ack_time TEXT,
                    is_acknowledged INTEGER DEFAULT 0,
                    is_resolved INTEGER DEFAULT 0,
                    created_at TEXT DEFAULT (datetime('now','localtime'))
                )",
                // 设备数据表
                @"CREATE TABLE IF NOT EXISTS device_data (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    device_name TEXT NOT NULL,
                    data_key TEXT NOT NULL,
                    data_value REAL,
                    value_text TEXT,
                    quality INTEGER DEFAULT 1,
                    created_at TEXT DEFAULT (datetime('now','localtime'))
                )",
                // 产品信息表
                @"CREATE TABLE IF NOT EXISTS product_info (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    product_name TEXT NOT NULL UNIQUE,
                    version TEXT,
                    description TEXT,
                    created_at TEXT DEFAULT (datetime('now','localtime')),
                    updated_at TEXT DEFAULT (datetime('now','localtime'))
                )"
            };

            // 索引
            statements.Add("CREATE INDEX IF NOT EXISTS idx_prod_result ON prod_records(result)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_prod_time ON prod_records(start_time)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_prod_serial ON prod_records(serial_no)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_log_level ON run_logs(log_level)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_log_time ON run_logs(created_at)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_log_module ON run_logs(module)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_alarm_level ON alarm_history(alarm_level)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_alarm_time ON alarm_history(start_time)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_alarm_resolved ON alarm_history(is_resolved)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_device_name ON device_data(device_name)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_device_time ON device_data(created_at)");
            statements.Add("CREATE INDEX IF NOT EXISTS idx_device_key ON device_data(data_key)");

            // Tables and indexes go to ExecuteTransaction together in one list. The tables come
            // first, so each index finds its table already created.
            _db.ExecuteTransaction(statements);

            // 插入默认产品信息
            var exists = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM product_info WHERE product_name = @n",
                new Dictionary<string, object> { { "@n", ProductName } });
            // The count check keeps the insert from running twice. product_name is UNIQUE, so a
            // second insert of the same name would be rejected.
            if (Convert.ToInt32(exists) == 0)
            {
                _db.ExecuteNonQuery(
                    "INSERT INTO product_info (product_name, description) VALUES (@n, @d)",
                    new Dictionary<string, object>
                    {
                        { "@n", ProductName },
                        { "@d", $"产品[{ProductName}]的运行数据库" }
                    });
            }
        }

        // ==================== 生产记录操作 ====================

        /// <summary>开始一条生产记录</summary>
        public int StartProduction(string recipeName, string batchNo, string serialNo, string operatorName = null)
        {
            // start_time is set by the database clock in local time. The new row keeps result 0
            // until FinishProduction updates it.
            var sql = @"INSERT INTO prod_records
                (recipe_name, batch_no, serial_no, start_time, operator_name)
                VALUES (@r, @b, @s, datetime('now','localtime'), @o)";

            // Null arguments become DBNull, so those columns store SQL NULL.
            _db.ExecuteNonQuery(sql, new Dictionary<string, object>
            {
                {"@r", (object)recipeName ?? DBNull.Value},
                {"@b", (object)batchNo ?? DBNull.Value},
                {"@s", (object)serialNo ?? DBNull.Value},
                {"@o", (object)operatorName ?? DBNull.Value}
            });

            // The new id is read with last_insert_rowid() on the same provider right after the
            // insert; callers keep it to pass to FinishProduction.
            return Convert.ToInt32(_db.ExecuteScalar("SELECT last_insert_rowid()", null));
        }

        /// <summary>结束生产记录</summary>
        public void FinishProduction(int recordId, bool success, string remark = null)
        {
            // duration_ms is the julianday difference in days times 86,400,000, with both sides in
            // local time. A start at 10:00:00 finished at 10:01:30 gives 0.00104167 days, i.e.
            // 90000 ms. A recordId that matches no row updates nothing.
            var sql = @"UPDATE prod_records
                SET result = @r, end_time = datetime('now','localtime'),
                    duration_ms = CAST((julianday('now','localtime') - julianday(start_time)) * 86400000 AS INTEGER),
                    remark = @rk
                WHERE id = @id";

            // Success maps to result 1 and failure to 0, the same value a still-running record
            // holds.
            _db.ExecuteNonQuery(sql, new Dictionary<string, object>
            {
                {"@id", recordId},
                {"@r", success ? 1 : 0},
                {"@rk", (object)remark ?? DBNull.Value}
            });
        }

        /// <summary>获取生产统计</summary>
        public (int total, int pass, int fail, double yieldPercentage) GetProductionStats(
            DateTime? startTime = null, DateTime? endTime = null)
        {
            var where = new List<string>();
            var ps = new Dictionary<string, object>();
            // Bounds are formatted as yyyy-MM-dd HH:mm:ss so the text comparison against
            // start_time matches the format datetime() writes. Both bounds are inclusive.
            if (startTime.HasValue) { where.Add("start_time >= @st"); ps["@st"] = startTime.Value.ToString("yyyy-MM-dd HH:mm:ss"); }
            if (endTime.HasValue) { where.Add("start_time <= @et"); ps["@et"] = endTime.Value.ToString("yyyy-MM-dd HH:mm:ss"); }

            var whereStr = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
            // The pass query appends result = 1 to the same filter, so both counts share one
            // parameter set.
            var passWhereStr = where.Count > 0 ? whereStr + " AND result = 1" : "WHERE result = 1";

            var total = Convert.ToInt32(_db.ExecuteScalar($"SELECT COUNT(*) FROM prod_records {whereStr}", ps));
            var pass = Convert.ToInt32(_db.ExecuteScalar($"SELECT COUNT(*) FROM prod_records {passWhereStr}", ps));
            // fail counts every row that is not a pass, including records not yet finished.
            var fail = total - pass;
            // Yield is pass / total as a percentage, or 0 when there are no rows; e.g. 3 passes
            // out of 7 gives 42.857…, rounded to 42.86.
            var rate = total > 0 ? (double)pass / total * 100 : 0;

            return (total, pass, fail, Math.Round(rate, 2));
        }

        // ==================== 日志操作 ====================

        /// <summary>写运行日志</summary>
        public void WriteLog(string level, string module, string message, string detail = null)
        {
            // Any failure while writing a log is swallowed, so logging never throws into the
            // caller.
            try
            {
                var sql = @"INSERT INTO run_logs (log_level, module, message, detail)
                    VALUES (@l, @m, @msg, @d)";

                // A null level is stored as INFO and a null message as an empty string; module and
                // detail may be NULL.
                _db.ExecuteNonQuery(sql, new Dictionary<string, object>
                {
                    {"@l", level ?? "INFO"},
                    {"@m", (object)module ?? DBNull.Value},
                    {"@msg", message ?? ""},
                    {"@d", (object)detail ?? DBNull.Value}
                });
            }
            catch { /* 写日志失败不影响业务 */ }
        }

        /// <summary>写 INFO 日志</summary>
        public void LogInfo(string module, string message, string detail = null) =>
            WriteLog("INFO", module, message, detail);

        /// <summary>写 WARN 日志</summary>
        public void LogWarn(string module, string message, string detail = null) =>
            WriteLog("WARN", module, message, detail);

        /// <summary>写 ERROR 日志</summary>
        public void LogError(string module, string message, string detail = null) =>
            WriteLog("ERROR", module, message, detail);

        // ==================== 报警操作 ====================

        /// <summary>记录报警</summary>
        public int RaiseAlarm(string code, string name, int level,
            string description = null, string source = null)
        {
            // start_time comes from the database clock. The acknowledged and resolved flags start
            // at 0 from the column defaults.
            var sql = @"INSERT INTO alarm_history
                (alarm_code, alarm_name, alarm_level, description, source, start_time)
                VALUES (@c, @n, @l, @d, @s, datetime('now','localtime'))";

            _db.ExecuteNonQuery(sql, new Dictionary<string, object>
            {
                {"@c", code}, {"@n", name}, {"@l", level},
                {"@d", (object)description ?? DBNull.Value},
                {"@s", (object)source ?? DBNull.Value}
            });

            // Returns the new alarm id, which AcknowledgeAlarm and ResolveAlarm take.
            return Convert.ToInt32(_db.ExecuteScalar("SELECT last_insert_rowid()", null));
        }

        /// <summary>确认报警</summary>
        public void AcknowledgeAlarm(int alarmId, string ackBy = null)
        {
            // Acknowledging only sets the flag, user and time; the alarm stays active until
            // ResolveAlarm. Calling it again overwrites ack_by and ack_time.
            var sql = @"UPDATE alarm_history
                SET is_acknowledged = 1, ack_by = @a, ack_time = datetime('now','localtime')
                WHERE id = @id";

            _db.ExecuteNonQuery(sql, new Dictionary<string, object>
            {
                {"@id", alarmId},
                {"@a", (object)ackBy ?? DBNull.Value}
            });
        }

        /// <summary>报警恢复</summary>
        public void ResolveAlarm(int alarmId)
        {
            // Sets end_time on each call, so a second call moves the end time forward.
            var sql = @"UPDATE alarm_history
                SET is_resolved = 1, end_time = datetime('now','localtime')
                WHERE id = @id";

            _db.ExecuteNonQuery(sql, new Dictionary<string, object> { { "@id", alarmId } });
        }

        /// <summary>获取当前未恢复的报警数量</summary>
        public int GetActiveAlarmCount()
        {
            // Counts every unresolved alarm in the whole table, whether acknowledged or not.
            return Convert.ToInt32(_db.ExecuteScalar("SELECT COUNT(*) FROM alarm_history WHERE is_resolved = 0", null));
        }

        // ==================== 设备数据操作 ====================

        /// <summary>记录设备数据</summary>
        public void WriteDeviceData(
            string deviceName, string dataKey,
            double? value = null, string valueText = null, int quality = 1)
        {
            // Errors are swallowed as in WriteLog, so a failed single reading is silently dropped.
            try
            {
                var sql = @"INSERT INTO device_data (device_name, data_key, data_value, value_text, quality)
                    VALUES (@d, @k, @v, @vt, @q)";

                _db.ExecuteNonQuery(sql, new Dictionary<string, object>
                {
                    {"@d", deviceName}, {"@k", dataKey},
                    {"@v", (object)value ?? DBNull.Value},
                    {"@vt", (object)valueText ?? DBNull.Value},
                    {"@q", quality}
                });
            }
            catch { }
        }

        /// <summary>批量写入设备数据</summary>
        public void WriteDeviceDataBatch(
            IEnumerable<(string device, string key, double? value, string text)> dataList)
        {
            // A null list writes nothing.
            if (dataList == null) return;

            var statements = new List<string>();
            foreach (var item in dataList)
            {
                // Numbers use the invariant culture so a decimal comes out as 3.5 rather than a
                // culture-specific 3,5, which would split the VALUES list.
                var valStr = item.value.HasValue
                    ? item.value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "NULL";
                // Values are inlined as SQL literals with embedded single quotes doubled, e.g.
                // O'Neil becomes 'O''Neil'. Replace is called directly on device and key, so a
                // null there throws.
                var textStr = item.text != null ? "'" + item.text.Replace("'", "''") + "'" : "NULL";
                // quality is not listed, so batch rows take the column default of 1.
                statements.Add($@"INSERT INTO device_data (device_name, data_key, data_value, value_text)
                    VALUES ('{item.device.Replace("'","''")}', '{item.key.Replace("'","''")}', {valStr}, {textStr})");
            }

            // An empty list skips the transaction call.
            if (statements.Count > 0)
                _db.ExecuteTransaction(statements);
        }

        /// <summary>查询设备历史数据</summary>
        public DataTable QueryDeviceHistory(
            string deviceName, string dataKey,
            DateTime? startTime = null, DateTime? endTime = null, int limit = 1000)
        {
            // Device name and key are always filtered on. The optional time bounds are inclusive
            // and compared as yyyy-MM-dd HH:mm:ss text against created_at.
            var where = new List<string> { "device_name = @d", "data_key = @k" };
            var ps = new Dictionary<string, object> { { "@d", deviceName }, { "@k", dataKey } };

            if (startTime.HasValue) { where.Add("created_at >= @st"); ps["@st"] = startTime.Value.ToString("yyyy-MM-dd HH:mm:ss"); }
            if (endTime.HasValue) { where.Add("created_at <= @et"); ps["@et"] = endTime.Value.ToString("yyyy-MM-dd HH:mm:ss"); }

            var whereStr = "WHERE " + string.Join(" AND ", where);
            // Sorting by id descending with LIMIT keeps the newest rows; e.g. ids 1–5 with limit 3
            // return 5, 4, 3.
            var sql = $@"
                SELECT * FROM device_data {whereStr}
                ORDER BY id DESC
                LIMIT @lim";

            ps["@lim"] = limit;

            var dt = _db.ExecuteQuery(sql, ps);
            // 反转使最早的在第一行
            var result = dt.Clone();
            // Clone copies only the column schema. Importing the rows back to front turns 5, 4, 3
            // into 3, 4, 5, oldest first.
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                result.ImportRow(dt.Rows[i]);
            }
            return result;
        }

        // ==================== 释放 ====================

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (_disposed) return;
            // The provider is released only on an explicit Dispose. From the finalizer, other
            // managed objects may already have been finalized, so it is left alone.
            if (disposing)
            {
                try { _db?.Dispose(); } catch { }
            }
            _disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~ProductDatabase()
        {
            Dispose(false);
        }
    }
}
