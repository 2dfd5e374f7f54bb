/*
 * A WPF page that shows a bound product database's name, provider, server and connection state,
 * lists its tables with row counts, and offers initialize, test, refresh and save buttons.
 * BindDatabase stores the database, sets the action buttons' enabled state and runs both refresh
 * methods. Each button handler acts on the stored ProductDatabase and then refreshes what it may
 * have changed. Saving copies the server text into the config, persists it through
 * ProductDatabaseManager, and rebinds the page to the recreated database.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Services;

namespace BelreTo.Database.UI
{
    /// <summary>
    /// 通用数据库配置页（数据库无关）：当数据库提供者未声明专属配置页时作为回退。
    /// </summary>
    public partial class DefaultDatabaseConfigPage : UserControl, IDatabaseConfigPage
    {
        /// <summary>
        /// A frozen brush is immutable, so one static instance can be shared by every page and
        /// across threads.
        /// </summary>
        static Brush Freeze(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }
        static readonly Brush ConnectedBrush = Freeze(76, 175, 80);   // Green
        static readonly Brush IdleBrush = Freeze(158, 158, 158);     // Gray

        private ProductDatabase _db;

        /// <summary>当前绑定的产品数据库上下文（实现 IDatabaseConfigPage）。</summary>
        public ProductDatabase Database => _db;

        public DefaultDatabaseConfigPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 绑定到一个产品数据库，自动读取配置、刷新状态与表列表。
        /// </summary>
        public void BindDatabase(ProductDatabase database)
        {
            _db = database;
            // Binding null disables the buttons and, through RefreshHeader, resets the display the
            // same way UnbindDatabase does.
            bool has = _db != null;
            BtnInit.IsEnabled = has;
            BtnTest.IsEnabled = has;
            BtnSave.IsEnabled = has;
            RefreshHeader();
            RefreshTables();
        }

        /// <summary>解绑并复位状态，用于外部切换绑定的产品库。</summary>
        public void UnbindDatabase()
        {
            // Clears the stored reference and the display only; the buttons keep their current
            // enabled state.
            _db = null;
            TxtProduct.Text = "-";
            TxtProvider.Text = "-";
            TxtServer.Text = "";
            TxtStatus.Text = "未绑定";
            StatusDot.Background = IdleBrush;
            TableList.Items.Clear();
        }

        private void RefreshHeader()
        {
            if (_db == null) { UnbindDatabase(); return; }
            TxtProduct.Text = string.IsNullOrEmpty(_db.ProductName) ? "-" : _db.ProductName;
            // A missing config or provider type is shown as SQLITE.
            TxtProvider.Text = (_db.Config?.ProviderType ?? "sqlite").ToUpperInvariant();
            TxtServer.Text = _db.Config?.Server ?? "";
            bool ok = _db.IsConnected;
            TxtStatus.Text = ok ? "已连接" : "未连接";
            StatusDot.Background = ok ? ConnectedBrush : IdleBrush;
        }

        private void RefreshTables()
        {
            TableList.Items.Clear();
            if (_db?.Database == null) return;
            // When not connected, a hint line stands in for the list and no table query runs.
            if (!_db.IsConnected) { TableList.Items.Add("(未连接 — 点「初始化/建表」或「测试连接」)"); return; }
            try
            {
                foreach (string n in _db.Database.GetTableNames())
                {
                    // -1 marks a failed count, and the table is then listed by name alone; a table
                    // Users with 12 rows shows as "Users    (12 行)".
                    long cnt = -1;
                    try
                    {
                        object o = _db.Database.ExecuteScalar("SELECT COUNT(*) FROM [" + n + "]", null);
                        if (o != null && o != DBNull.Value) cnt = Convert.ToInt64(o);
                    }
                    catch { /* 视图/权限等导致计数失败则忽略 */ }
                    TableList.Items.Add(cnt >= 0 ? string.Format("{0}    ({1} 行)", n, cnt) : n);
                }
            }
            catch (Exception ex)
            {
                TableList.Items.Add("读取表失败：" + ex.Message);
            }
        }

        private void BtnInit_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) { DialogHelper.ShowWarning("未绑定产品数据库", "警告"); return; }
            var r = _db.Initialize();
            RefreshHeader();
            RefreshTables();
            if (r.Success) DialogHelper.Success(r.Message);
            else DialogHelper.ShowError(r.Message, "错误");
        }

        private void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            if (_db?.Database == null) { DialogHelper.ShowWarning("未绑定产品数据库", "警告"); return; }
            var r = _db.Database.TestConnection();
            // Testing refreshes only the header; the table list keeps its previous content.
            RefreshHeader();
            if (r.Success) DialogHelper.Success(r.Message);
            else DialogHelper.ShowError(r.Message, "错误");
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshHeader();
            RefreshTables();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_db?.Config == null) { DialogHelper.ShowWarning("未绑定产品数据库", "警告"); return; }

            // Only the server field comes from the form; the whole config object is then saved.
            _db.Config.Server = TxtServer.Text?.Trim(); // 写入当前配置
            if (ProductDatabaseManager.SaveConfig(_db.ProductName, _db.Config))
            {
                // 立刻按新配置重建并重新绑定，实现「保存即生效」
                BindDatabase(ProductDatabaseManager.Recreate(_db.ProductName));
                DialogHelper.Success("配置已保存并生效");
            }
            else
            {
                DialogHelper.ShowError("配置保存失败（详见日志）", "错误");
            }
        }
    }
}
