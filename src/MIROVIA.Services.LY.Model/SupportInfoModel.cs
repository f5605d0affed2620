/*
 * Defines support-info types and items, a forbid or unforbid request by ids, batch requests by a
 * list of numbers or ids, and a slim drop-down item. Items link to their type by id and also carry
 * the type's number and name, plus creator, modifier and forbidder names. In ForbiddenModel,
 * ForbidStatus is a non-nullable int, so a request that never sets it reads 0, the unforbid value.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 辅助资料类型
    /// </summary>
    public class SupportInfoTypeModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 禁用状态：0 正常，1 禁用
        /// </summary>
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 辅助资料（报价方案、返利方案、国家等）
    /// </summary>
    public class SupportInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string EName { get; set; }
        public string Code { get; set; }
        public string Remarks { get; set; }
        public int? Seq { get; set; }
        /// <summary>
        /// SupportInfoTypeId is the link to the type. The type number and name that follow are
        /// separate fields, and nothing here keeps them in step with the id.
        /// </summary>
        public long? SupportInfoTypeId { get; set; }
        public string SupporInfoTypeNumber { get; set; }
        public string SupportInfoTypeName { get; set; }
        public int? ForbidStatus { get; set; }
        public string ForbidderName { get; set; }
        public string Forbiddate { get; set; }
        public long? CompanyId { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// IsDefault is a nullable int, as it is on channel entries.
        /// </summary>
        public int? IsDefault { get; set; }
        public long? CreaterId { get; set; }
        public string CreaterName { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModiferName { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 来源单据（BJFACX：报价方案查询）
        /// </summary>
        public string FormNO { get; set; }
        /// <summary>
        /// 查询方式：UnForbid 只查未禁用的
        /// </summary>
        public string MethodTypeName { get; set; }
    }

    /// <summary>
    /// 禁用/反禁用
    /// </summary>
    public class ForbiddenModel : BaseModel
    {
        /// <summary>
        /// Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 1 禁用，0 反禁用
        /// </summary>
        public int ForbidStatus { get; set; }
    }

    /// <summary>
    /// 按编号批量操作
    /// </summary>
    public class BatchOperateByNO : BaseModel
    {
        /// <summary>
        /// Numbers are passed as a list of strings rather than as one joined string.
        /// </summary>
        public List<string> NOCollection { get; set; }
    }

    /// <summary>
    /// 按Id批量操作
    /// </summary>
    public class BatchOperateById : BaseModel
    {
        /// <summary>
        /// Ids are strings here, unlike the long? Id fields, so each one needs parsing before it
        /// can be used as a number.
        /// </summary>
        public List<string> IdCollection { get; set; }
    }

    /// <summary>
    /// 辅助资料下拉选项
    /// </summary>
    public class SupportInfoDropDownModel
    {
        /// <summary>
        /// Drop-down items keep only the id, the number and both names.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string EName { get; set; }
    }
}
