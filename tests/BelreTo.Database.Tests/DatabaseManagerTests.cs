/*
 * Tests the DatabaseManager registry: creating, finding and removing instances, rejecting bad
 * providers, keying each database by its own Id, and saving a JSON config and loading it back.
 * Every database is a SQLite file in a fresh test directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreTo.Database.Models;
using Xunit;

namespace BelreTo.Database.Tests
{
    public class DatabaseManagerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own directory and
        /// database files.
        /// </summary>
        private readonly string _dir = TestData.NewDir();

        /// <summary>
        /// Leaves Id unset, so the Guid passed to CreateDatabase, or the one the provider
        /// generates, decides the database's identity.
        /// </summary>
        private DatabaseConfig Sqlite(string name) =>
            new DatabaseConfig { Name = name, ProviderType = "sqlite", Server = Path.Combine(_dir, name + ".db") };

        [Fact]
        public async Task Registry_CreatesFindsAndRemovesDatabases()
        {
            using (var manager = new DatabaseManager())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                Assert.True(manager.CreateDatabase(a, Sqlite("a")));
                Assert.True(await manager.CreateDatabaseAsync(b, Sqlite("b")));

                Assert.Equal("a", manager.GetDatabase(a).Name);
                Assert.True(manager.TryGetDatabase(b, out var dbB));
                Assert.Equal("b", dbB.Name);
                // A random unknown Guid gives null from GetDatabase and false from TryGetDatabase
                // rather than an exception.
                Assert.Null(manager.GetDatabase(Guid.NewGuid()));
                Assert.False(manager.TryGetDatabase(Guid.NewGuid(), out _));
                Assert.Equal(2, manager.GetAllDatabases().Count);

                Assert.True(manager.RemoveDatabase(a));
                Assert.False(manager.ContainsDatabase(a));
                // A second removal of the same id reports false.
                Assert.False(await manager.RemoveDatabaseAsync(a));
                Assert.True(manager.ContainsDatabase(b));

                manager.RemoveAllDatabases();
                Assert.Empty(manager.GetAllDatabases());
            }
        }

        [Fact]
        public void Registry_RejectsUnknownAndEmptyProviders()
        {
            using (var manager = new DatabaseManager())
            {
                var oracle = new DatabaseConfig { Name = "ora", ProviderType = "oracle" };
                // CreateDatabase throws for an unknown provider type and for a blank one.
                // InitializeAllDatabases instead collects per-config errors as "name: error" plus
                // a success/failure count, and still registers the configs that worked.
                Assert.Throws<InvalidOperationException>(() => manager.CreateDatabase(Guid.NewGuid(), oracle));
                Assert.Throws<ArgumentException>(() => manager.CreateDatabase(Guid.NewGuid(), new DatabaseConfig { ProviderType = " " }));

                var (success, message) = manager.InitializeAllDatabases(new[] { Sqlite("ok"), oracle });
                Assert.False(success);
                Assert.Contains("成功 1 个，失败 1 个", message);
                Assert.Contains("ora: 未找到数据库提供者：oracle", message);
                Assert.Single(manager.GetAllDatabases());
            }
        }

        [Fact]
        public void Registry_DatabaseIsFoundByItsOwnId()
        {
            using (var manager = new DatabaseManager())
            {
                var id = Guid.NewGuid();
                manager.CreateDatabase(id, Sqlite("created"));
                // This config has no Id, so the SQLite provider makes one in Configure; the loop
                // below checks that the registry key matches that generated db.Id.
                Assert.True(manager.InitializeAllDatabases(new[] { Sqlite("initialized") }).Success);

                Assert.Equal(id, manager.GetAllDatabases().Single(d => d.Name == "created").Id);
                foreach (var db in manager.GetAllDatabases())
                {
                    Assert.True(manager.ContainsDatabase(db.Id));
                    Assert.Same(db, manager.GetDatabase(db.Id));
                    // Removing inside the loop relies on GetAllDatabases returning a collection
                    // that removal does not change.
                    Assert.True(manager.RemoveDatabase(db.Id));
                }
                Assert.Empty(manager.GetAllDatabases());
            }
        }

        [Fact]
        public void SavedConfig_LoadsTheSameDatabasesBack()
        {
            var path = Path.Combine(_dir, "cfg", "databases.json");
            var id = Guid.NewGuid();
            using (var manager = new DatabaseManager())
            {
                manager.CreateDatabase(id, Sqlite("line1"));
                var db = manager.GetDatabase(id);
                // The row is written through the first manager, whose disposal closes the file.
                // The second manager finds the same file only through the saved Server path and
                // Id.
                db.ExecuteNonQuery("CREATE TABLE t (v TEXT)");
                db.ExecuteNonQuery("INSERT INTO t VALUES ('kept')");
                Assert.True(manager.SaveConfig(path));
            }

            using (var loaded = new DatabaseManager())
            {
                Assert.True(loaded.LoadConfig(path).Success);
                var db = loaded.GetDatabase(id);
                Assert.Equal("line1", db.Name);
                Assert.Equal("sqlite", db.ProviderType);
                Assert.Equal("kept", db.ExecuteScalar("SELECT v FROM t"));

                // A missing file gives (false, message) instead of an exception.
                var (success, message) = loaded.LoadConfig(Path.Combine(_dir, "missing.json"));
                Assert.False(success);
                Assert.StartsWith("配置文件不存在", message);
            }
        }
    }
}
