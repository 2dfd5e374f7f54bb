using System;
using System.Collections.Generic;

namespace BelreTo.Database.Models
{
    /// <summary>
    /// 数据库配置（可序列化为 JSON）
    /// </summary>
    public class DatabaseConfig
    {
        /// <summary>数据库唯一标识</summary>
        public Guid Id { get; set; }

        /// <summary>数据库名称</summary>
        public string Name { get; set; }

        /// <summary>提供者类型（如 mysql、sqlite）</summary>
        public string ProviderType { get; set; }

        /// <summary>完整连接字符串；设置后优先于下列各项</summary>
        public string ConnectionString { get; set; }

        /// <summary>服务器地址（SQLite 为数据库文件路径）</summary>
        public string Server { get; set; }

        /// <summary>端口</summary>
        public int Port { get; set; }

        /// <summary>数据库名</summary>
        public string DatabaseName { get; set; }

        /// <summary>用户名</summary>
        public string UserId { get; set; }

        /// <summary>密码</summary>
        public string Password { get; set; }

        /// <summary>连接超时（秒）</summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>附加连接参数</summary>
        public Dictionary<string, string> ExtraParams { get; set; }
    }
}
