/*
 * Keeps users, roles, permissions and audit logs in a SQLite file named system.db inside a given
 * configs directory, accessed through the IDatabase abstraction. The constructor only configures
 * the provider. Initialize must run first: it opens the file, creates the schema if missing, and
 * on first run seeds an admin role, user and permission set. After that, ValidateUser checks
 * salted SHA-256 hashes and counts failures toward a lock, permission lookups join through the
 * user-role and role-permission tables, and audit entries are written and paged. This class owns
 * the single _db instance and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelreTo.Database.Interfaces;
using BelreTo.Database.Models;
using BelreTo.Database.Providers;

namespace BelreTo.Database.Services
{
    /// <summary>
    /// 系统数据库管理器
    /// 管理 users / roles / permissions / audit_logs
    /// 独立于业务数据库，存储在项目 configs/system.db
    /// </summary>
    public class SystemDatabase : IDisposable
    {
        /// <summary>
        /// The only database handle this class uses; created in the constructor and disposed in
        /// Dispose.
        /// </summary>
        private readonly IDatabase _db;
        private readonly string _dbPath;
        private bool _disposed;

        /// <summary>系统数据库实例</summary>
        public IDatabase Database => _db;

        /// <summary>连接是否正常</summary>
        public bool IsConnected => _db?.IsConnected ?? false;

        /// <summary>首次初始化时创建的 admin 账号的初始密码（在 Initialize 之前设置）</summary>
        public string DefaultAdminPassword { get; set; } = "admin123";

        /// <summary>连续输错密码达到此次数即锁定账号</summary>
        private const int MaxLoginFailedCount = 5;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="configDir">configs 目录路径</param>
        public SystemDatabase(string configDir)
        {
            if (string.IsNullOrWhiteSpace(configDir))
                throw new ArgumentNullException(nameof(configDir));

            // Whatever configDir is, the file name is always system.db.
            _dbPath = Path.Combine(configDir, "system.db");

            // A fixed Id gives the system database the same identity on every run. For the SQLite
            // provider, the file path goes in Server.
            var config = new DatabaseConfig
            {
                Id = Guid.Parse("11111111-1111-1111-1111-111111111111"),
                Name = "SystemDB",
                ProviderType = "sqlite",
                Server = _dbPath
            };

            // Always SQLite, whatever other databases the application is configured to use.
            _db = new SqliteDatabase();
            _db.Configure(config);
        }

        /// <summary>
        /// 初始化：连接 + 建表 + 插入默认管理员
        /// </summary>
        public (bool Success, string Message) Initialize()
        {
            // Exceptions from schema creation or seeding are turned into a false result with the
            // exception text appended.
            try
            {
                // 确保目录存在
                var dir = Path.GetDirectoryName(_dbPath);
                // Creates the configs directory first so the database file has somewhere to live.
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Open reports failure as false instead of throwing, so this check is the only
                // failure signal from this step.
                if (!_db.Open())
                    return (false, "系统数据库打开失败");

                // The tables must exist before EnsureDefaultAdmin queries sys_users.
                CreateTables();
                EnsureDefaultAdmin();

                return (true, "系统数据库初始化成功");
            }
            catch (Exception ex)
            {
                return (false, "系统数据库初始化失败：" + ex.Message);
            }
        }

        // ========== 建表 ==========
        private void CreateTables()
        {
            // Every statement uses IF NOT EXISTS, so rerunning Initialize on an existing file
            // leaves the data intact. The UNIQUE constraints on role_name, permission_key,
            // username and both link pairs are what the later INSERT OR IGNORE statements rely on
            // to skip duplicates. created_at defaults to local time as "yyyy-MM-dd HH:mm:ss" text,
            // which QueryAuditLogs compares as strings.
            var commands = new[]
            {
                // 角色表
                @"CREATE TABLE IF NOT EXISTS sys_roles (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    role_name TEXT NOT NULL UNIQUE,
                    display_name TEXT,
                    description TEXT,
                    is_enabled INTEGER DEFAULT 1,
                    created_at TEXT DEFAULT (datetime('now','localtime')),
                    updated_at TEXT DEFAULT (datetime('now','localtime'))
                )",

                // 权限表
                @"CREATE TABLE IF NOT EXISTS sys_permissions (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    permission_key TEXT NOT NULL UNIQUE,
                    display_name TEXT,
                    category TEXT,
                    description TEXT,
                    created_at TEXT DEFAULT (datetime('now','localtime'))
                )",

                // 用户表
                @"CREATE TABLE IF NOT EXISTS sys_users (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    username TEXT NOT NULL UNIQUE,
                    password_hash TEXT NOT NULL,
                    salt TEXT NOT NULL,
                    display_name TEXT,
                    email TEXT,
                    is_enabled INTEGER DEFAULT 1,
                    is_locked INTEGER DEFAULT 0,
                    login_failed_count INTEGER DEFAULT 0,
                    last_login_at TEXT,
                    created_at TEXT DEFAULT (datetime('now','localtime')),
                    updated_at TEXT DEFAULT (datetime('now','localtime'))
                )",

                // 用户-角色关联
                @"CREATE TABLE IF NOT EXISTS sys_user_roles (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    user_id INTEGER NOT NULL,
                    role_id INTEGER NOT NULL,
                    created_at TEXT DEFAULT (datetime('now','localtime')),
                    UNIQUE(user_id, role_id)
                )",

                // 角色-权限关联
                @"CREATE TABLE IF NOT EXISTS sys_role_permissions (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    role_id INTEGER NOT NULL,
                    permission_id INTEGER NOT NULL,
                    created_at TEXT DEFAULT (datetime('now','localtime')),
                    UNIQUE(role_id, permission_id)
                )",

                // 审计日志表（核心表）
                @"CREATE TABLE IF NOT EXISTS sys_audit_logs (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    user_id INTEGER,
                    username TEXT,
                    action_type TEXT NOT NULL,
                    action_detail TEXT,
                    module TEXT,
                    ip_address TEXT,
                    result INTEGER DEFAULT 1,
                    error_message TEXT,
                    created_at TEXT DEFAULT (datetime('now','localtime'))
                )",

                // 索引
                "CREATE INDEX IF NOT EXISTS idx_audit_user ON sys_audit_logs(username)",
                "CREATE INDEX IF NOT EXISTS idx_audit_action ON sys_audit_logs(action_type)",
                "CREATE INDEX IF NOT EXISTS idx_audit_time ON sys_audit_logs(created_at)",
                "CREATE INDEX IF NOT EXISTS idx_user_roles_uid ON sys_user_roles(user_id)",
                "CREATE INDEX IF NOT EXISTS idx_role_perm_rid ON sys_role_permissions(role_id)"
            };

            // The whole list is passed as one batch. The boolean result is not read, so Initialize
            // continues to EnsureDefaultAdmin either way.
            _db.ExecuteTransaction(commands);
        }

        // ========== 默认管理员 ==========
        private void EnsureDefaultAdmin()
        {
            // 检查 admin 用户是否存在
            if (Convert.ToInt32(_db.ExecuteScalar("SELECT COUNT(*) FROM sys_users WHERE username = 'admin'")) > 0) return;

            // 确保 admin 角色存在
            int adminRoleId = Convert.ToInt32(_db.ExecuteScalar("SELECT id FROM sys_roles WHERE role_name = 'admin'"));
            // ExecuteScalar yields null when no row matches, and Convert.ToInt32(null) is 0.
            // AUTOINCREMENT ids start at 1, so 0 means the role is missing.
            if (adminRoleId == 0)
            {
                _db.ExecuteNonQuery(
                    "INSERT INTO sys_roles (role_name, display_name, description) VALUES ('admin', '系统管理员', '拥有全部权限')");
                // last_insert_rowid reports the row just inserted on this connection, so it must
                // follow the INSERT on the same connection.
                adminRoleId = Convert.ToInt32(_db.ExecuteScalar("SELECT last_insert_rowid()"));
            }

            // 创建 admin 用户
            string salt = GenerateSalt();
            // Every new user gets its own random salt. DefaultAdminPassword is read at this
            // moment, so changing it after Initialize has no effect on the stored admin.
            string hash = HashPassword(DefaultAdminPassword, salt);
            var userParams = new Dictionary<string, object>
            {
                { "@username", "admin" },
                { "@password_hash", hash },
                { "@salt", salt },
                { "@display_name", "系统管理员" }
            };
            _db.ExecuteNonQuery(
                "INSERT INTO sys_users (username, password_hash, salt, display_name) VALUES (@username, @password_hash, @salt, @display_name)",
                userParams);

            // Same last_insert_rowid pattern, here giving the new admin user's id.
            var adminUserId = Convert.ToInt32(_db.ExecuteScalar("SELECT last_insert_rowid()"));

            // 关联用户-角色
            var relParams = new Dictionary<string, object>
            {
                { "@user_id", adminUserId },
                { "@role_id", adminRoleId }
            };
            // The UNIQUE(user_id, role_id) constraint makes a repeated link a silent no-op.
            _db.ExecuteNonQuery(
                "INSERT OR IGNORE INTO sys_user_roles (user_id, role_id) VALUES (@user_id, @role_id)",
                relParams);

            // 插入基础权限
            SeedPermissions();
        }

        /// <summary>
        /// Reached only right after the admin user is created. Once admin exists,
        /// EnsureDefaultAdmin returns early, so entries added to this list later are not inserted
        /// into existing databases.
        /// </summary>
        private void SeedPermissions()
        {
            // Each tuple is (permission key, display name, category).
            var permissions = new[]
            {
                ("system.user.view", "查看用户", "用户管理"),
                ("system.user.manage", "管理用户", "用户管理"),
                ("system.role.view", "查看角色", "角色权限"),
                ("system.role.manage", "管理角色", "角色权限"),
                ("system.audit.view", "查看审计日志", "系统审计"),
                ("product.view", "查看产品", "产品管理"),
                ("product.manage", "管理产品", "产品管理"),
                ("recipe.view", "查看配方", "配方管理"),
                ("recipe.manage", "管理配方", "配方管理"),
                ("device.control", "设备控制", "设备操作"),
                ("flow.edit", "编辑流程", "流程编辑"),
                ("flow.run", "运行流程", "流程运行"),
                ("system.config", "系统配置", "系统设置")
            };

            // 先给 admin 角色分配所有权限
            int adminRoleId = Convert.ToInt32(_db.ExecuteScalar("SELECT id FROM sys_roles WHERE role_name = 'admin'"));

            // The id is looked up by key after inserting. When the insert is ignored because the
            // key already exists, last_insert_rowid would not refer to that row.
            foreach (var (key, name, cat) in permissions)
            {
                var p = new Dictionary<string, object> { { "@k", key }, { "@n", name }, { "@c", cat } };
                _db.ExecuteNonQuery(
                    "INSERT OR IGNORE INTO sys_permissions (permission_key, display_name, category) VALUES (@k, @n, @c)", p);

                // 获取 permission_id
                int pid = Convert.ToInt32(_db.ExecuteScalar("SELECT id FROM sys_permissions WHERE permission_key = @k",
                    new Dictionary<string, object> { { "@k", key } }));

                // Links the permission to the admin role; an existing link is ignored.
                var rp = new Dictionary<string, object> { { "@rid", adminRoleId }, { "@pid", pid } };
                _db.ExecuteNonQuery(
                    "INSERT OR IGNORE INTO sys_role_permissions (role_id, permission_id) VALUES (@rid, @pid)", rp);
            }
        }

        // ========== 用户认证 ==========
        /// <summary>验证用户登录，返回 (是否通过, 用户ID, 消息)</summary>
        public (bool Success, int UserId, string Message) ValidateUser(string username, string password)
        {
            // Blank input is rejected before any query; UserId 0 means no user was identified.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return (false, 0, "用户名或密码不能为空");

            var dt = _db.ExecuteQuery(
                "SELECT id, password_hash, salt, is_enabled, is_locked FROM sys_users WHERE username = @u",
                new Dictionary<string, object> { { "@u", username } });

            if (dt.Rows.Count == 0)
                return (false, 0, "用户不存在");

            // username is UNIQUE, so at most one row can match.
            var row = dt.Rows[0];
            int userId = Convert.ToInt32(row["id"]);
            string storedHash = row["password_hash"].ToString();
            string salt = row["salt"].ToString();
            bool isEnabled = Convert.ToInt32(row["is_enabled"]) == 1;
            bool isLocked = Convert.ToInt32(row["is_locked"]) == 1;

            // The enabled and locked checks come before the password, so such accounts get their
            // status back without a hash comparison or any change to the failure count.
            if (!isEnabled) return (false, userId, "账号已禁用");
            if (isLocked) return (false, userId, "账号已锁定");

            // Recomputes the hash with the stored salt and compares the lowercase hex strings
            // exactly.
            string inputHash = HashPassword(password, salt);
            if (inputHash != storedHash)
            {
                // Counting and locking happen in one UPDATE. SET expressions see the old row
                // values, so the CASE tests the old count plus one. With four earlier failures, a
                // fifth wrong password sets the count to 5 and is_locked to 1. Nothing in this
                // method clears a lock.
                _db.ExecuteNonQuery(
                    "UPDATE sys_users SET login_failed_count = login_failed_count + 1, " +
                    "is_locked = CASE WHEN login_failed_count + 1 >= @max THEN 1 ELSE is_locked END WHERE id = @id",
                    new Dictionary<string, object> { { "@id", userId }, { "@max", MaxLoginFailedCount } });
                return (false, userId, "密码错误");
            }

            // 登录成功，更新最后登录时间
            _db.ExecuteNonQuery(
                "UPDATE sys_users SET login_failed_count = 0, last_login_at = datetime('now','localtime') WHERE id = @id",
                new Dictionary<string, object> { { "@id", userId } });

            // The success path above resets the failure count, so only consecutive failures
            // accumulate.
            return (true, userId, "登录成功");
        }

        /// <summary>获取用户权限列表</summary>
        public List<string> GetUserPermissions(int userId)
        {
            var list = new List<string>();
            // DISTINCT collapses a permission granted through more than one role into one entry.
            // An unknown user id yields an empty list.
            var sql = @"
                SELECT DISTINCT p.permission_key
                FROM sys_permissions p
                INNER JOIN sys_role_permissions rp ON p.id = rp.permission_id
                INNER JOIN sys_user_roles ur ON rp.role_id = ur.role_id
                WHERE ur.user_id = @uid";
            var dt = _db.ExecuteQuery(sql, new Dictionary<string, object> { { "@uid", userId } });
            foreach (DataRow r in dt.Rows)
                list.Add(r["permission_key"].ToString());
            return list;
        }

        /// <summary>判断用户是否有指定权限</summary>
        public bool HasPermission(int userId, string permissionKey)
        {
            // COUNT(*) always returns exactly one row, so Rows[0] below is valid even with no
            // match. The count can exceed 1 when several roles grant the same key, hence the > 0
            // test.
            var sql = @"
                SELECT COUNT(*)
                FROM sys_permissions p
                INNER JOIN sys_role_permissions rp ON p.id = rp.permission_id
                INNER JOIN sys_user_roles ur ON rp.role_id = ur.role_id
                WHERE ur.user_id = @uid AND p.permission_key = @pk";
            var dt = _db.ExecuteQuery(sql,
                new Dictionary<string, object> { { "@uid", userId }, { "@pk", permissionKey } });
            return Convert.ToInt32(dt.Rows[0][0]) > 0;
        }

        // ========== 审计日志 ==========
        /// <summary>写审计日志</summary>
        public void WriteAuditLog(string username, string actionType, string actionDetail,
            string module = null, string ipAddress = null, bool success = true, string errorMessage = null)
        {
            try
            {
                var sql = @"INSERT INTO sys_audit_logs
                    (username, action_type, action_detail, module, ip_address, result, error_message)
                    VALUES (@u, @a, @d, @m, @ip, @r, @e)";
                // action_type is NOT NULL in the schema, so a null actionType makes the insert
                // fail, and the catch swallows it. user_id is never filled by this method.
                var p = new Dictionary<string, object>
                {
                    { "@u", username ?? (object)DBNull.Value },
                    { "@a", actionType },
                    { "@d", actionDetail ?? (object)DBNull.Value },
                    { "@m", module ?? (object)DBNull.Value },
                    { "@ip", ipAddress ?? (object)DBNull.Value },
                    { "@r", success ? 1 : 0 },
                    { "@e", errorMessage ?? (object)DBNull.Value }
                };
                _db.ExecuteNonQuery(sql, p);
            }
            catch { /* 审计日志写入失败不影响主流程 */ }
        }

        /// <summary>查询审计日志（分页）</summary>
        public (DataTable Data, int TotalCount) QueryAuditLogs(
            string username = null, string actionType = null, string module = null,
            DateTime? startTime = null, DateTime? endTime = null,
            int pageIndex = 1, int pageSize = 50)
        {
            // The WHERE clause includes only the filters supplied. The same parameter dictionary
            // serves both the count and the page query.
            var conditions = new List<string>();
            var p = new Dictionary<string, object>();

            if (!string.IsNullOrWhiteSpace(username))
            {
                // Substring match, so "adm" finds "admin"; % or _ typed by the caller also act as
                // LIKE wildcards.
                conditions.Add("username LIKE @u");
                p["@u"] = "%" + username + "%";
            }
            if (!string.IsNullOrWhiteSpace(actionType))
            {
                conditions.Add("action_type = @a");
                p["@a"] = actionType;
            }
            if (!string.IsNullOrWhiteSpace(module))
            {
                conditions.Add("module = @m");
                p["@m"] = module;
            }
            if (startTime.HasValue)
            {
                conditions.Add("created_at >= @st");
                // This format matches the stored created_at text, so string comparison orders
                // chronologically. Both bounds are inclusive to the second.
                p["@st"] = startTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (endTime.HasValue)
            {
                conditions.Add("created_at <= @et");
                p["@et"] = endTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }

            string where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            // 总数
            var countSql = "SELECT COUNT(*) FROM sys_audit_logs " + where;
            // The total counts every matching row, ignoring paging.
            int total = Convert.ToInt32(_db.ExecuteScalar(countSql, p));

            // 分页
            int offset = (pageIndex - 1) * pageSize;
            // Newest first by id. For example, pageIndex 3 with pageSize 50 gives offset 100,
            // which returns matching rows 101 through 150.
            var dataSql = @"
                SELECT * FROM sys_audit_logs " + where + @"
                ORDER BY id DESC
                LIMIT @limit OFFSET @offset";
            // Added only after the count query ran, so that query never saw these parameters.
            p["@limit"] = pageSize;
            p["@offset"] = offset;

            var dt = _db.ExecuteQuery(dataSql, p);
            return (dt, total);
        }

        // ========== 密码工具 ==========
        private static string GenerateSalt()
        {
            // 16 random bytes, Base64-encoded to a 24-character string stored in the salt column.
            using (var rng = new RNGCryptoServiceProvider())
            {
                var bytes = new byte[16];
                rng.GetBytes(bytes);
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the password followed by the salt and returns 64 lowercase hex
        /// characters. Changing this format would stop every stored hash from matching.
        /// </summary>
        private static string HashPassword(string password, string salt)
        {
            using (var sha256 = SHA256.Create())
            {
                var input = Encoding.UTF8.GetBytes(password + salt);
                var hash = sha256.ComputeHash(input);
                var sb = new StringBuilder();
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ========== IDisposable ==========
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // Disposal errors from the provider are ignored, and _disposed is still set.
                try { _db?.Dispose(); }
                catch { }
            }
            _disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and then does not touch _db.
        /// </summary>
        ~SystemDatabase()
        {
            Dispose(false);
        }
    }
}
