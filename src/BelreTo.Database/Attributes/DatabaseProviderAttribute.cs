/*
 * Marks a class as a database provider and carries its metadata. The provider type is fixed by the
 * constructor, and the other properties are optional named arguments. A class can carry only one
 * such attribute, and subclasses do not inherit it.
 */
using System;

namespace BelreTo.Database.Attributes
{
    /// <summary>
    /// 数据库提供者标记：DatabaseManager 扫描带此属性的 IDatabase 实现
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class DatabaseProviderAttribute : Attribute
    {
        /// <summary>提供者类型（如 mysql、sqlite）</summary>
        public string ProviderType { get; }

        /// <summary>显示名称</summary>
        public string DisplayName { get; set; }

        /// <summary>是否需要数据库服务器</summary>
        public bool RequiresServer { get; set; }

        /// <summary>描述</summary>
        public string Description { get; set; }

        /// <summary>专属配置页类型（WPF FrameworkElement）；为空时使用通用配置页</summary>
        public Type ConfigPageType { get; set; }

        public DatabaseProviderAttribute(string providerType)
        {
            ProviderType = providerType;
            // DisplayName falls back to the provider type unless a named argument sets it.
            DisplayName = providerType;
        }
    }
}
