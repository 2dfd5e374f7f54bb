/*
 * Picks and builds the configuration page for a product database. It uses the page type declared
 * on the provider class's DatabaseProviderAttribute when that type is a FrameworkElement, and
 * DefaultDatabaseConfigPage otherwise, which also serves as the fallback when creating the chosen
 * type fails or yields null. Pages implementing IDatabaseConfigPage are bound before being
 * returned.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using BelreTo.Database.Attributes;
using BelreTo.Database.Services;

namespace BelreTo.Database.UI
{
    /// <summary>
    /// 数据库配置页工厂：按产品数据库实际的提供者实现，自动挑选对应的配置页。
    /// <para>规则：读取 IDatabase 实现类上的 <see cref="DatabaseProviderAttribute.ConfigPageType"/>，
    /// 若该类型为 <see cref="FrameworkElement"/> 则实例化它；
    /// 否则回退到通用的 <see cref="DefaultDatabaseConfigPage"/>。</para>
    /// </summary>
    public static class DatabaseConfigPageFactory
    {
        /// <summary>
        /// 为给定产品数据库创建合适的配置页（页内部已绑定；外部请勿再重复绑定）。
        /// </summary>
        public static FrameworkElement Create(ProductDatabase database)
        {
            // 默认：通用配置页
            Type pageType = typeof(DefaultDatabaseConfigPage);

            // 若提供者实现声明了自己的配置页，则优先使用
            if (database?.Database != null)
            {
                // Passing false reads the attribute from the concrete class only, not from its
                // base classes.
                var attr = database.Database.GetType().GetCustomAttribute<DatabaseProviderAttribute>(false);
                if (attr?.ConfigPageType != null && typeof(FrameworkElement).IsAssignableFrom(attr.ConfigPageType))
                {
                    pageType = attr.ConfigPageType;
                }
            }

            FrameworkElement page = null;
            try
            {
                // Needs a public parameterless constructor; any exception is written to Debug
                // output and handled by the fallback below.
                page = Activator.CreateInstance(pageType) as FrameworkElement;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("创建数据库配置页 " + pageType.Name + " 失败: " + ex.Message);
            }
            if (page == null)
                page = new DefaultDatabaseConfigPage();

            // A null database still yields a page, which is left unbound.
            if (database != null && page is IDatabaseConfigPage configPage)
                configPage.BindDatabase(database);

            return page;
        }
    }
}
