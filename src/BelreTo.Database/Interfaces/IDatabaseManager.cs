using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelreTo.Database.Models;

namespace BelreTo.Database.Interfaces
{
    /// <summary>
    /// 数据库管理器接口：多数据库实例的注册、查找、移除与配置保存
    /// </summary>
    public interface IDatabaseManager
    {
        /// <summary>获取所有可用的数据库提供者</summary>
        List<DatabaseProviderInfo> GetAvailableProviders();

        /// <summary>创建并注册一个数据库实例</summary>
        bool CreateDatabase(Guid id, DatabaseConfig config);

        /// <summary>异步创建并注册一个数据库实例</summary>
        Task<bool> CreateDatabaseAsync(Guid id, DatabaseConfig config);

        /// <summary>获取数据库实例，不存在返回 null</summary>
        IDatabase GetDatabase(Guid id);

        /// <summary>尝试获取数据库实例</summary>
        bool TryGetDatabase(Guid id, out IDatabase database);

        /// <summary>数据库是否存在</summary>
        bool ContainsDatabase(Guid id);

        /// <summary>获取所有数据库实例</summary>
        IReadOnlyCollection<IDatabase> GetAllDatabases();

        /// <summary>移除并释放指定数据库</summary>
        bool RemoveDatabase(Guid id);

        /// <summary>异步移除指定数据库</summary>
        Task<bool> RemoveDatabaseAsync(Guid id);

        /// <summary>移除并释放所有数据库</summary>
        void RemoveAllDatabases();

        /// <summary>按配置初始化所有数据库</summary>
        (bool Success, string Message) InitializeAllDatabases(DatabaseConfig[] configs);

        /// <summary>异步按配置初始化所有数据库</summary>
        Task<(bool Success, string Message)> InitializeAllDatabasesAsync(DatabaseConfig[] configs);

        /// <summary>获取所有数据库配置信息</summary>
        IReadOnlyList<DatabaseConfig> GetAllDatabaseConfigs();

        /// <summary>保存配置到 JSON 文件</summary>
        bool SaveConfig(string path = null);

        /// <summary>从 JSON 文件加载配置并初始化数据库</summary>
        (bool Success, string Message) LoadConfig(string path);
    }
}
