using System;

namespace BelreTo.Database.Models
{
    /// <summary>
    /// 数据库提供者信息（由 DatabaseProviderAttribute 扫描得到）
    /// </summary>
    public class DatabaseProviderInfo
    {
        /// <summary>提供者类型</summary>
        public string ProviderType { get; set; }

        /// <summary>显示名称</summary>
        public string DisplayName { get; set; }

        /// <summary>实现类型</summary>
        public Type ImplementationType { get; set; }

        /// <summary>是否需要数据库服务器</summary>
        public bool RequiresServer { get; set; }

        /// <summary>描述</summary>
        public string Description { get; set; }
    }
}
