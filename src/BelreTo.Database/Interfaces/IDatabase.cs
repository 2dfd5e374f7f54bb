using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using BelreTo.Database.Models;

namespace BelreTo.Database.Interfaces
{
    /// <summary>
    /// 数据库统一接口：每种数据库提供者（MySQL、SQLite…）实现它，并以 DatabaseProviderAttribute 标注
    /// </summary>
    public interface IDatabase : IDisposable
    {
        /// <summary>数据库唯一标识</summary>
        Guid Id { get; }

        /// <summary>数据库名称</summary>
        string Name { get; set; }

        /// <summary>提供者类型（如 mysql、sqlite）</summary>
        string ProviderType { get; }

        /// <summary>连接是否已打开</summary>
        bool IsConnected { get; }

        /// <summary>连接字符串（用于显示与保存）</summary>
        string ConnectionString { get; }

        /// <summary>应用配置</summary>
        void Configure(DatabaseConfig config);

        /// <summary>打开连接</summary>
        bool Open();

        /// <summary>异步打开连接</summary>
        Task<bool> OpenAsync();

        /// <summary>关闭连接</summary>
        void Close();

        /// <summary>异步关闭连接</summary>
        Task CloseAsync();

        /// <summary>测试连接（使用独立连接）</summary>
        (bool Success, string Message) TestConnection();

        /// <summary>异步测试连接</summary>
        Task<(bool Success, string Message)> TestConnectionAsync();

        /// <summary>执行非查询语句，返回受影响行数</summary>
        int ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null);

        /// <summary>异步执行非查询语句</summary>
        Task<int> ExecuteNonQueryAsync(string sql, IDictionary<string, object> parameters = null);

        /// <summary>执行查询，返回数据表</summary>
        DataTable ExecuteQuery(string sql, IDictionary<string, object> parameters = null);

        /// <summary>异步执行查询</summary>
        Task<DataTable> ExecuteQueryAsync(string sql, IDictionary<string, object> parameters = null);

        /// <summary>执行查询，返回第一行第一列</summary>
        object ExecuteScalar(string sql, IDictionary<string, object> parameters = null);

        /// <summary>异步执行标量查询</summary>
        Task<object> ExecuteScalarAsync(string sql, IDictionary<string, object> parameters = null);

        /// <summary>在一个事务中执行多条语句，任一失败则回滚并返回 false</summary>
        bool ExecuteTransaction(IEnumerable<string> sqlCommands);

        /// <summary>异步执行事务</summary>
        Task<bool> ExecuteTransactionAsync(IEnumerable<string> sqlCommands);

        /// <summary>获取所有表名</summary>
        List<string> GetTableNames();

        /// <summary>异步获取所有表名</summary>
        Task<List<string>> GetTableNamesAsync();

        /// <summary>获取表结构</summary>
        List<ColumnInfo> GetTableSchema(string tableName);

        /// <summary>异步获取表结构</summary>
        Task<List<ColumnInfo>> GetTableSchemaAsync(string tableName);
    }
}
