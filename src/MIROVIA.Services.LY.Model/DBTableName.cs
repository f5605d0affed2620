namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 数据库表名
    /// </summary>
    public static class DBTableName
    {
        public const string Customer = "T_BD_CUSTOMER";
    }
}
