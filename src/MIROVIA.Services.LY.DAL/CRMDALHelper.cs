/*
 * Reads and writes sales potentials (T_CRM_POTENTIAL) and customer services (T_CRM_SERVICE), and
 * keeps their follow-up records in one shared table, T_CRM_DATESTATUS, keyed by a text SrcType
 * ('商机' or '服务') and the source row's SrcId. The detail queries load one source row and then
 * attach its follow-ups through QueryDateStatus. Adding a follow-up goes through AddDateStatus,
 * which inserts the record and copies its Status onto the source row in the same batch. Deletes
 * remove the source's follow-ups and then the source row in one batch. Write methods return a bool
 * and report the outcome through the ref message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// CRM：商机、客户服务及其跟进状态
    /// </summary>
    public static class CRMDALHelper
    {
        /// <summary>
        /// Both potential queries select this same column list, so the list and the detail view
        /// hand DataTableToList rows of the same shape; a new column must be added here to appear
        /// in either.
        /// </summary>
        private const string PotentialFields = "Id,CustomerName,Contacts,Tel,Level,Remarks,Address,Stage,CustomerId,Status,AuditStatus,CallerId,CreaterId,CreateDate,ModifierId,ModifyDate";
        /// <summary>
        /// Column list shared by the service list query and the service detail query.
        /// </summary>
        private const string ServiceFields = "Id,CustomerId,Title,Contents,Status,CallerId,CreaterId,CreateDate,ModifierId,ModifyDate";

        #region 商机
        /// <summary>
        /// 获取商机信息（销售只看自己跟进的）
        /// </summary>
        public static List<PotentialModel> QueryPotentialInfo(PotentialModel potentialModel, UserSession userSession)
        {
            // "where 1=1" lets every optional filter below be appended as " and ..." without
            // tracking which filter comes first.
            StringBuilder sql = new StringBuilder("select " + PotentialFields + " from T_CRM_POTENTIAL where 1=1");
            // A null or non-positive CallerId makes the comparison false, so no caller filter is
            // added and every follower's potentials are listed.
            if (potentialModel.CallerId > 0) sql.AppendFormat(" and CallerId={0}", potentialModel.CallerId);
            if (potentialModel.Id > 0) sql.AppendFormat(" and Id={0}", potentialModel.Id);
            if (potentialModel.CustomerId > 0) sql.AppendFormat(" and CustomerId={0}", potentialModel.CustomerId);
            // Substring match on the customer name; single quotes are doubled because the value is
            // placed inside a quoted SQL literal, so "O'Neil" becomes 'O''Neil'.
            if (!string.IsNullOrWhiteSpace(potentialModel.CustomerName)) sql.AppendFormat(" and CustomerName like '%{0}%'", potentialModel.CustomerName.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(potentialModel.Status)) sql.AppendFormat(" and Status='{0}'", potentialModel.Status.Replace("'", "''"));
            // HasValue tests presence, not size, so AuditStatus 0 still filters; 0 is the value
            // new rows get and 1 is what ToExaminePotentialInfo sets.
            if (potentialModel.AuditStatus.HasValue) sql.AppendFormat(" and AuditStatus={0}", potentialModel.AuditStatus);
            // Newest potentials come first.
            sql.Append(" order by Id desc");
            return Transformation.DataTableToList<PotentialModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 商机信息详情：商机及其跟进记录（销售只看自己跟进的）
        /// </summary>
        public static PotentialModel QueryPotentialInfodetails(long id, long? callerId)
        {
            // For a null or zero callerId the comparison is false and no caller filter is added;
            // callerId 7 appends " and CallerId=7", so a row followed by someone else comes back
            // as null.
            PotentialModel potential = Transformation.DataTableToList<PotentialModel>(SqlHelper.Query("select " + PotentialFields + " from T_CRM_POTENTIAL where Id=@Id" + (callerId > 0 ? " and CallerId=" + callerId : ""), BaseDataDALHelper.P("@Id", id)).Tables[0]).FirstOrDefault();
            if (potential != null)
            {
                // Follow-ups are attached only when the row was found; a missing row returns null
                // without a second query.
                potential.Details = QueryDateStatus("商机", id);
            }
            return potential;
        }

        /// <summary>
        /// 添加商机信息：同名客户的商机已存在时不添加
        /// </summary>
        public static bool AddPotentialInfo(PotentialModel potentialModel, UserSession userSession, ref string message)
        {
            // Whitespace-only names are rejected as well as null or empty ones.
            if (string.IsNullOrWhiteSpace(potentialModel.CustomerName))
            {
                message = "客户名字不能为空";
                return false;
            }
            // The check is on the trimmed name against the whole table, not only the current
            // caller's rows; PotentialParameters trims the same way, so "  Acme " is checked and
            // stored as "Acme".
            if (SqlHelper.Query("select 1 from T_CRM_POTENTIAL where CustomerName=@CustomerName", BaseDataDALHelper.P("@CustomerName", potentialModel.CustomerName.Trim())).Tables[0].Rows.Count > 0)
            {
                message = "该客户的商机已存在";
                return false;
            }
            // Status and AuditStatus are fixed to '跟进中' and 0 here, whatever the model carries;
            // CreaterId is the session user.
            bool result = SqlHelper.ExecuteSQL(@"insert into T_CRM_POTENTIAL(CustomerName,Contacts,Tel,Level,Remarks,Address,Stage,CustomerId,Status,AuditStatus,CallerId,CreaterId,CreateDate)
                values(@CustomerName,@Contacts,@Tel,@Level,@Remarks,@Address,@Stage,@CustomerId,'跟进中',0,@CallerId,@UserId,now())",
                PotentialParameters(potentialModel, userSession).ToArray()) > 0;
            message = result ? "添加成功" : "添加失败";
            return result;
        }

        /// <summary>
        /// 修改商机信息
        /// </summary>
        public static bool UpDatePotentialInfo(PotentialModel potentialModel, UserSession userSession, ref string message)
        {
            // Id<>@Id leaves the row being edited out of the duplicate check, so saving it with
            // its own name passes; a null Id becomes 0, which compares unequal to every row.
            if (SqlHelper.Query("select 1 from T_CRM_POTENTIAL where CustomerName=@CustomerName and Id<>@Id", BaseDataDALHelper.P("@CustomerName", (potentialModel.CustomerName ?? "").Trim()), BaseDataDALHelper.P("@Id", potentialModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                message = "该客户的商机已存在";
                return false;
            }
            // The insert parameter list is reused, and @Id is added because only the update
            // statement needs it.
            List<SqlParameter> parameters = PotentialParameters(potentialModel, userSession);
            parameters.Add(BaseDataDALHelper.P("@Id", potentialModel.Id ?? 0));
            // Status and AuditStatus are not written here; they change only through
            // UpdatePotentialInfoStatus, ToExaminePotentialInfo and follow-ups.
            bool result = SqlHelper.ExecuteSQL(@"update T_CRM_POTENTIAL set CustomerName=@CustomerName,Contacts=@Contacts,Tel=@Tel,Level=@Level,Remarks=@Remarks,Address=@Address,Stage=@Stage,
                CustomerId=@CustomerId,CallerId=@CallerId,ModifierId=@UserId,ModifyDate=now() where Id=@Id", parameters.ToArray()) > 0;
            // Zero affected rows is reported as the potential not existing.
            message = result ? "修改成功" : "商机不存在";
            return result;
        }

        private static List<SqlParameter> PotentialParameters(PotentialModel potentialModel, UserSession userSession)
        {
            return new List<SqlParameter>
            {
                BaseDataDALHelper.P("@CustomerName", (potentialModel.CustomerName ?? "").Trim()), BaseDataDALHelper.P("@Contacts", potentialModel.Contacts), BaseDataDALHelper.P("@Tel", potentialModel.Tel),
                BaseDataDALHelper.P("@Level", potentialModel.Level), BaseDataDALHelper.P("@Remarks", potentialModel.Remarks), BaseDataDALHelper.P("@Address", potentialModel.Address),
                BaseDataDALHelper.P("@Stage", potentialModel.Stage), BaseDataDALHelper.P("@CustomerId", potentialModel.CustomerId),
                BaseDataDALHelper.P("@CallerId", potentialModel.CallerId ?? userSession.UserId), BaseDataDALHelper.P("@UserId", userSession.UserId)
            };
        }

        /// <summary>
        /// 修改商机状态
        /// </summary>
        public static bool UpdatePotentialInfoStatus(PotentialModel potentialModel, UserSession userSession)
        {
            // The status is written as given; a null Id becomes 0, matches no row and returns
            // false.
            return SqlHelper.ExecuteSQL("update T_CRM_POTENTIAL set Status=@Status,ModifierId=@UserId,ModifyDate=now() where Id=@Id",
                BaseDataDALHelper.P("@Status", potentialModel.Status), BaseDataDALHelper.P("@UserId", userSession.UserId), BaseDataDALHelper.P("@Id", potentialModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 转审核：未提交的商机转为待审核
        /// </summary>
        public static bool ToExaminePotentialInfo(PotentialModel potentialModel, UserSession userSession)
        {
            // The "AuditStatus=0" condition makes this a one-way step: a second call on the same
            // row matches nothing and returns false.
            return SqlHelper.ExecuteSQL("update T_CRM_POTENTIAL set AuditStatus=1,ModifierId=@UserId,ModifyDate=now() where Id=@Id and AuditStatus=0",
                BaseDataDALHelper.P("@UserId", userSession.UserId), BaseDataDALHelper.P("@Id", potentialModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除商机及其跟进记录
        /// </summary>
        public static bool DeletePotentialInfo(UserSession userSession, PotentialModel potentialModel, ref string message)
        {
            // Follow-up rows are deleted first in the same batch, so no follow-up is left pointing
            // at a removed SrcId.
            bool result = SqlHelper.ExecuteSQL("delete from T_CRM_DATESTATUS where SrcType='商机' and SrcId=@Id; delete from T_CRM_POTENTIAL where Id=@Id;", BaseDataDALHelper.P("@Id", potentialModel.Id ?? 0)) > 0;
            message = result ? "删除成功" : "商机不存在";
            return result;
        }

        /// <summary>
        /// 商机跟进：记下跟进状态，商机状态随之改变
        /// </summary>
        public static bool AddPotentialDetails(DateStatusModel dateStatusModel, UserSession userSession)
        {
            // The '商机' source type must match the literal used by DeletePotentialInfo and
            // QueryPotentialInfodetails, or the follow-ups would not be found or removed.
            return AddDateStatus("商机", "T_CRM_POTENTIAL", dateStatusModel, userSession);
        }
        #endregion

        #region 客户服务
        /// <summary>
        /// 添加客户服务
        /// </summary>
        public static bool AddServiceInfo(ServiceModel serviceModel, UserSession userSession, ref string message)
        {
            // Only Title is required; Contents may be empty.
            if (string.IsNullOrWhiteSpace(serviceModel.Title))
            {
                message = "服务内容不能为空";
                return false;
            }
            // New services start as '跟进中'; unlike potentials there is no duplicate check.
            bool result = SqlHelper.ExecuteSQL("insert into T_CRM_SERVICE(CustomerId,Title,Contents,Status,CallerId,CreaterId,CreateDate) values(@CustomerId,@Title,@Contents,'跟进中',@CallerId,@UserId,now())",
                ServiceParameters(serviceModel, userSession).ToArray()) > 0;
            message = result ? "添加成功" : "添加失败";
            return result;
        }

        /// <summary>
        /// 修改客户服务
        /// </summary>
        public static bool UpDateServiceInfo(ServiceModel serviceModel, UserSession userSession, ref string message)
        {
            // Shares its parameters with the insert and adds @Id; Status is not updated here, only
            // through follow-ups.
            List<SqlParameter> parameters = ServiceParameters(serviceModel, userSession);
            parameters.Add(BaseDataDALHelper.P("@Id", serviceModel.Id ?? 0));
            bool result = SqlHelper.ExecuteSQL("update T_CRM_SERVICE set CustomerId=@CustomerId,Title=@Title,Contents=@Contents,CallerId=@CallerId,ModifierId=@UserId,ModifyDate=now() where Id=@Id", parameters.ToArray()) > 0;
            message = result ? "修改成功" : "客户服务不存在";
            return result;
        }

        /// <summary>
        /// Builds the parameters for the service insert and update, with CallerId defaulting to the
        /// session user as for potentials.
        /// </summary>
        private static List<SqlParameter> ServiceParameters(ServiceModel serviceModel, UserSession userSession)
        {
            return new List<SqlParameter>
            {
                BaseDataDALHelper.P("@CustomerId", serviceModel.CustomerId), BaseDataDALHelper.P("@Title", serviceModel.Title), BaseDataDALHelper.P("@Contents", serviceModel.Contents),
                BaseDataDALHelper.P("@CallerId", serviceModel.CallerId ?? userSession.UserId), BaseDataDALHelper.P("@UserId", userSession.UserId)
            };
        }

        /// <summary>
        /// 删除客户服务及其跟进记录
        /// </summary>
        public static bool DeleteServiceInfo(UserSession userSession, ServiceModel serviceModel, ref string message)
        {
            // Same two-step delete as potentials, keyed by the '服务' source type.
            bool result = SqlHelper.ExecuteSQL("delete from T_CRM_DATESTATUS where SrcType='服务' and SrcId=@Id; delete from T_CRM_SERVICE where Id=@Id;", BaseDataDALHelper.P("@Id", serviceModel.Id ?? 0)) > 0;
            message = result ? "删除成功" : "客户服务不存在";
            return result;
        }

        /// <summary>
        /// 获取客户服务（销售只看自己跟进的）
        /// </summary>
        public static List<ServiceModel> QueryServiceInfo(ServiceModel serviceModel, UserSession userSession)
        {
            // Same optional-filter pattern as QueryPotentialInfo: null or non-positive ids add no
            // condition, and the list is newest first.
            StringBuilder sql = new StringBuilder("select " + ServiceFields + " from T_CRM_SERVICE where 1=1");
            if (serviceModel.CallerId > 0) sql.AppendFormat(" and CallerId={0}", serviceModel.CallerId);
            if (serviceModel.CustomerId > 0) sql.AppendFormat(" and CustomerId={0}", serviceModel.CustomerId);
            // Quotes are doubled because Status is placed inside a quoted literal.
            if (!string.IsNullOrWhiteSpace(serviceModel.Status)) sql.AppendFormat(" and Status='{0}'", serviceModel.Status.Replace("'", "''"));
            sql.Append(" order by Id desc");
            return Transformation.DataTableToList<ServiceModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 客户服务跟进
        /// </summary>
        public static bool AddServiceDetails(DateStatusModel dateStatusModel, UserSession userSession)
        {
            // Records a follow-up under '服务' and sets the service's Status to it.
            return AddDateStatus("服务", "T_CRM_SERVICE", dateStatusModel, userSession);
        }

        /// <summary>
        /// 客户服务详情：服务及其跟进记录
        /// </summary>
        public static ServiceModel QueryServiceInfodetails(ServiceModel serviceModel)
        {
            // A null Id becomes 0 and finds nothing; when a row is found its Id column is filled,
            // so Id.Value below is read from the loaded row.
            ServiceModel service = Transformation.DataTableToList<ServiceModel>(SqlHelper.Query("select " + ServiceFields + " from T_CRM_SERVICE where Id=@Id", BaseDataDALHelper.P("@Id", serviceModel.Id ?? 0)).Tables[0]).FirstOrDefault();
            if (service != null)
            {
                service.Details = QueryDateStatus("服务", service.Id.Value);
            }
            return service;
        }
        #endregion

        #region 跟进状态
        /// <summary>
        /// 删除跟进状态
        /// </summary>
        public static bool DeleteDateStatusInfo(UserSession userSession, DateStatusModel dateStatusModel, ref string message)
        {
            // Removes one follow-up only; the source row keeps the Status that follow-up had set.
            bool result = SqlHelper.ExecuteSQL("delete from T_CRM_DATESTATUS where Id=@Id", BaseDataDALHelper.P("@Id", dateStatusModel.Id ?? 0)) > 0;
            message = result ? "删除成功" : "跟进记录不存在";
            return result;
        }

        /// <summary>
        /// Latest follow-up date first, with Id breaking ties between records on the same date.
        /// </summary>
        private static List<DateStatusModel> QueryDateStatus(string srcType, long srcId)
        {
            return Transformation.DataTableToList<DateStatusModel>(SqlHelper.Query("select Id,SrcType,SrcId,FollowDate,Status,Remarks,CreaterId,CreateDate from T_CRM_DATESTATUS where SrcType=@SrcType and SrcId=@SrcId order by FollowDate desc,Id desc",
                BaseDataDALHelper.P("@SrcType", srcType), BaseDataDALHelper.P("@SrcId", srcId)).Tables[0]);
        }

        /// <summary>
        /// 记下跟进状态（来源须存在），来源的状态改为跟进状态
        /// </summary>
        private static bool AddDateStatus(string srcType, string srcTable, DateStatusModel dateStatusModel, UserSession userSession)
        {
            // Unlike the other writes this throws instead of returning false, so callers must
            // handle an exception for a blank status.
            if (string.IsNullOrWhiteSpace(dateStatusModel.Status))
            {
                throw new Exception("跟进状态不能为空");
            }
            DateTime followDate;
            // The insert selects from the source table, so when no source row has @SrcId nothing
            // is inserted and the update changes nothing, and the method returns false. srcTable
            // is formatted into the text and is only ever one of the two constant table names. A
            // FollowDate that is null or does not parse falls back to the current time.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_CRM_DATESTATUS(SrcType,SrcId,FollowDate,Status,Remarks,CreaterId,CreateDate) select @SrcType,Id,@FollowDate,@Status,@Remarks,@UserId,now() from {0} where Id=@SrcId;
                update {0} set Status=@Status,ModifierId=@UserId,ModifyDate=now() where Id=@SrcId;", srcTable),
                BaseDataDALHelper.P("@SrcType", srcType), BaseDataDALHelper.P("@SrcId", dateStatusModel.SrcId ?? 0), BaseDataDALHelper.P("@Status", dateStatusModel.Status),
                BaseDataDALHelper.P("@FollowDate", DateTime.TryParse(dateStatusModel.FollowDate, out followDate) ? followDate : DateTime.Now),
                BaseDataDALHelper.P("@Remarks", dateStatusModel.Remarks), BaseDataDALHelper.P("@UserId", userSession.UserId)) > 0;
        }
        #endregion
    }
}
