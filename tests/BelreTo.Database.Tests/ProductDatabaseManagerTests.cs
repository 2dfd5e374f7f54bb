/*
 * Tests the static ProductDatabaseManager: the folder layout under PathHelper.ProductsDir, the
 * default config, the per-product instance cache, saving and loading db.json, Recreate and Close.
 * The state is static and shared across tests, so the test points ProductsDir at a fresh directory
 * and ends with CloseAll.
 */
using System.IO;
using BelreTo.Database.Services;
using Xunit;

namespace BelreTo.Database.Tests
{
    public class ProductDatabaseManagerTests
    {
        [Fact]
        public void Configs_AreSavedLoadedAndCached()
        {
            var root = TestData.NewDir();
            PathHelper.ProductsDir = root;

            Assert.Equal(Path.Combine(root, "P1"), ProductDatabaseManager.GetProductDir("P1"));
            Assert.Equal(Path.Combine(root, "P1", "db.json"), ProductDatabaseManager.GetConfigPath("P1"));
            var config = ProductDatabaseManager.LoadConfig("P1");
            // With no db.json present, LoadConfig returns a default SQLite config named after the
            // product, with the file product.db in the product folder.
            Assert.Equal(("sqlite", "P1", Path.Combine(root, "P1", "product.db")), (config.ProviderType, config.Name, config.Server));

            var cached = ProductDatabaseManager.GetOrCreate("P1");
            // "p1" returns the cached "P1" instance, so cache keys ignore case. A blank name gives
            // null.
            Assert.Same(cached, ProductDatabaseManager.GetOrCreate("p1"));
            Assert.Null(ProductDatabaseManager.GetOrCreate(" "));

            var moved = Path.Combine(root, "data", "p1.db");
            config.Name = "other";
            config.Server = moved;
            Assert.True(ProductDatabaseManager.SaveConfig("P1", config));
            Assert.True(File.Exists(ProductDatabaseManager.GetConfigPath("P1")));
            var loaded = ProductDatabaseManager.LoadConfig("P1");
            // The saved name "other" comes back as "P1", so the loaded Name follows the product,
            // while the moved Server path is kept.
            Assert.Equal(("P1", moved), (loaded.Name, loaded.Server));

            // Recreate replaces the cached instance with one built from the saved config, and that
            // instance becomes what GetOrCreate returns afterwards.
            var recreated = ProductDatabaseManager.Recreate("P1");
            Assert.NotSame(cached, recreated);
            Assert.Equal(moved, recreated.Config.Server);
            Assert.True(recreated.Initialize().Success);
            Assert.True(File.Exists(moved));
            Assert.Same(recreated, ProductDatabaseManager.GetOrCreate("P1"));

            // Close drops the cached instance, so the next GetOrCreate builds a new one.
            ProductDatabaseManager.Close("P1");
            var reopened = ProductDatabaseManager.GetOrCreate("P1");
            Assert.NotSame(recreated, reopened);

            ProductDatabaseManager.CloseAll();
            Assert.NotSame(reopened, ProductDatabaseManager.GetOrCreate("P1"));
            ProductDatabaseManager.CloseAll();
        }
    }
}
