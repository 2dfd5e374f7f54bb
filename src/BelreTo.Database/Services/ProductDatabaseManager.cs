/*
 * Caches one ProductDatabase per product name, ignoring case, and reads or writes each product's
 * db.json holding its DatabaseConfig. GetOrCreate and Recreate build instances from LoadConfig,
 * which falls back to a SQLite file in the product folder when no usable config exists. All cache
 * access goes through one lock. Instances handed out are not opened, so callers still run
 * Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using BelreTo.Database.Models;

namespace BelreTo.Database.Services
{
    /// <summary>
    /// 产品数据库缓存管理：每个产品一个数据库，按产品名缓存
    /// </summary>
    public static class ProductDatabaseManager
    {
        /// <summary>
        /// OrdinalIgnoreCase means "LineA" and "linea" share one cached instance.
        /// </summary>
        private static readonly Dictionary<string, ProductDatabase> _cache
            = new Dictionary<string, ProductDatabase>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _sync = new object();

        /// <summary>产品目录</summary>
        public static string GetProductDir(string productName)
        {
            // A null name yields the products root folder itself.
            return Path.Combine(PathHelper.ProductsDir, productName ?? "");
        }

        /// <summary>db.json 路径</summary>
        public static string GetConfigPath(string productName)
        {
            return Path.Combine(GetProductDir(productName), "db.json");
        }

        /// <summary>取（或创建缓存）产品数据库</summary>
        public static ProductDatabase GetOrCreate(string productName)
        {
            // Blank names return null instead of a database.
            if (string.IsNullOrWhiteSpace(productName)) return null;

            lock (_sync)
            {
                // A cached entry is returned as is, whether or not it has been initialized.
                if (_cache.TryGetValue(productName, out var cached) && cached != null)
                    return cached;

                var config = LoadConfig(productName);
                var pdb = new ProductDatabase(config);
                _cache[productName] = pdb;
                return pdb;
            }
        }

        /// <summary>强制关闭并重建缓存</summary>
        public static ProductDatabase Recreate(string productName)
        {
            if (string.IsNullOrWhiteSpace(productName)) return null;

            lock (_sync)
            {
                // The old instance is disposed before a new one is built from the reloaded config,
                // so a changed db.json takes effect. The replacement is not initialized.
                if (_cache.TryGetValue(productName, out var cached))
                {
                    try { cached?.Dispose(); } catch { }
                    _cache.Remove(productName);
                }

                var config = LoadConfig(productName);
                var pdb = new ProductDatabase(config);
                _cache[productName] = pdb;
                return pdb;
            }
        }

        /// <summary>
        /// 读取产品数据库配置；文件不存在返回默认 SQLite 配置
        /// </summary>
        public static DatabaseConfig LoadConfig(string productName)
        {
            // Any read or JSON error is swallowed and the default SQLite config is returned, e.g.
            // Products/A/product.db with a fresh Id.
            var dir = GetProductDir(productName);

            try
            {
                var cfgFile = GetConfigPath(productName);
                if (File.Exists(cfgFile))
                {
                    var config = JsonConvert.DeserializeObject<DatabaseConfig>(File.ReadAllText(cfgFile));
                    if (config != null)
                    {
                        // Name is overwritten with the requested product name, whatever the file
                        // says.
                        config.Name = productName;
                        return config;
                    }
                }
            }
            catch { }

            return new DatabaseConfig
            {
                Id = Guid.NewGuid(),
                Name = productName,
                ProviderType = "sqlite",
                Server = Path.Combine(dir, "product.db")
            };
        }

        /// <summary>写入 db.json</summary>
        public static bool SaveConfig(string productName, DatabaseConfig config)
        {
            if (string.IsNullOrWhiteSpace(productName) || config == null) return false;

            try
            {
                var dir = GetProductDir(productName);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Only the file is written; a cached instance keeps its old config until Recreate.
                config.Name = productName;
                File.WriteAllText(GetConfigPath(productName),
                    JsonConvert.SerializeObject(config, Formatting.Indented));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>从缓存关闭产品数据库</summary>
        public static void Close(string productName)
        {
            if (string.IsNullOrWhiteSpace(productName)) return;
            lock (_sync)
            {
                if (_cache.TryGetValue(productName, out var pdb))
                {
                    try { pdb?.Dispose(); } catch { }
                    _cache.Remove(productName);
                }
            }
        }

        /// <summary>关闭所有缓存的产品数据库</summary>
        public static void CloseAll()
        {
            lock (_sync)
            {
                // Each dispose error is swallowed, so one failing instance does not stop the rest
                // from closing.
                foreach (var kv in _cache)
                {
                    try { kv.Value?.Dispose(); } catch { }
                }
                _cache.Clear();
            }
        }
    }
}
