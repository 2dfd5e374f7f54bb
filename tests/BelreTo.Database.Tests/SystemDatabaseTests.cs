/*
 * Tests SystemDatabase in a fresh configs folder: creating system.db, seeding the admin account
 * and the permission keys once, login checks with failure counting, lockout and disabled accounts,
 * admin permissions, and filtering and paging of audit logs.
 */
using System;
using System.IO;
using System.Linq;
using BelreTo.Database.Services;
using Xunit;

namespace BelreTo.Database.Tests
{
    public class SystemDatabaseTests : IDisposable
    {
        /// <summary>
        /// The permission keys Initialize is expected to seed; the test compares its count with
        /// sys_permissions and its contents with the admin's permissions.
        /// </summary>
        private static readonly string[] SeededKeys =
        {
            "system.user.view", "system.user.manage", "system.role.view", "system.role.manage", "system.audit.view",
            "product.view", "product.manage", "recipe.view", "recipe.manage", "device.control",
            "flow.edit", "flow.run", "system.config"
        };

        private readonly string _configDir = Path.Combine(TestData.NewDir(), "configs");
        private readonly SystemDatabase _sys;

        public SystemDatabaseTests()
        {
            _sys = new SystemDatabase(_configDir);
            Assert.True(_sys.Initialize().Success);
        }

        public void Dispose() => _sys.Dispose();

        private object Scalar(string sql) => _sys.Database.ExecuteScalar(sql);

        [Fact]
        public void Initialize_CreatesTablesAdminAndPermissionsOnce()
        {
            Assert.True(File.Exists(Path.Combine(_configDir, "system.db")));
            Assert.True(_sys.IsConnected);
            var tables = _sys.Database.GetTableNames();
            foreach (var t in new[] { "sys_roles", "sys_permissions", "sys_users", "sys_user_roles", "sys_role_permissions", "sys_audit_logs" })
                Assert.Contains(t, tables);

            // A second instance initializing the same folder must not duplicate seed data: the
            // checks below still find one admin and 13 permission rows.
            using (var again = new SystemDatabase(_configDir))
                Assert.True(again.Initialize().Success);

            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM sys_users WHERE username = 'admin'"));
            Assert.Equal((long)SeededKeys.Length, Scalar("SELECT COUNT(*) FROM sys_permissions"));

            // Setting DefaultAdminPassword before Initialize on a fresh folder seeds the admin
            // with that password, so the default password is rejected.
            using (var other = new SystemDatabase(Path.Combine(TestData.NewDir(), "configs")) { DefaultAdminPassword = "Init#2026" })
            {
                Assert.True(other.Initialize().Success);
                Assert.Equal("密码错误", other.ValidateUser("admin", "admin123").Message);
                Assert.True(other.ValidateUser("admin", "Init#2026").Success);
            }
        }

        [Fact]
        public void ValidateUser_ChecksFieldsUserPasswordAndAccountState()
        {
            // A blank field is rejected before any user lookup, and an unknown user also returns
            // UserId 0.
            Assert.Equal((false, 0, "用户名或密码不能为空"), _sys.ValidateUser("admin", " "));
            Assert.Equal((false, 0, "用户不存在"), _sys.ValidateUser("nobody", "x"));

            // A wrong password still returns the user's id, which the next assertion checks, and
            // raises login_failed_count to 1. A later success resets the count to 0 and sets
            // last_login_at.
            var wrong = _sys.ValidateUser("admin", "admin");
            Assert.Equal((false, "密码错误"), (wrong.Success, wrong.Message));
            Assert.Equal(1L, Scalar("SELECT login_failed_count FROM sys_users WHERE username = 'admin'"));

            var ok = _sys.ValidateUser("admin", "admin123");
            Assert.Equal((true, "登录成功"), (ok.Success, ok.Message));
            Assert.Equal(wrong.UserId, ok.UserId);
            Assert.Equal(0L, Scalar("SELECT login_failed_count FROM sys_users WHERE username = 'admin'"));
            Assert.NotEqual(DBNull.Value, Scalar("SELECT last_login_at FROM sys_users WHERE username = 'admin'"));

            // Five failures in a row, starting from a reset count, lock the account, so even the
            // right password then gets 账号已锁定.
            for (int i = 0; i < 5; i++)
                Assert.Equal("密码错误", _sys.ValidateUser("admin", "wrong").Message);
            Assert.Equal("账号已锁定", _sys.ValidateUser("admin", "admin123").Message);
            // The account is still locked here, yet the disabled message is reported, so the
            // disabled check comes before the lock check.
            _sys.Database.ExecuteNonQuery("UPDATE sys_users SET is_enabled = 0");
            Assert.Equal("账号已禁用", _sys.ValidateUser("admin", "admin123").Message);
        }

        [Fact]
        public void Permissions_AdminHoldsEverySeededKey()
        {
            int adminId = _sys.ValidateUser("admin", "admin123").UserId;

            // Order is ignored. adminId + 1 is expected to be no user at all, so its permission
            // list is empty.
            Assert.Equal(SeededKeys.OrderBy(k => k), _sys.GetUserPermissions(adminId).OrderBy(k => k));
            Assert.True(_sys.HasPermission(adminId, "flow.run"));
            Assert.False(_sys.HasPermission(adminId, "flow.delete"));
            Assert.Empty(_sys.GetUserPermissions(adminId + 1));
        }

        [Fact]
        public void AuditLogs_FilterPageAndCount()
        {
            _sys.WriteAuditLog("admin", "login", "first", "auth");
            _sys.WriteAuditLog("operator", "login", "op", "auth");
            _sys.WriteAuditLog("admin", "edit", "recipe A", "recipe", success: false, errorMessage: "locked");
            _sys.WriteAuditLog("admin", "login", "second", "auth");

            // The username filter matches substrings: "dmi" finds the three admin rows and skips
            // operator. TotalCount counts every matching row, whatever the page.
            Assert.Equal(4, _sys.QueryAuditLogs().TotalCount);
            Assert.Equal(3, _sys.QueryAuditLogs(username: "dmi").TotalCount);
            Assert.Equal(3, _sys.QueryAuditLogs(actionType: "login").TotalCount);
            var recipe = _sys.QueryAuditLogs(module: "recipe").Data.Rows[0];
            // The failed entry is stored with result 0 and its error message.
            Assert.Equal(("recipe A", 0L, "locked"), (recipe["action_detail"], recipe["result"], recipe["error_message"]));

            // pageIndex is 1-based and rows come newest first: page 1 holds "second" and page 2
            // holds "first", while both pages report the full total of 2.
            var page1 = _sys.QueryAuditLogs(username: "adm", actionType: "login", pageIndex: 1, pageSize: 1);
            var page2 = _sys.QueryAuditLogs(username: "adm", actionType: "login", pageIndex: 2, pageSize: 1);
            Assert.Equal(2, page1.TotalCount);
            Assert.Equal("second", Assert.Single(page1.Data.Rows.Cast<System.Data.DataRow>())["action_detail"]);
            Assert.Equal("first", Assert.Single(page2.Data.Rows.Cast<System.Data.DataRow>())["action_detail"]);
        }
    }
}
