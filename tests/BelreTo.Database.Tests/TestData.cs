/*
 * Shared test helpers: a fresh temporary directory per call, a config for a local MariaDB test
 * database, and one scenario that can run against any IDatabase. The scenario opens the connection
 * and rebuilds the items table. It then checks parameter binding, a failing transaction, table and
 * schema lookups, and concurrent async calls, and closes at the end. Each check relies on the rows
 * left by the earlier steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Models;
using Xunit;

namespace BelreTo.Database.Tests
{
    /// <summary>测试公用：临时目录、MariaDB 测试库配置、两种提供者共用的操作</summary>
    internal static class TestData
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each call creates a separate
        /// directory; nothing here deletes it.
        /// </summary>
        public static string NewDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belreto-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>tests/run 在本机 MariaDB 上建的测试库与用户</summary>
        public static DatabaseConfig MySqlConfig(string password = "belreto_pw") => new DatabaseConfig
        {
            Name = "MySqlTest",
            ProviderType = "mysql",
            Server = "localhost",
            DatabaseName = "belreto_test",
            UserId = "belreto",
            Password = password,
            ConnectionTimeout = 5
        };

        /// <summary>建表、参数化插入、查询、标量、失败回滚的事务、表名、表结构、并发的异步调用</summary>
        public static void ExerciseProvider(IDatabase db)
        {
            Assert.True(db.Open());
            Assert.True(db.IsConnected);
            db.ExecuteNonQuery("DROP TABLE IF EXISTS items");
            db.ExecuteNonQuery("CREATE TABLE items (id INTEGER PRIMARY KEY, name VARCHAR(50) NOT NULL, qty INTEGER)");
            // The "name" key has no @ prefix, so the provider must accept both key forms. The
            // single quotes in the value only survive if it is sent as a parameter. The null qty
            // must read back as DBNull.
            Assert.Equal(1, db.ExecuteNonQuery("INSERT INTO items (id, name, qty) VALUES (@id, @name, @qty)",
                new Dictionary<string, object> { { "@id", 1 }, { "name", "螺丝 'M3'" }, { "@qty", null } }));

            var dt = db.ExecuteQuery("SELECT name, qty FROM items WHERE id = @id", new Dictionary<string, object> { { "@id", 1 } });
            Assert.Equal("螺丝 'M3'", dt.Rows[0]["name"]);
            Assert.Equal(DBNull.Value, dt.Rows[0]["qty"]);

            // The second insert reuses id 2, so the primary key rejects it. A false result with a
            // count still of 1 shows that the first insert was rolled back too.
            Assert.False(db.ExecuteTransaction(new[]
            {
                "INSERT INTO items (id, name) VALUES (2, 'b')",
                "INSERT INTO items (id, name) VALUES (2, 'dup')"
            }));
            Assert.Equal(1, Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(*) FROM items")));

            Assert.Contains("items", db.GetTableNames());
            var cols = db.GetTableSchema("items");
            // The columns must come back in declaration order; MaxLength 50 comes from
            // VARCHAR(50).
            Assert.Equal(new[] { "id", "name", "qty" }, cols.Select(c => c.ColumnName));
            Assert.True(cols[0].IsPrimaryKey);
            Assert.False(cols[1].IsNullable);
            Assert.Equal(50, cols[1].MaxLength);
            Assert.True(cols[2].IsNullable);

            // 同一实例上并发的异步写与读
            var writes = Enumerable.Range(10, 1000).Select(i => db.ExecuteNonQueryAsync(
                "INSERT INTO items (id, name) VALUES (@id, 'c')", new Dictionary<string, object> { { "@id", i } })).ToArray();
            // The writes use ids 10 to 1009, which never collide with id 1, so every read must
            // find the original row.
            var reads = Enumerable.Range(0, 1000).Select(i => db.ExecuteQueryAsync("SELECT name FROM items WHERE id = 1")).ToArray();
            Task.WhenAll(writes).Wait();
            Assert.All(Task.WhenAll(reads).Result, t => Assert.Equal("螺丝 'M3'", t.Rows[0]["name"]));
            // One original row plus 1000 inserts gives 1001, showing that no concurrent write was
            // lost.
            Assert.Equal(1001, Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(*) FROM items")));

            db.Close();
            Assert.False(db.IsConnected);
        }
    }
}
