/*
 * Reads postcode ranges with their state names, optionally for one state only, ordered by range
 * start so that consecutive ranges come back in ascending order.
 */
using System.Collections.Generic;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model.API;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 邮编段所属州
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 查询邮编段与州（按州名过滤）
        /// </summary>
        public static List<PostcodeStateModel> QueryPostcodeState(PostcodeStateModel model)
        {
            // A NULL @StateName makes the first test true, so every range is returned; otherwise
            // only rows whose state name matches exactly are returned.
            return Transformation.DataTableToList<PostcodeStateModel>(SqlHelper.Query(@"select FID Id,FPOSTCODESTART PostcodeStart,FPOSTCODEEND PostcodeEnd,FSTATENAME StateName from T_BD_POSTCODE_STATE
 where cast(@StateName as varchar) is null or FSTATENAME=cast(@StateName as varchar) order by FPOSTCODESTART", new System.Data.SqlClient.SqlParameter("@StateName", (object)model.StateName ?? System.DBNull.Value)).Tables[0]);
        }
    }
}
