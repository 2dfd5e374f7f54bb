using BelreTo.Database.Services;

namespace BelreTo.Database.UI
{
    /// <summary>
    /// 数据库配置页接口：DatabaseConfigPageFactory 通过它把产品数据库绑定到配置页
    /// </summary>
    public interface IDatabaseConfigPage
    {
        /// <summary>当前绑定的产品数据库</summary>
        ProductDatabase Database { get; }

        /// <summary>绑定到一个产品数据库</summary>
        void BindDatabase(ProductDatabase database);
    }
}
