/*
 * Command-line example that checks its four arguments, lists the available providers, then uses a
 * system database under folder/configs to initialize and log in the user, auditing the attempt. It
 * then points the products directory at folder/products and uses one product's database to record
 * a production run, an alarm and a device value before printing statistics. Exit code 2 means bad
 * usage and 1 means a failed step.
 */
using System;
using System.IO;
using BelreTo.Database;
using BelreTo.Database.Services;

namespace BelreTo.Database.Examples
{
    /// <summary>
    /// 快速示例：在指定目录下建系统库与产品库（SQLite），登录、记录一次生产、一条报警与一个设备值
    /// 用法：QuickStart &lt;目录&gt; &lt;用户名&gt; &lt;密码&gt; &lt;产品名&gt;
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("用法：QuickStart <目录> <用户名> <密码> <产品名>");
                return 2;
            }
            // The password, args[2], is read only where it is passed to ValidateUser.
            string folder = args[0], user = args[1], product = args[3];

            foreach (var p in DatabaseManager.Instance.GetAvailableProviders())
                Console.WriteLine($"提供者：{p.ProviderType}（{p.DisplayName}），需要服务器：{p.RequiresServer}");

            // The using block disposes the system database before any product work, including on
            // its early returns.
            using (var sys = new SystemDatabase(Path.Combine(folder, "configs")))
            {
                var init = sys.Initialize();
                Console.WriteLine(init.Message);
                if (!init.Success) return 1;

                var login = sys.ValidateUser(user, args[2]);
                Console.WriteLine($"登录 {user}：{login.Message}");
                // The audit entry is written before the success check, so failed logins are
                // recorded as well.
                sys.WriteAuditLog(user, "login", login.Message, "QuickStart", success: login.Success);
                if (!login.Success) return 1;
            }

            // Assigned before GetOrCreate, so that call runs with the new directory.
            PathHelper.ProductsDir = Path.Combine(folder, "products");
            var pdb = ProductDatabaseManager.GetOrCreate(product);
            var r = pdb.Initialize();
            Console.WriteLine(r.Message);
            if (!r.Success) return 1;

            // The serial number is "SN-" plus 14 digits of local time from year to second, and the
            // returned id ties FinishProduction to this run.
            int id = pdb.StartProduction("默认配方", "B001", "SN-" + DateTime.Now.ToString("yyyyMMddHHmmss"), user);
            pdb.FinishProduction(id, true);
            pdb.RaiseAlarm("A001", "示例报警", 2, "QuickStart 示例", "PLC1");
            pdb.WriteDeviceData("PLC1", "temperature", 25.5);

            var stats = pdb.GetProductionStats();
            Console.WriteLine($"产品 {product} 生产统计：总数 {stats.total}，合格 {stats.pass}，不合格 {stats.fail}，良率 {stats.yieldPercentage}%");
            Console.WriteLine($"未恢复报警：{pdb.GetActiveAlarmCount()}");
            ProductDatabaseManager.CloseAll();
            return 0;
        }
    }
}
