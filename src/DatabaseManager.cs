/*
 * Keeps a registry of IDatabase instances keyed by Guid and guarded by one lock. Each instance is
 * built from a DatabaseConfig: its ProviderType is matched, ignoring case, against provider
 * classes found by reflection in the executing assembly and the DLLs in the application directory.
 * CreateDatabase is the path every registration takes: it resolves the provider, configures a new
 * instance, swaps it into the dictionary and then disposes any instance it replaced.
 * InitializeAllDatabases and LoadConfig feed config arrays through CreateDatabase, while
 * SaveConfig writes configs rebuilt from the registered instances back to JSON. Every removal
 * takes instances out under the lock and disposes them after releasing it, and the async variants
 * run the synchronous methods on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BelreTo.Database.Attributes;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Models;

namespace BelreTo.Database
{
    /// <summary>
    /// 数据库管理器 - 负责多数据库实例的统一管理（单例 + 线程安全）
    /// </summary>
    public class DatabaseManager : IDatabaseManager, IDisposable
    {
        //延迟加载，首次访问时才创建实例
        private static readonly Lazy<DatabaseManager> _instance = new Lazy<DatabaseManager>(() => new DatabaseManager(), true);

        /// <summary>
        /// 获取单例实例（线程安全）
        /// </summary>
        public static DatabaseManager Instance => _instance.Value;

        /// <summary>
        /// Registered instances by id; every read and write of this dictionary happens inside a
        /// lock on _sync, since Instance is shared across threads.
        /// </summary>
        private readonly Dictionary<Guid, IDatabase> _databases;
        private readonly object _sync = new object();

        // 数据库提供者缓存（扫描一次后再用）
        private List<DatabaseProviderInfo> _providers;
        /// <summary>
        /// A separate lock, so the reflection scan in GetAvailableProviders does not block registry
        /// lookups that lock _sync.
        /// </summary>
        private readonly object _providerLock = new object();

        /// <summary>
        /// 构造函数（保留 public 以便需要时可以创建独立实例）
        /// </summary>
        public DatabaseManager()
        {
            _databases = new Dictionary<Guid, IDatabase>();
        }

        /// <summary>
        /// 获取所有可用的数据库提供者（自动扫描实现了 IDatabase 的类型）
        /// </summary>
        /// <returns>数据库提供者信息列表</returns>
        public List<DatabaseProviderInfo> GetAvailableProviders()
        {
            lock (_providerLock)
            {
                // Once set, the list is reused for the manager's lifetime, so DLLs added after the
                // first call are not seen; callers get a copy and cannot change the cache.
                if (_providers != null)
                    return _providers.ToList();

                // Assigned before the scan, so if the scan throws, whatever was added so far stays
                // cached and later calls do not rescan.
                _providers = new List<DatabaseProviderInfo>();

                try
                {
                    foreach (Type implType in ScanImplementations<IDatabase>())
                    {
                        // Only classes carrying DatabaseProviderAttribute become providers; the
                        // attribute's ProviderType is the key that CreateDatabaseInstance matches.
                        var attr = implType.GetCustomAttribute<DatabaseProviderAttribute>();
                        if (attr == null)
                            continue; // 跳过没有属性的实现

                        _providers.Add(new DatabaseProviderInfo
                        {
                            ProviderType = attr.ProviderType,
                            DisplayName = attr.DisplayName,
                            ImplementationType = implType,
                            RequiresServer = attr.RequiresServer,
                            Description = attr.Description
                        });
                    }
                }
                catch
                {
                    // 扫描失败时忽略，返回已扫描到的部分
                }

                return _providers.ToList();
            }
        }

        /// <summary>
        /// 根据配置创建数据库实例（工厂方法）
        /// </summary>
        /// <param name="config">配置，包含 ProviderType 与连接信息</param>
        private IDatabase CreateDatabaseInstance(DatabaseConfig config)
        {
            // FirstOrDefault takes the first case-insensitive hit, so if two implementations
            // declare the same ProviderType, the one scanned first wins.
            var provider = GetAvailableProviders().FirstOrDefault(p =>
                string.Equals(p.ProviderType, config.ProviderType, StringComparison.OrdinalIgnoreCase));

            if (provider == null)
                throw new InvalidOperationException($"未找到数据库提供者：{config.ProviderType}");

            // 使用必须含公共无参构造函数
            var instance = (IDatabase)Activator.CreateInstance(provider.ImplementationType);
            // Configure receives the caller's config object, whose Id CreateDatabase has already
            // set to the registry key.
            instance.Configure(config);
            return instance;
        }

        /// <summary>
        /// 扫描实现指定接口的类型
        /// </summary>
        /// <typeparam name="TInterface">接口</typeparam>
        /// <returns>找到的实现类型集合</returns>
        private static List<Type> ScanImplementations<TInterface>()
        {
            var result = new List<Type>();
            var interfaceType = typeof(TInterface);

            // 获取当前执行的程序集
            var currentAsm = Assembly.GetExecutingAssembly();
            // The executing assembly is scanned first, and its full name is compared in the loop
            // below so it is not loaded and scanned a second time.
            ScanAssembly(currentAsm, interfaceType, result);

            // 查找应用程序目录下的所有程序集
            try
            {
                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                // Only DLLs directly in BaseDirectory are examined; subfolders are skipped.
                foreach (var dll in System.IO.Directory.GetFiles(appPath, "*.dll", System.IO.SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // Reading the assembly name first means a DLL that is not a .NET assembly
                        // throws here and is skipped by the inner catch before any load is
                        // attempted.
                        var asmName = AssemblyName.GetAssemblyName(dll);
                        if (asmName.FullName == currentAsm.FullName)
                            continue; // 已经扫描过了

                        // Each assembly loaded here stays loaded in the current AppDomain.
                        var asm = Assembly.Load(asmName);
                        ScanAssembly(asm, interfaceType, result);
                    }
                    catch
                    {
                        // 忽略无法加载的程序集
                    }
                }
            }
            catch
            {
                // 忽略无法访问的目录
            }

            return result;
        }

        private static void ScanAssembly(Assembly asm, Type interfaceType, List<Type> result)
        {
            try
            {
                // If GetTypes throws for this assembly, no type from it is added, because the
                // exception comes before any element is returned.
                foreach (var t in asm.GetTypes())
                {
                    //是否为抽象类，接口类，是否能赋值给接口类
                    if (t.IsAbstract || t.IsInterface || !t.IsClass)
                        continue;

                    // IsAssignableFrom accepts classes that implement the interface directly or
                    // through a base class.
                    if (!interfaceType.IsAssignableFrom(t))
                        continue;

                    result.Add(t);
                }
            }
            catch
            {
                // 忽略无法加载的程序集
            }
        }

        /// <summary>
        /// 创建并注册一个数据库实例（同步）
        /// </summary>
        /// <param name="id">数据库唯一标识符</param>
        /// <param name="config">数据库配置</param>
        public bool CreateDatabase(Guid id, DatabaseConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrWhiteSpace(config.ProviderType)) throw new ArgumentException("ProviderType 不能为空", nameof(config));

            // The caller's config object is modified in place.
            config.Id = id; // 实例 Id 与注册 Id 一致
            // The instance is built and configured before the lock is taken, so a failed provider
            // lookup or Configure call throws to the caller and leaves any existing registration
            // for this id untouched.
            var instance = CreateDatabaseInstance(config);

            IDatabase previous = null;
            lock (_sync)
            {
                _databases.TryGetValue(id, out previous);
                // Indexer assignment replaces an existing entry under the same id instead of
                // throwing, so calling again with the same id swaps the instance.
                _databases[id] = instance;
            }

            // 如果之前有实例，释放它
            if (previous != null && !ReferenceEquals(previous, instance))
            {
                // Exceptions from disposing the replaced instance are swallowed, so the new
                // registration still reports success.
                try { previous.Dispose(); } catch { }
            }

            // Returns true on every path that does not throw; failures reach the caller only as
            // exceptions.
            return true;
        }

        public Task<bool> CreateDatabaseAsync(Guid id, DatabaseConfig config)
        {
            return Task.Run(() => CreateDatabase(id, config));
        }

        /// <summary>
        /// 获取数据库实例
        /// </summary>
        /// <param name="id">数据库ID</param>
        public IDatabase GetDatabase(Guid id)
        {
            lock (_sync)
            {
                // Returns null for an unknown id; the caller gets the registered object itself.
                return _databases.TryGetValue(id, out var db) ? db : null;
            }
        }

        /// <summary>
        /// 尝试获取数据库实例（推荐）
        /// </summary>
        public bool TryGetDatabase(Guid id, out IDatabase database)
        {
            lock (_sync)
            {
                return _databases.TryGetValue(id, out database);
            }
        }

        /// <summary>
        /// 数据库是否存在
        /// </summary>
        public bool ContainsDatabase(Guid id)
        {
            lock (_sync)
            {
                return _databases.ContainsKey(id);
            }
        }

        /// <summary>
        /// 获取所有数据库实例（只读集合）
        /// </summary>
        public IReadOnlyCollection<IDatabase> GetAllDatabases()
        {
            lock (_sync)
            {
                // ToList copies the values under the lock, so later registry changes do not show
                // up in the returned collection.
                return _databases.Values.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// 移除并释放指定数据库（同步）
        /// </summary>
        public bool RemoveDatabase(Guid id)
        {
            IDatabase database = null;
            lock (_sync)
            {
                // Lookup and removal share one lock, so two concurrent removals of the same id
                // cannot both obtain the instance and dispose it.
                if (_databases.TryGetValue(id, out database))
                    _databases.Remove(id);
            }

            if (database != null)
            {
                try { database.Dispose(); } catch { }
                // Returns true whenever an entry was removed, even if its Dispose threw.
                return true;
            }

            return false;
        }

        /// <summary>
        /// 异步移除指定数据库
        /// </summary>
        public Task<bool> RemoveDatabaseAsync(Guid id)
        {
            return Task.Run(() => RemoveDatabase(id));
        }

        /// <summary>
        /// 清空所有已注册数据库实例（释放资源）
        /// </summary>
        public void RemoveAllDatabases()
        {
            List<IDatabase> snapshot;

            lock (_sync)
            {
                // Copy and Clear happen together under the lock; disposal runs afterwards so a
                // slow or failing Dispose does not hold the lock.
                snapshot = _databases.Values.ToList();
                _databases.Clear();
            }

            foreach (var db in snapshot)
            {
                try { db.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// 初始化并连接所有数据库（同步版本）
        /// </summary>
        public (bool Success, string Message) InitializeAllDatabases(DatabaseConfig[] configs)
        {
            // A null array counts as success with nothing created.
            if (configs == null) return (true, "无配置");

            var errors = new List<string>();
            int successCount = 0;

            foreach (var config in configs)
            {
                try
                {
                    // A config with an empty Id gets a fresh Guid, so loading the same file twice
                    // registers new entries each time; a config with an Id replaces whatever is
                    // registered under it.
                    Guid id = config.Id == Guid.Empty ? Guid.NewGuid() : config.Id;
                    CreateDatabase(id, config);
                    successCount++;
                }
                catch (Exception ex)
                {
                    // A failure is recorded and the loop continues; for example, three configs
                    // with one unknown provider return (false, "成功 2 个，失败 1 个：…") and leave two
                    // instances registered.
                    errors.Add((config.Name ?? config.ProviderType) + ": " + ex.Message);
                }
            }

            if (errors.Count == 0)
                return (true, $"成功初始化 {successCount} 个数据库");
            return (false, $"成功 {successCount} 个，失败 {errors.Count} 个：{string.Join("; ", errors)}");
        }

        public Task<(bool Success, string Message)> InitializeAllDatabasesAsync(DatabaseConfig[] configs)
        {
            return Task.Run(() => InitializeAllDatabases(configs));
        }

        /// <summary>
        /// 获取所有数据库配置信息
        /// </summary>
        public IReadOnlyList<DatabaseConfig> GetAllDatabaseConfigs()
        {
            // Each config is rebuilt from the instance's Id, Name, ProviderType and
            // ConnectionString only, and every other field keeps its default.
            var result = new List<DatabaseConfig>();
            lock (_sync)
            {
                foreach (var db in _databases.Values)
                {
                    result.Add(new DatabaseConfig
                    {
                        Id = db.Id,
                        Name = db.Name,
                        ProviderType = db.ProviderType,
                        ConnectionString = db.ConnectionString
                    });
                }
            }
            return result.AsReadOnly();
        }

        // 配置文件路径
        private string _configPath;

        /// <summary>
        /// 保存当前配置到JSON文件（使用 Newtonsoft.Json）
        /// </summary>
        public bool SaveConfig(string path = null)
        {
            try
            {
                // An explicit path wins and becomes the remembered path; with no argument, the
                // path from the last SaveConfig or LoadConfig is reused.
                string target = path ?? _configPath;
                // A missing path throws into the catch below, so the caller only sees false.
                if (string.IsNullOrWhiteSpace(target))
                    throw new ArgumentException("配置文件路径不能为空", nameof(path));

                _configPath = target;

                var configs = GetAllDatabaseConfigs();
                // 使用 Newtonsoft.Json 进行序列化
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(configs, Newtonsoft.Json.Formatting.Indented);

                string dir = System.IO.Path.GetDirectoryName(target);
                // A bare file name has an empty directory part, so no directory is created and the
                // file is written relative to the current directory.
                if (!string.IsNullOrWhiteSpace(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                System.IO.File.WriteAllText(target, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 从JSON文件加载并初始化所有数据库配置（使用 Newtonsoft.Json）
        /// </summary>
        public (bool Success, string Message) LoadConfig(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                    return (false, "配置文件不存在：" + path);

                // The path is remembered before reading and parsing, so a later SaveConfig() with
                // no argument writes here even if this load fails.
                _configPath = path;
                string json = System.IO.File.ReadAllText(path);
                // 使用 Newtonsoft.Json 进行反序列化
                var arr = Newtonsoft.Json.JsonConvert.DeserializeObject<DatabaseConfig[]>(json);
                // A JSON null or an empty array counts as success and leaves the registry
                // untouched.
                if (arr == null || arr.Length == 0)
                    return (true, "配置为空");

                // 直接调用 InitializeAllDatabases 并返回其结果
                return InitializeAllDatabases(arr);
            }
            catch (Exception ex)
            {
                return (false, "加载配置失败：" + ex.Message);
            }
        }

        #region IDisposable

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization skips the finalizer once Dispose has run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing.
            if (_disposed) return;

            // The finalizer passes false, so the registered databases are not disposed on that
            // path.
            if (disposing)
            {
                // 释放托管资源：释放所有数据库
                RemoveAllDatabases();
            }

            _disposed = true;
        }

        ~DatabaseManager()
        {
            Dispose(false);
        }

        #endregion
    }
}
