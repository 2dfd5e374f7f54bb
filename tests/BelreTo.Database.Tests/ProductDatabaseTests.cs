/*
 * Tests ProductDatabase on a fresh default SQLite database named 产品A for each test. The
 * constructor runs Initialize and Dispose releases it. The tests cover the schema, production
 * records and statistics, run logs, alarms and device history.
 */
using System;
using System.Data;
using System.Linq;
using BelreTo.Database.Services;
using Xunit;

namespace BelreTo.Database.Tests
{
    public class ProductDatabaseTests : IDisposable
    {
        /// <summary>
        /// Each test instance calls TestData.NewDir, so no data carries over between tests.
        /// </summary>
        private readonly ProductDatabase _pdb = ProductDatabase.CreateDefaultSqlite(TestData.NewDir(), "产品A");

        public ProductDatabaseTests()
        {
            Assert.True(_pdb.Initialize().Success);
        }

        public void Dispose() => _pdb.Dispose();

        private DataTable Query(string sql) => _pdb.Database.ExecuteQuery(sql);

        [Fact]
        public void Initialize_CreatesTablesIndexesAndOneProductInfoRow()
        {
            // The constructor has already initialized the database, so this second call checks
            // that Initialize can run again; Assert.Single below shows it adds no second
            // product_info row.
            var (success, message) = _pdb.Initialize();
            Assert.True(success, message);

            var tables = _pdb.Database.GetTableNames();
            foreach (var t in new[] { "prod_records", "run_logs", "alarm_history", "device_data", "product_info" })
                Assert.Contains(t, tables);
            // Twelve indexes whose names start with idx_ are expected; SQLite returns COUNT(*) as
            // long, hence 12L.
            Assert.Equal(12L, _pdb.Database.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'idx_%'"));
            Assert.Equal("产品A", Assert.Single(Query("SELECT product_name FROM product_info").Rows.Cast<DataRow>())[0]);
        }

        [Fact]
        public void Production_StatsCountPassAndFail()
        {
            int first = _pdb.StartProduction("配方1", "B01", "SN001", "张工");
            int second = _pdb.StartProduction("配方1", "B01", "SN002");
            // Production starts return consecutive row ids.
            Assert.Equal(first + 1, second);
            _pdb.FinishProduction(first, true);
            _pdb.FinishProduction(second, false, "尺寸超差");

            // The stats tuple is (total, pass, fail, pass rate %): 2 records with 1 pass and 1
            // fail give 50.0. A start time of tomorrow matches nothing and gives all zeros, with a
            // rate of 0.0.
            Assert.Equal((2, 1, 1, 50.0), _pdb.GetProductionStats());
            Assert.Equal((0, 0, 0, 0.0), _pdb.GetProductionStats(DateTime.Now.AddDays(1)));
            var row = Query("SELECT result, remark, end_time, duration_ms FROM prod_records WHERE serial_no = 'SN002'").Rows[0];
            // A failed finish stores result 0 with its remark, and any finish fills end_time and
            // duration_ms.
            Assert.Equal((0L, "尺寸超差"), (row["result"], row["remark"]));
            Assert.NotEqual(DBNull.Value, row["end_time"]);
            Assert.NotEqual(DBNull.Value, row["duration_ms"]);
        }

        [Fact]
        public void RunLog_WritesLevels()
        {
            _pdb.LogInfo("流程", "启动");
            _pdb.LogWarn("设备", "温度偏高", "75℃");
            _pdb.LogError("设备", "通讯中断");
            // A call with all three arguments null still adds a row, and its level reads INFO.
            _pdb.WriteLog(null, null, null);

            var rows = Query("SELECT log_level, module, message, detail FROM run_logs ORDER BY id").Rows.Cast<DataRow>().ToList();
            Assert.Equal(new object[] { "INFO", "WARN", "ERROR", "INFO" }, rows.Select(r => r["log_level"]));
            Assert.Equal(("设备", "温度偏高", "75℃"), (rows[1]["module"], rows[1]["message"], rows[1]["detail"]));
        }

        [Fact]
        public void Alarms_AcknowledgeAndResolve()
        {
            int a1 = _pdb.RaiseAlarm("E001", "急停", 1, "急停按下", "面板");
            _pdb.RaiseAlarm("E002", "气压低", 2);
            // The active count includes every raised alarm that has not been resolved.
            Assert.Equal(2, _pdb.GetActiveAlarmCount());

            _pdb.AcknowledgeAlarm(a1, "李工");
            _pdb.ResolveAlarm(a1);

            // After being acknowledged and resolved, E001 no longer counts as active.
            // Acknowledging records who did it, and resolving sets is_resolved and end_time.
            Assert.Equal(1, _pdb.GetActiveAlarmCount());
            var row = Query("SELECT * FROM alarm_history WHERE alarm_code = 'E001'").Rows[0];
            Assert.Equal(("李工", 1L, 1L), (row["ack_by"], row["is_acknowledged"], row["is_resolved"]));
            Assert.NotEqual(DBNull.Value, row["end_time"]);
        }

        [Fact]
        public void DeviceData_HistoryIsOldestFirstAndLimitKeepsNewest()
        {
            _pdb.WriteDeviceData("PLC1", "temp", 20.5);
            // The batch tuples are (device, key, numeric value, text). A null number is stored as
            // DBNull, and text containing a quote is stored intact.
            _pdb.WriteDeviceDataBatch(new (string, string, double?, string)[]
            {
                ("PLC1", "temp", 21.25, null),
                ("PLC1", "temp", null, "it's hot"),
                ("PLC1", "pressure", 1.0, null)
            });

            var all = _pdb.QueryDeviceHistory("PLC1", "temp");
            Assert.Equal(new object[] { 20.5, 21.25, DBNull.Value }, all.Rows.Cast<DataRow>().Select(r => r["data_value"]));
            Assert.Equal("it's hot", all.Rows[2]["value_text"]);

            // Rows stay oldest first. The limit keeps the newest: from 20.5, 21.25, null it
            // returns 21.25, null. The pressure row is excluded by the key filter.
            var newest = _pdb.QueryDeviceHistory("PLC1", "temp", limit: 2);
            Assert.Equal(new object[] { 21.25, DBNull.Value }, newest.Rows.Cast<DataRow>().Select(r => r["data_value"]));
        }
    }
}
