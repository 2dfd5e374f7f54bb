using System;
using System.IO;

namespace BelreTo.Database.Services
{
    /// <summary>
    /// 路径工具：产品目录等公共路径
    /// </summary>
    public static class PathHelper
    {
        /// <summary>产品根目录（每个产品一个子目录）；默认在应用程序目录下的 products，宿主程序可重新设置</summary>
        public static string ProductsDir { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "products");
    }
}
