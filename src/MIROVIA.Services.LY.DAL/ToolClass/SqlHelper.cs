/*
 * Runs SQL against PostgreSQL through Npgsql and builds SQL text from DataTables. Query and
 * ExecuteSQL each open a new connection from the configured connection string and copy
 * SqlParameter objects into Npgsql parameters. Query then renames the returned columns, which
 * arrive in lower case for unquoted names. The new spelling comes from the SQL text or, failing
 * that, from an embedded schema.sql that is loaded once and cached. TurnBatchInserOrUpdateSql and
 * TurnDeleteData only return statement text, quoting values through ToSqlValue, and leave
 * execution to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MIROVIA.Services.LY.Library;
using Npgsql;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 数据库访问（PostgreSQL）
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// Matches a letter or underscore followed by letters, digits or underscores. It is applied
        /// to query text and to schema.sql.
        /// </summary>
        private static readonly Regex Identifier = new Regex(@"[\p{L}_][\p{L}\p{N}_]*", RegexOptions.Compiled);
        /// <summary>
        /// A cache shared by all calls that stays null until a lookup first needs it.
        /// </summary>
        private static Dictionary<string, string> schemaSpelling;

        /// <summary>
        /// 执行查询，每个结果集一张表
        /// </summary>
        public static DataSet Query(string sql, params SqlParameter[] parameters)
        {
            DataSet ds = new DataSet();
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigHelper.GetDBConnectionValue()))
            using (NpgsqlCommand cmd = CreateCommand(conn, sql, parameters))
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd))
            {
                // Fill opens and closes the connection itself and adds one table per result set.
                adapter.Fill(ds);
            }
            foreach (DataTable table in ds.Tables)
            {
                // Each table is matched against the whole SQL text, not only its own statement.
                RestoreColumnNames(table, sql);
            }
            return ds;
        }

        /// <summary>
        /// 执行增删改，返回受影响行数
        /// </summary>
        public static int ExecuteSQL(string sql, params SqlParameter[] parameters)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigHelper.GetDBConnectionValue()))
            using (NpgsqlCommand cmd = CreateCommand(conn, sql, parameters))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 单表查询
        /// </summary>
        /// <param name="tableName">表名（可带连接）</param>
        /// <param name="where">以 and 开头的条件</param>
        /// <param name="fields">查询字段</param>
        /// <param name="orderBy">排序</param>
        /// <param name="groupBy">分组字段</param>
        /// <param name="withTable">查询前的语句（WITH 等）</param>
        public static DataTable SimpleSearch(string tableName, string where, string fields, string orderBy, string groupBy = "", string withTable = "")
        {
            StringBuilder sql = new StringBuilder();
            // withTable comes before select, so a WITH clause can define tableName. where is
            // appended after "where 1=1", so it must start with "and". For example, " and FID=1"
            // gives "where 1=1 and FID=1".
            sql.AppendFormat("{0} select {1} from {2} where 1=1 {3}", withTable, fields, tableName, where);
            if (!string.IsNullOrWhiteSpace(groupBy))
            {
                sql.AppendFormat(" group by {0}", groupBy);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                sql.AppendFormat(" order by {0}", orderBy);
            }
            DataSet ds = Query(sql.ToString());
            // Returns the last result set, so row-returning statements in withTable do not replace
            // the select's result.
            return ds.Tables[ds.Tables.Count - 1];
        }

        /// <summary>
        /// 由表生成批量新增或修改语句：有 FID 的行修改，其余新增
        /// </summary>
        /// <param name="dt">数据（TableName 为表名）</param>
        /// <param name="ids">修改行的 FID 与新增行的 FGUID，逗号分隔</param>
        /// <param name="isHaveGuid">Y：新增行生成 FGUID</param>
        /// <param name="ignoreNull">1：空值的列不写入</param>
        public static string TurnBatchInserOrUpdateSql(DataTable dt, ref string ids, string isHaveGuid = "N", int ignoreNull = 0)
        {
            StringBuilder sql = new StringBuilder();
            List<string> keys = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                // With ignoreNull 1 the columns are chosen per row, so inserts into the same table
                // may have different column lists.
                List<DataColumn> columns = dt.Columns.Cast<DataColumn>()
                    .Where(c => ignoreNull != 1 || !(row[c] is DBNull)).ToList();
                DataColumn idColumn = columns.FirstOrDefault(c => c.ColumnName.Equals("FID", StringComparison.OrdinalIgnoreCase));
                string id = idColumn == null ? "" : row[idColumn].ToString();
                // FID is found case-insensitively and used only in the where clause. Without an
                // FID column, Remove(null) does nothing and every row becomes an insert.
                columns.Remove(idColumn);
                // A blank or "0" FID marks a new row. For example, FID 15 gives "update T set
                // A='x' where FID='15';" and adds 15 to ids.
                if (!string.IsNullOrWhiteSpace(id) && id != "0")
                {
                    sql.AppendFormat("update {0} set {1} where FID={2};", dt.TableName,
                        string.Join(",", columns.Select(c => c.ColumnName + "=" + ToSqlValue(row[c]))), ToSqlValue(id));
                    keys.Add(id);
                    continue;
                }
                List<string> names = columns.Select(c => c.ColumnName).ToList();
                List<string> values = columns.Select(c => ToSqlValue(row[c])).ToList();
                // Only with "Y" does an insert contribute a key. Otherwise inserted rows add
                // nothing to ids.
                if (isHaveGuid == "Y")
                {
                    string guid = Guid.NewGuid().ToString().ToUpper();
                    int index = names.FindIndex(n => n.Equals("FGUID", StringComparison.OrdinalIgnoreCase));
                    // A missing FGUID column is appended with a new upper-case GUID. A blank value
                    // is replaced with one. An existing value is kept and reported as the key.
                    if (index < 0)
                    {
                        names.Add("FGUID");
                        values.Add(ToSqlValue(guid));
                    }
                    else if (string.IsNullOrWhiteSpace(row[columns[index]].ToString()))
                    {
                        values[index] = ToSqlValue(guid);
                    }
                    else
                    {
                        guid = row[columns[index]].ToString();
                    }
                    keys.Add(guid);
                }
                sql.AppendFormat("insert into {0}({1}) values({2});", dt.TableName, string.Join(",", names), string.Join(",", values));
            }
            // ids lists update FIDs and insert GUIDs in row order. An empty table gives "" for
            // both ids and the SQL.
            ids = string.Join(",", keys);
            return sql.ToString();
        }

        /// <summary>
        /// 由表生成批量新增或修改语句（out 调用形式）
        /// </summary>
        public static string TurnBatchInserOrUpdateSql(DataTable dt, out string ids, string isHaveGuid = "N", long ignoreNull = 0)
        {
            ids = "";
            // Seeds ids and casts ignoreNull, then delegates to the ref form.
            return TurnBatchInserOrUpdateSql(dt, ref ids, isHaveGuid, (int)ignoreNull);
        }

        /// <summary>
        /// 生成按 FID 批量删除的语句
        /// </summary>
        public static string TurnDeleteData(string ids, string tableName)
        {
            // Blank items are dropped and each id is quoted. For example, "3, ,5" gives "delete
            // from T where FID in ('3','5');".
            string[] idList = ids.Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).Select(ToSqlValue).ToArray();
            return string.Format("delete from {0} where FID in ({1});", tableName, string.Join(",", idList));
        }

        /// <summary>
        /// Null and DBNull become unquoted null, and DateTime keeps milliseconds. Other values use
        /// invariant culture, so decimals use '.', and single quotes are doubled, so it's becomes
        /// 'it''s'.
        /// </summary>
        private static string ToSqlValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return "null";
            }
            if (value is DateTime)
            {
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
            }
            if (value is bool)
            {
                return (bool)value ? "'1'" : "'0'";
            }
            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection conn, string sql, SqlParameter[] parameters)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            foreach (SqlParameter p in parameters ?? new SqlParameter[0])
            {
                // The leading '@' is trimmed from each name, and a null value is sent as DBNull.
                cmd.Parameters.AddWithValue(p.ParameterName.TrimStart('@'), p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// PostgreSQL 返回小写列名：按语句或 schema.sql 中的写法还原
        /// </summary>
        private static void RestoreColumnNames(DataTable table, string sql)
        {
            Dictionary<string, string> spelling = new Dictionary<string, string>();
            foreach (Match m in Identifier.Matches(sql))
            {
                string lower = m.Value.ToLowerInvariant();
                // For each lower-case form, the first spelling in the SQL text wins.
                if (!spelling.ContainsKey(lower))
                {
                    spelling[lower] = m.Value;
                }
            }
            foreach (DataColumn column in table.Columns)
            {
                string name;
                // The SQL text takes priority over schema.sql. Lookup is case-sensitive on the
                // returned name, so only lower-case names are remapped. For example, fnumber
                // becomes FNUMBER when the query says w.FNUMBER.
                if (spelling.TryGetValue(column.ColumnName, out name) || SchemaSpelling().TryGetValue(column.ColumnName, out name))
                {
                    // The rename is skipped when another column already has that name, since
                    // DataTable names must be unique.
                    if (!table.Columns.Contains(name) || table.Columns[name] == column)
                    {
                        column.ColumnName = name;
                    }
                }
            }
        }

        private static Dictionary<string, string> SchemaSpelling()
        {
            if (schemaSpelling == null)
            {
                Dictionary<string, string> spelling = new Dictionary<string, string>();
                // The resource must be embedded under exactly this name. A missing resource gives
                // a null stream, which StreamReader rejects by throwing.
                using (Stream stream = typeof(SqlHelper).Assembly.GetManifestResourceStream("schema.sql"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    foreach (Match m in Identifier.Matches(reader.ReadToEnd()))
                    {
                        string lower = m.Value.ToLowerInvariant();
                        // Only identifiers containing an upper-case letter are stored, and the
                        // first seen wins.
                        if (lower != m.Value && !spelling.ContainsKey(lower))
                        {
                            spelling[lower] = m.Value;
                        }
                    }
                }
                // The cache is assigned only after it is complete. If reading throws, it stays
                // null and the next call tries again.
                schemaSpelling = spelling;
            }
            return schemaSpelling;
        }
    }
}
