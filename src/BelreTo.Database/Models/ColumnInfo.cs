namespace BelreTo.Database.Models
{
    /// <summary>
    /// 表列信息
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>列名</summary>
        public string ColumnName { get; set; }

        /// <summary>数据类型</summary>
        public string DataType { get; set; }

        /// <summary>是否可空</summary>
        public bool IsNullable { get; set; }

        /// <summary>是否主键</summary>
        public bool IsPrimaryKey { get; set; }

        /// <summary>最大长度（0 表示不限或未知）</summary>
        public int MaxLength { get; set; }

        /// <summary>默认值</summary>
        public string DefaultValue { get; set; }

        /// <summary>列说明</summary>
        public string Description { get; set; }
    }
}
