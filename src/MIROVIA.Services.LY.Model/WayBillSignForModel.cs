using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单签收信息
    /// </summary>
    public class V_WayBillModel_SignFor : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// 签收备注
        /// </summary>
        public string SignRemarks { get; set; }
        /// <summary>
        /// 签收时间（签收轨迹的时间）
        /// </summary>
        public string SignDate { get; set; }
        /// <summary>
        /// 签收图片地址
        /// </summary>
        public List<string> ImageUri { get; set; }
        /// <summary>
        /// 1：签收后推送给租户的对接系统
        /// </summary>
        public int IsPush { get; set; }
        /// <summary>
        /// 要删除的图片（对象存储的文件名）
        /// </summary>
        public string fileName { get; set; }
    }
}
