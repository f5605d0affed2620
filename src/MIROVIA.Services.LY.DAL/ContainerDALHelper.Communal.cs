/*
 * Maintains containers in T_SAL_CONTAINER: adding, editing, changing remarks and deleting, plus
 * exporting a customs list of the waybills inside a container. Add and modify first query for
 * another row with the same container number (FINSIDENO) and throw if one exists. Both then write
 * through the shared parameter set built by ContainerParameters. Delete is refused while any
 * T_SAL_CONTAINER_W row still links a waybill to the container. The export picks one of two
 * queries and hands the resulting table to WriteContainerExcel.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Container;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子：新增、修改、备注、删除，报关清单导出
    /// </summary>
    public static partial class ContainerDALHelper
    {
        /// <summary>
        /// 新增柜子（预装柜）；柜号不能重复
        /// </summary>
        public static bool AddContainer(ContainerModel containerModel)
        {
            // The blank-number check only happens when adding; ModifyContainer accepts a null
            // number and keeps the stored one.
            if (string.IsNullOrWhiteSpace(containerModel.InsideNO))
            {
                throw new Exception("柜号不能为空");
            }
            // The duplicate check uses the trimmed number, matching the trimmed value that
            // ContainerParameters inserts, so " A1 " clashes with an existing "A1".
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FINSIDENO=@InsideNO", new SqlParameter("@InsideNO", containerModel.InsideNO.Trim())).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜号" + containerModel.InsideNO + "已存在");
            }
            // New containers always start with status '预装柜'. The creator comes from the model's
            // CreaterId, not from a session. A LoadingDate that Convert.ToDateTime cannot parse
            // throws before anything is written.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO,FLOADINGDATE,FREMARKS,FSTATUS,FCREATERID,FCREATEDATE) values(@InsideNO,@LadingNO,@LoadingDate,@Remarks,'预装柜',@UserId,getdate())",
                ContainerParameters(containerModel, containerModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改柜子的柜号、提单号、装柜日期、备注；柜号不能与其他柜子重复
        /// </summary>
        public static bool ModifyContainer(ContainerModel containerModel, UserSession userSession)
        {
            // The container's own row is excluded by FID<>@Id. Keeping its current number passes,
            // but taking a number that another container already holds throws. A null number is
            // checked as "", which a real number never equals.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FINSIDENO=@InsideNO and FID<>@Id", new SqlParameter("@InsideNO", containerModel.InsideNO ?? ""), new SqlParameter("@Id", containerModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜号" + containerModel.InsideNO + "已存在");
            }
            // Each coalesce keeps the stored value when the parameter is DBNull, so null fields in
            // the model leave those columns unchanged. As a result this method cannot clear a
            // field.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER set FINSIDENO=coalesce(@InsideNO,FINSIDENO),FLADINGNO=coalesce(@LadingNO,FLADINGNO),FLOADINGDATE=coalesce(@LoadingDate,FLOADINGDATE),
 FREMARKS=coalesce(@Remarks,FREMARKS),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id", ContainerParameters(containerModel, userSession.UserId)) > 0;
        }

        /// <summary>
        /// 修改柜子备注
        /// </summary>
        public static bool ModifyContainerRemarks(ContainerModel containerModel, UserSession userSession)
        {
            // Unlike ModifyContainer, a null Remarks is written as DBNull here, so this call can
            // clear the remark.
            return SqlHelper.ExecuteSQL("update T_SAL_CONTAINER set FREMARKS=@Remarks,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id",
                new SqlParameter("@Remarks", (object)containerModel.Remarks ?? DBNull.Value), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Id", containerModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除柜子及其费用；柜内还有运单的不能删
        /// </summary>
        public static bool DeleteContainer(ContainerModel containerModel)
        {
            // A single link row in T_SAL_CONTAINER_W is enough to block the delete.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER_W where FCONTAINERID=@Id", new SqlParameter("@Id", containerModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜子已装有运单，不能删除");
            }
            // Fee rows go first, so no T_SAL_CONTAINER_FEE row is left pointing at a container
            // that has been removed. A null Id becomes 0.
            return SqlHelper.ExecuteSQL("delete from T_SAL_CONTAINER_FEE where FCONTAINERID=@Id; delete from T_SAL_CONTAINER where FID=@Id;", new SqlParameter("@Id", containerModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 导出报关清单：type 1 每票运单一行，type 2 按唛头、品名汇总
        /// </summary>
        public static string ExportAccountStatement_FenriRex(UserSession userSession, NewContainerModel containerModel, string type)
        {
            // Only the string "2" chooses the grouped query; any other value, null included, gives
            // one row per waybill. For example, three waybills with the same marks and goods
            // become one row with 票数 3 and their 件数, 重量, 体积 and 申报货值 added up.
            string sql = type == "2"
                ? @"select c.FINSIDENO 柜号,a.FMARKS 唛头,a.FGOODSNAME 品名,count(1) 票数,sum(a.FQTY) 件数,sum(a.FWEIGHT) 重量,sum(a.FVOLUME) 体积,sum(a.FTOTALDECLAREDVALUE) 申报货值
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_W w on w.FCONTAINERID=c.FID join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where c.FID=@Id group by c.FINSIDENO,a.FMARKS,a.FGOODSNAME order by a.FMARKS,a.FGOODSNAME"
                : @"select c.FINSIDENO 柜号,a.FNUMBER 运单号,a.FMARKS 唛头,a.FGOODSNAME 品名,a.FQTY 件数,a.FWEIGHT 重量,a.FVOLUME 体积,a.FTOTALDECLAREDVALUE 申报货值
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_W w on w.FCONTAINERID=c.FID join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where c.FID=@Id order by a.FNUMBER";
            // There is no row-count check here, so a container with no waybills still produces a
            // workbook that has only headers.
            DataTable dt = SqlHelper.Query(sql, new SqlParameter("@Id", containerModel.Id ?? 0)).Tables[0];
            return WriteContainerExcel("CustomsList", "报关清单", dt);
        }

        /// <summary>
        /// All six parameters are always supplied, so every statement that uses them gets a
        /// complete set. Null strings and a blank date become DBNull, which lets the coalesce in
        /// ModifyContainer keep existing values. The number is trimmed, and a null Id becomes 0.
        /// </summary>
        private static SqlParameter[] ContainerParameters(ContainerModel containerModel, long? userId)
        {
            return new[] {
                new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@InsideNO", (object)containerModel.InsideNO?.Trim() ?? DBNull.Value),
                new SqlParameter("@LadingNO", (object)containerModel.LadingNO ?? DBNull.Value), new SqlParameter("@Remarks", (object)containerModel.Remarks ?? DBNull.Value),
                new SqlParameter("@LoadingDate", string.IsNullOrWhiteSpace(containerModel.LoadingDate) ? (object)DBNull.Value : Convert.ToDateTime(containerModel.LoadingDate)),
                new SqlParameter("@UserId", (object)userId ?? DBNull.Value) };
        }
    }
}
