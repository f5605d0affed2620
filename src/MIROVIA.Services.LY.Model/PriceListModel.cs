/*
 * Defines the sales and cost price-list rows for sea and air freight, their query views, their
 * import batches and the result of copying a quotation scheme. Air rows inherit every sea field
 * and add only a start and end weight. Each V_ view inherits its row and adds display names. An
 * import batch pairs one scheme id with a list of rows. Cost rows have no scheme or salesperson,
 * but they carry a supplier name and a company.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 海运价目表（销售，属于报价方案）
    /// </summary>
    public class MarinePriceListModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 报价方案（辅助资料Id）
        /// </summary>
        public long? SchemeId { get; set; }
        /// <summary>
        /// The sales row holds both the channel id and the channel name, while the cost rows keep
        /// the channel name only on their views.
        /// </summary>
        public long? ChannelId { get; set; }
        /// <summary>
        /// 渠道名称（导入时按名称找渠道）
        /// </summary>
        public string ChannelName { get; set; }
        public string GoodsType { get; set; }
        public decimal? Price { get; set; }
        public long? CurrencyId { get; set; }
        /// <summary>
        /// Validity dates are plain strings, so their format and any comparison between them are
        /// left to the code that reads them.
        /// </summary>
        public string BegDate { get; set; }
        public string EndDate { get; set; }
        public long? SalerId { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 海运价目表查询
    /// </summary>
    public class V_MarinePriceListModel : MarinePriceListModel
    {
        public string SchemeName { get; set; }
        public string CurrencyName { get; set; }
    }

    /// <summary>
    /// 导入海运价目表
    /// </summary>
    public class ImportMarinePriceListModel : BaseModel
    {
        /// <summary>
        /// The batch has its own SchemeId, and every row in Data also has one; the two are separate
        /// values.
        /// </summary>
        public long? SchemeId { get; set; }
        public List<MarinePriceListModel> Data { get; set; }
    }

    /// <summary>
    /// 空运价目表（销售，属于报价方案），按重量段
    /// </summary>
    public class AirPriceListModel : MarinePriceListModel
    {
        /// <summary>
        /// Weight bounds are nullable decimals, so an unset bound reads null rather than 0.
        /// </summary>
        public decimal? StartWeight { get; set; }
        public decimal? EndWeight { get; set; }
    }

    /// <summary>
    /// 空运价目表查询；方案价目表查询时含海运行
    /// </summary>
    public class V_AirPriceListModel : AirPriceListModel
    {
        public string SchemeName { get; set; }
        public string CurrencyName { get; set; }
        /// <summary>
        /// 运输方式（空运/海运）
        /// </summary>
        public string TransportType { get; set; }
    }

    /// <summary>
    /// 导入空运价目表
    /// </summary>
    public class ImportAirPriceListModel : BaseModel
    {
        public long? SchemeId { get; set; }
        public List<AirPriceListModel> Data { get; set; }
    }

    /// <summary>
    /// 海运成本价目表
    /// </summary>
    public class MarineCostPriceListModel : BaseModel
    {
        /// <summary>
        /// Cost rows carry SupplierName and CompanyId where the sales rows have SchemeId and
        /// SalerId. They share no base type with the sales rows.
        /// </summary>
        public long? Id { get; set; }
        public long? ChannelId { get; set; }
        public string SupplierName { get; set; }
        public string GoodsType { get; set; }
        public decimal? Price { get; set; }
        public long? CurrencyId { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
        public long? CompanyId { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 海运成本价目表查询
    /// </summary>
    public class V_MarineCostPriceListModel : MarineCostPriceListModel
    {
        /// <summary>
        /// Channel and currency names are added only on the view; the cost row itself holds just
        /// the ids.
        /// </summary>
        public string ChannelName { get; set; }
        public string CurrencyName { get; set; }
    }

    /// <summary>
    /// 空运成本价目表，按重量段
    /// </summary>
    public class AirCostPriceListModel : MarineCostPriceListModel
    {
        public decimal? StartWeight { get; set; }
        public decimal? EndWeight { get; set; }
    }

    /// <summary>
    /// 空运成本价目表查询
    /// </summary>
    public class V_AirCostPriceListModel : AirCostPriceListModel
    {
        public string ChannelName { get; set; }
        public string CurrencyName { get; set; }
    }

    /// <summary>
    /// 按有效期复制报价方案的结果
    /// </summary>
    public class CopyQuotationSchemeResult
    {
        /// <summary>
        /// 是否需要确认（方案中没有当前有效的价目，未复制）
        /// </summary>
        public bool RequiresConfirmation { get; set; }
        public string ConfirmationMessage { get; set; }
        /// <summary>
        /// NewSchemeId and CopiedCount are not nullable, so a result where nothing was copied reads
        /// 0 for both unless they are set.
        /// </summary>
        public long NewSchemeId { get; set; }
        public int CopiedCount { get; set; }
    }
}
