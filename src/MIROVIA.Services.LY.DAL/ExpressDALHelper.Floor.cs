/*
 * Covers warehouse handling of arrived express parcels: receiving, field updates, box volumes,
 * photos with OCR, parcel volumes, shelving and shelf lookups. AddExpress either turns a forecast
 * row into a received one through ModifyExpress or inserts a new row. Both append box rows through
 * VolumeSql and take pieces, weight and volume from the box sums in SumVolumes. Images pass
 * through SaveExpressImage, which writes a temp file, uploads it, deletes it and records the URI.
 * Single-box edits rerun SumVolumeSql so the express totals follow its boxes, and most writes log
 * through WriteExpressLog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 到货快递：仓库作业（收货、一体机推送、拍照、体积、上架）
    /// </summary>
    public static partial class ExpressDALHelper
    {
        /// <summary>
        /// 到货快递的查询列（含客户编号、名称）
        /// </summary>
        internal const string ExpressFields = @"select e.FID Id,e.FEXPRESSNO ExpressNO,e.FCUSTOMERID CustomerId,c.FNUMBER CustomerNumber,c.FNAME CustomerName,e.FSTATUS Status,e.FPCS Pcs,e.FWEIGHT Weight,e.FVOLUME Volume,
 e.FSTORAGEDATE StorageDate,e.FCREATEDATE CreateDate,e.FSTOCKID StockId,e.FSHELFNO ShelfNO,e.FIMAGECOUNT FIMAGECOUNT,e.FISFORECAST IsForecast,e.FGOODSNAME GoodsName,e.FEXPRESSTYPE ExpressType,
 e.FGROUPID GroupId,e.FPARENTID ParentId,e.FREMARKS Remarks,e.FPDF PDF,e.FSHIPPINGMARKS ShippingMarks from T_SAL_DELIVERYEXPRESS e left join T_BD_CUSTOMER c on c.FID=e.FCUSTOMERID where 1=1";

        /// <summary>
        /// 写到货快递的操作日志
        /// </summary>
        internal static void WriteExpressLog(UserSession userSession, long? expressId, string operateType, object data)
        {
            // A null session logs user 0; Contents repeats the operation type and the payload is
            // stored as JSON.
            CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession == null ? 0 : userSession.UserId, BillId = expressId, TableName = "T_SAL_DELIVERYEXPRESS", OperateDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), OperateType = operateType, Contents = operateType, JsonData = JsonConvert.SerializeObject(data) });
        }

        /// <summary>
        /// 快递的件数、重量、体积：有箱时取各箱之和
        /// </summary>
        private static void SumVolumes(ExpressModel model)
        {
            // Only a non-empty box list overrides the model's Pcs, Weight and Volume; otherwise
            // the caller's values stand.
            if (model.VolumeCollection != null && model.VolumeCollection.Count > 0)
            {
                // A box without QTY counts as one piece and a missing weight or volume as 0; e.g.
                // boxes (QTY null, 2 kg) and (QTY 3, no weight) give Pcs 4 and Weight 2.
                model.Pcs = model.VolumeCollection.Sum(v => v.QTY ?? 1);
                model.Weight = model.VolumeCollection.Sum(v => v.Weight ?? 0);
                model.Volume = model.VolumeCollection.Sum(v => v.Volume ?? 0);
            }
        }

        /// <summary>
        /// 保存快递的箱（先删后加）
        /// </summary>
        private static string VolumeSql(ExpressModel model, List<SqlParameter> parameters)
        {
            // An empty string adds no box statements, so existing boxes are kept.
            if (model.VolumeCollection == null || model.VolumeCollection.Count == 0) return "";
            // The express is located by number, taking the newest FID, because in AddExpress it is
            // inserted in the same batch and has no Id to pass in; deleting first makes the list
            // fully replace the old boxes.
            StringBuilder sql = new StringBuilder("delete from T_SAL_DELIVERYEXPRESS_V where FEXPRESSID=(select FID from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo order by FID desc limit 1);");
            for (int i = 0; i < model.VolumeCollection.Count; i++)
            {
                ExpressVModel v = model.VolumeCollection[i];
                // Each box gets its own numbered parameters (@Q0, @L0 … @Q1 …) so one batch
                // carries every box; the insert-select attaches it to the newest express with this
                // number.
                sql.AppendFormat("insert into T_SAL_DELIVERYEXPRESS_V(FEXPRESSID,FQTY,FLENGTH,FWIDTH,FHEIGHT,FWEIGHT,FVOLUME,FISFULLVOLUME) select FID,@Q{0},@L{0},@W{0},@H{0},@G{0},@V{0},@F{0} from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo order by FID desc limit 1;", i);
                // Unset measures are sent as DBNull, and a missing QTY becomes 1 as in SumVolumes.
                parameters.AddRange(new[] { new SqlParameter("@Q" + i, v.QTY ?? 1), new SqlParameter("@L" + i, (object)v.Length ?? DBNull.Value), new SqlParameter("@W" + i, (object)v.Width ?? DBNull.Value),
                    new SqlParameter("@H" + i, (object)v.Height ?? DBNull.Value), new SqlParameter("@G" + i, (object)v.Weight ?? DBNull.Value), new SqlParameter("@V" + i, (object)v.Volume ?? DBNull.Value), new SqlParameter("@F" + i, (object)v.IsFullVolume ?? DBNull.Value) });
            }
            return sql.ToString();
        }

        /// <summary>
        /// 新增到货快递（入库）：预报待入库的快递改为入库，已入库的单号报“重复”
        /// </summary>
        public static bool AddExpress(ExpressModel model, UserSession userSession)
        {
            // ExpressNO takes precedence over ExpressNo; the trimmed value is the one checked for
            // duplicates and stored.
            string expressNo = (model.ExpressNO ?? model.ExpressNo ?? "").Trim();
            if (expressNo == "") throw new Exception("快递单号不能为空");
            DataTable old = SqlHelper.Query("select FID,FSTATUS from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo", new SqlParameter("@ExpressNo", expressNo)).Tables[0];
            // Only the first matching row is inspected; a row in the waiting-for-stock status is
            // received in place instead of inserting a duplicate.
            if (old.Rows.Count > 0 && old.Rows[0]["FSTATUS"].ToString() == ExpressStatus.Waitstock)
            {
                // The Id is set so ModifyExpress reads the stored number by Id and logs against
                // this row.
                model.ExpressNO = expressNo;
                model.Id = Convert.ToInt64(old.Rows[0]["FID"]);
                // Sets the received status literal and storage date before ModifyExpress
                // overwrites the passed fields.
                SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FSTATUS='已入库',FSTORAGEDATE=now() where FID=@Id", new SqlParameter("@Id", model.Id));
                return ModifyExpress(model, userSession);
            }
            // Any other status on an existing row is a duplicate.
            if (old.Rows.Count > 0)
            {
                throw new Exception(string.Format("快递单号{0}重复", expressNo));
            }
            // Box sums are taken before the parameters are built, since Pcs, Weight and Volume are
            // read from the model next.
            SumVolumes(model);
            // CompanyId falls back to the session's company and then DBNull, CreaterId to the
            // session user, and Pcs to 1; Pcs fills both FPCS and FQTY.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@ExpressNo", expressNo), new SqlParameter("@CustomerId", (object)model.CustomerId ?? DBNull.Value),
                new SqlParameter("@CompanyId", (object)model.CompanyId ?? userSession.Company ?? (object)DBNull.Value), new SqlParameter("@StockId", (object)model.StockId ?? DBNull.Value), new SqlParameter("@Pcs", model.Pcs ?? 1),
                new SqlParameter("@Weight", (object)model.Weight ?? DBNull.Value), new SqlParameter("@Volume", (object)model.Volume ?? DBNull.Value), new SqlParameter("@ShelfNO", (object)model.ShelfNO ?? DBNull.Value),
                new SqlParameter("@ExpressType", (object)model.ExpressType ?? DBNull.Value), new SqlParameter("@GoodsName", (object)model.GoodsName ?? DBNull.Value), new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value),
                new SqlParameter("@CreaterId", (object)model.CreaterId ?? userSession.UserId) };
            // The box statements run in the same batch after the insert, which is why VolumeSql
            // finds the express by number.
            string sql = @"insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FCOMPANYID,FSTOCKID,FSTATUS,FPCS,FQTY,FWEIGHT,FVOLUME,FSHELFNO,FEXPRESSTYPE,FGOODSNAME,FREMARKS,FCREATERID,FSTORAGEDATE)
 values(@ExpressNo,@CustomerId,@CompanyId,@StockId,'已入库',@Pcs,@Pcs,@Weight,@Volume,@ShelfNO,@ExpressType,@GoodsName,@Remarks,@CreaterId,now());" + VolumeSql(model, parameters);
            bool ok = SqlHelper.ExecuteSQL(sql, parameters.ToArray()) > 0;
            // The Id for the log is looked up by number, and the log is written whatever ok is.
            WriteExpressLog(userSession, QueryExpressByExpressNO(expressNo).Id, "新增到货快递", model);
            return ok;
        }

        /// <summary>
        /// 修改到货快递（按 Id，或按快递单号）：传入的字段覆盖原值
        /// </summary>
        public static bool ModifyExpress(ExpressModel model, UserSession userSession)
        {
            // Box sums replace the passed totals before the update, so a box list wins over
            // separately passed Pcs, Weight and Volume.
            SumVolumes(model);
            string expressNo = model.ExpressNO ?? model.ExpressNo;
            // With an Id, the stored number replaces the passed one, so the update and box SQL,
            // both keyed by number, reach that row; an Id that is not found keeps the passed
            // number.
            if (model.Id > 0) expressNo = SqlHelper.Query("select FEXPRESSNO from T_SAL_DELIVERYEXPRESS where FID=@Id", new SqlParameter("@Id", model.Id)).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).FirstOrDefault() ?? expressNo;
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@ExpressNo", expressNo ?? ""), new SqlParameter("@CustomerId", (object)model.CustomerId ?? DBNull.Value),
                new SqlParameter("@StockId", (object)model.StockId ?? DBNull.Value), new SqlParameter("@Pcs", (object)model.Pcs ?? DBNull.Value), new SqlParameter("@Weight", (object)model.Weight ?? DBNull.Value),
                new SqlParameter("@Volume", (object)model.Volume ?? DBNull.Value), new SqlParameter("@ShelfNO", (object)model.ShelfNO ?? DBNull.Value), new SqlParameter("@GoodsName", (object)model.GoodsName ?? DBNull.Value),
                new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value), new SqlParameter("@UserId", userSession.UserId) };
            // coalesce keeps the stored value for every null parameter, so only passed fields
            // change; every row with this number is updated.
            string sql = @"update T_SAL_DELIVERYEXPRESS set FCUSTOMERID=coalesce(@CustomerId,FCUSTOMERID),FSTOCKID=coalesce(@StockId,FSTOCKID),FPCS=coalesce(@Pcs,FPCS),FQTY=coalesce(@Pcs,FQTY),FWEIGHT=coalesce(@Weight,FWEIGHT),
 FVOLUME=coalesce(@Volume,FVOLUME),FSHELFNO=coalesce(@ShelfNO,FSHELFNO),FGOODSNAME=coalesce(@GoodsName,FGOODSNAME),FREMARKS=coalesce(@Remarks,FREMARKS),FMODIFIERID=@UserId,FMODIFYDATE=now()
 where FEXPRESSNO=@ExpressNo;" + VolumeSql(model, parameters);
            bool ok = SqlHelper.ExecuteSQL(sql, parameters.ToArray()) > 0;
            // Logs only on success, using the model's Id or else the Id found by number.
            if (ok) WriteExpressLog(userSession, model.Id ?? QueryExpressByExpressNO(expressNo).Id, "修改到货快递", model);
            return ok;
        }

        /// <summary>
        /// 检查货架号是否存在
        /// </summary>
        public static void CheckShelfNO(string shelfNO, long? customerId, UserSession userSession)
        {
            // Throws when no shelf row has this location; a null number is checked as empty.
            if (SqlHelper.Query("select 1 from T_BD_SHELF where Location=@Location", new SqlParameter("@Location", shelfNO ?? "")).Tables[0].Rows.Count == 0)
            {
                throw new Exception(string.Format("货架号{0}不存在", shelfNO));
            }
        }

        /// <summary>
        /// 规范快递单号：去掉空白，字母转大写
        /// </summary>
        public static string UpdateExpressNO(string expressNO, UserSession userSession)
        {
            // e.g. " sf 12 3\t" becomes "SF123"; null gives an empty string.
            return new string((expressNO ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpper();
        }

        /// <summary>
        /// 大件快递收货
        /// </summary>
        public static bool AddLargeExpress(LargeExpressModel model, UserSession userSession)
        {
            // Writes only to the large-express table; a missing number is stored as empty and a
            // missing Pcs as 1.
            return SqlHelper.ExecuteSQL("insert into T_SAL_LARGEEXPRESS(ExpressNO,CustomerId,Pcs,Weight,Remarks,CreaterId,CreateDate) values(@ExpressNO,@CustomerId,@Pcs,@Weight,@Remarks,@CreaterId,now())",
                new SqlParameter("@ExpressNO", model.ExpressNO ?? ""), new SqlParameter("@CustomerId", (object)model.CustomerId ?? DBNull.Value), new SqlParameter("@Pcs", model.Pcs ?? 1),
                new SqlParameter("@Weight", (object)model.Weight ?? DBNull.Value), new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value), new SqlParameter("@CreaterId", (object)model.CreaterId ?? userSession.UserId)) > 0;
        }

        /// <summary>
        /// 新增传统快递，返回新快递的ID
        /// </summary>
        public static string AddTraditionalExpress(ExpressModel model, UserSession userSession)
        {
            // Sets the type that AddExpress's insert writes to FEXPRESSTYPE.
            model.ExpressType = "传统快递";
            // On success the new Id is looked up by the trimmed number; a false result returns an
            // empty string.
            return AddExpress(model, userSession) ? QueryExpressByExpressNO((model.ExpressNO ?? model.ExpressNo).Trim()).Id.ToString() : "";
        }

        /// <summary>
        /// 边长进位取整
        /// </summary>
        public static decimal? carry(decimal? value)
        {
            // Rounds up to the next whole number: 12.1 gives 13, 12 stays 12, -0.5 gives 0, and
            // null stays null.
            return value == null ? (decimal?)null : Math.Ceiling(value.Value);
        }

        /// <summary>
        /// 一体机推送（603）：快递单号已存在时改写体积重量，否则新增
        /// </summary>
        public static HttpResponseModel AcceptData_603(ExpressModel model, UserSession userSession)
        {
            // The check uses ExpressNO as received, neither trimmed nor upper-cased.
            bool exists = SqlHelper.Query("select 1 from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo", new SqlParameter("@ExpressNo", model.ExpressNO ?? "")).Tables[0].Rows.Count > 0;
            // Existing numbers are updated through ModifyExpress; new ones go to AcceptData.
            bool ok = exists ? ModifyExpress(model, userSession) : AcceptData(model, userSession);
            // Any false result from either branch gets the same fixed failure message.
            return new HttpResponseModel { code = ok ? HttpResponseCode.Success : HttpResponseCode.Fail, msg = ok ? (exists ? "更新成功" : "录入成功") : "客户不存在" };
        }

        /// <summary>
        /// 一体机推送的数据另记一份（ENT 租户）：写入操作日志
        /// </summary>
        public static void AcceptDataEnt(ExpressModel model)
        {
            // Takes the first queried row whose number matches exactly; when none does, the log
            // entry has no bill Id.
            ExpressModel express = QueryExpress(new ExpressModel { ExpressNO = model.ExpressNO }).FirstOrDefault(e => e.ExpressNO == model.ExpressNO);
            // No session is passed, so the log's user is 0; only the box list is stored as data.
            WriteExpressLog(null, express == null ? null : express.Id, "一体机推送ENT", model.VolumeCollection);
        }

        /// <summary>
        /// 一体机推送的图片另记一份（ENT 租户）：写入操作日志
        /// </summary>
        public static void AcceptImageENT(ExpressModel model)
        {
            ExpressModel express = QueryExpress(new ExpressModel { ExpressNO = model.ExpressNO }).FirstOrDefault(e => e.ExpressNO == model.ExpressNO);
            // Logs the length of the image text, not the image itself.
            WriteExpressLog(null, express == null ? null : express.Id, "一体机图片ENT", new { model.ExpressNO, Length = (model.ExpressImage ?? "").Length });
        }

        /// <summary>
        /// 图片（base64）存入 OSS，记入快递图片表并更新图片数；返回图片地址
        /// </summary>
        private static string SaveExpressImage(string expressNo, string base64, string imgType)
        {
            // The name joins the normalized number with eight hex characters of a new GUID, so
            // repeated uploads for one parcel get distinct names.
            string name = "EXPRESS_" + UpdateExpressNO(expressNo, null) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".jpg";
            string local = fileoperate.LocalPath("Image\\" + name);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // Invalid base64 throws here, before any upload or database write.
            File.WriteAllBytes(local, Convert.FromBase64String(base64));
            bool put = OSSHelper.PutObject(name, local);
            // The local copy is deleted once the upload call returns, and a failed upload then
            // throws before any database row is written.
            fileoperate.DeleteFile(local);
            if (!put) throw new Exception("图片上传失败");
            // The stored URI is the configured visit URL prefix plus the object name.
            string uri = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + name;
            // The image row links to the newest express with this number (FEXPRESSID is null if
            // none). FIMAGECOUNT is then recounted from the image table rather than incremented,
            // so it matches the stored rows.
            SqlHelper.ExecuteSQL(@"insert into T_SAL_DELIVERYEXPRESS_I(FEXPRESSID,FEXPRESSNO,FIMGTYPE,FIMAGEURI) values((select FID from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo order by FID desc limit 1),@ExpressNo,@ImgType,@Uri);
 update T_SAL_DELIVERYEXPRESS e set FIMAGECOUNT=(select count(1) from T_SAL_DELIVERYEXPRESS_I i where i.FEXPRESSID=e.FID) where FEXPRESSNO=@ExpressNo;",
                new SqlParameter("@ExpressNo", expressNo), new SqlParameter("@ImgType", imgType), new SqlParameter("@Uri", uri));
            return uri;
        }

        /// <summary>
        /// 一体机推送快递图片
        /// </summary>
        public static HttpResponseModel AcceptImage(ExpressModel model)
        {
            // No session or existence check; the image type is fixed.
            string uri = SaveExpressImage(model.ExpressNO, model.ExpressImage, "一体机");
            return new HttpResponseModel { code = HttpResponseCode.Success, msg = "图片录入成功", data = uri };
        }

        /// <summary>
        /// 推送快递图片并识别品名（OcrServiceUrl），识别出的文字写入快递品名
        /// </summary>
        public static HttpResponseModel AcceptImageByOCR(ExpressModel model)
        {
            string uri = SaveExpressImage(model.ExpressNO, model.ExpressImage, "一体机");
            // OCR runs after the upload, so an OCR failure throws with the image already stored.
            List<string> texts = OcrImage(model.ExpressImage);
            // All recognized lines are joined with spaces into one goods name.
            string goodsName = string.Join(" ", texts).Trim();
            // An empty result leaves the stored goods name unchanged.
            if (goodsName != "")
            {
                SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FGOODSNAME=@GoodsName where FEXPRESSNO=@ExpressNo", new SqlParameter("@GoodsName", goodsName), new SqlParameter("@ExpressNo", model.ExpressNO));
            }
            return new HttpResponseModel { code = HttpResponseCode.Success, msg = "图片录入成功", data = new { ImageUri = uri, GoodsName = goodsName } };
        }

        /// <summary>
        /// 图片（base64）交 OCR 服务识别，返回识别出的各行文字
        /// </summary>
        internal static List<string> OcrImage(string base64)
        {
            // A new client per call with a 60-second timeout, disposed afterwards.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                // Posts the image as imageBase64 to the /ocr path of the configured service and
                // blocks for the reply body.
                string body = client.PostAsync(ConfigHelper.GetConfigValue("OcrServiceUrl").TrimEnd('/') + "/ocr",
                    new StringContent(JsonConvert.SerializeObject(new { imageBase64 = base64 }), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                JObject answer = JObject.Parse(body);
                // A non-zero code throws with the service's message.
                if ((int)answer["code"] != 0) throw new Exception("OCR识别失败：" + answer["msg"]);
                // Each data element supplies its text field; an element without one becomes a null
                // entry.
                return answer["data"].Select(t => (string)t["text"]).ToList();
            }
        }

        /// <summary>
        /// 验货拍照：各图片存入 OSS 并记入快递图片表
        /// </summary>
        public static bool ExpressInspection(ExpressPhotoModel model)
        {
            // At least one image is required.
            if (model.Images == null || model.Images.Count == 0) throw new Exception("请上传图片");
            // Without a number, the express is loaded by Id to get it.
            string expressNo = model.ExpressNO ?? QueryExpressById(model.ExpressId, null).ExpressNO;
            // Images are saved one at a time, so a failure partway leaves the earlier ones stored;
            // the type defaults to the inspection type.
            foreach (string image in model.Images) SaveExpressImage(expressNo, image, model.ImgType ?? "验货");
            return true;
        }

        /// <summary>
        /// 收货拍照：快递不存在时先入库，再存图片
        /// </summary>
        public static bool ExpressInspectionInStock(ExpressModel model, UserSession userSession)
        {
            // Normalizes first so the existence check, AddExpress and the image all use the same
            // uppercase, space-free number.
            string expressNo = UpdateExpressNO(model.ExpressNO ?? model.ExpressNo, userSession);
            model.ExpressNO = expressNo;
            if (SqlHelper.Query("select 1 from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo", new SqlParameter("@ExpressNo", expressNo)).Tables[0].Rows.Count == 0)
            {
                // A missing express is received through AddExpress; an existing one is not
                // modified.
                AddExpress(model, userSession);
            }
            // The image is optional.
            if (!string.IsNullOrWhiteSpace(model.ExpressImage)) SaveExpressImage(expressNo, model.ExpressImage, "收货");
            return true;
        }

        /// <summary>
        /// 拼团快递验货：图片记在快递上，快递须已分组
        /// </summary>
        public static bool GroupExpressInspection(ExpressPhotoModel model)
        {
            // A positive Id takes precedence over the number.
            ExpressModel express = model.ExpressId > 0 ? QueryExpressById(model.ExpressId, null) : QueryExpressByExpressNO(model.ExpressNO);
            // Only an express with a GroupId may be inspected here.
            if (express.GroupId == null) throw new Exception("快递不是拼团快递");
            // The stored number is handed on so ExpressInspection saves against it without
            // resolving it again.
            model.ExpressNO = express.ExpressNO;
            model.ImgType = model.ImgType ?? "拼团验货";
            return ExpressInspection(model);
        }

        /// <summary>
        /// 查询快递的图片
        /// </summary>
        public static List<ExpressPhotoModel> QueryExpressPhotoById(long? id)
        {
            // A null Id is queried as 0; rows come back in insertion order.
            return Transformation.DataTableToList<ExpressPhotoModel>(SqlHelper.Query("select FID Id,FEXPRESSID ExpressId,FEXPRESSNO ExpressNO,FIMGTYPE ImgType,FIMAGEURI ImageUri,FCREATEDATE CreateDate from T_SAL_DELIVERYEXPRESS_I where FEXPRESSID=@Id order by FID",
                new SqlParameter("@Id", (object)id ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 按快递单号查询快递及其图片（ImageUri 为各图片地址，逗号分隔）
        /// </summary>
        public static ExpressModel QueryExpressPhotoByExpressNO(string expressNO)
        {
            ExpressModel model = QueryExpressByExpressNO(expressNO);
            // Every image URI is joined in image order.
            model.ImageUri = string.Join(",", QueryExpressPhotoById(model.Id).Select(p => p.ImageUri));
            return model;
        }

        /// <summary>
        /// 更新快递品名
        /// </summary>
        public static bool UpdateExpressGoodsName(long? id, string goodsName, int userId)
        {
            // Writes no operation log; returns false when no row has the Id.
            return SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FGOODSNAME=@GoodsName,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id",
                new SqlParameter("@GoodsName", goodsName), new SqlParameter("@UserId", userId), new SqlParameter("@Id", id)) > 0;
        }

        /// <summary>
        /// 按快递的各箱重算件数、重量、体积
        /// </summary>
        private const string SumVolumeSql = @"update T_SAL_DELIVERYEXPRESS e set FPCS=v.QTY,FQTY=v.QTY,FWEIGHT=v.Weight,FVOLUME=v.Volume from (select sum(FQTY) QTY,sum(FWEIGHT) Weight,sum(FVOLUME) Volume from T_SAL_DELIVERYEXPRESS_V where FEXPRESSID=@ExpressId) v where e.FID=@ExpressId;";

        /// <summary>
        /// Parameters shared by box add, modify and delete. A missing volume is derived as
        /// L×W×H/1000000, e.g. 50×40×30 gives 0.06, and any null dimension leaves it null; the
        /// result goes through AccuracyConvertHelper.VConvert with 5.
        /// </summary>
        private static SqlParameter[] VolumeParameters(ExpressVModel model)
        {
            decimal? volume = model.Volume ?? (model.Length * model.Width * model.Height / 1000000m);
            return new[] { new SqlParameter("@Id", (object)model.Id ?? 0), new SqlParameter("@ExpressId", (object)model.ExpressId ?? 0), new SqlParameter("@QTY", model.QTY ?? 1), new SqlParameter("@Length", (object)model.Length ?? DBNull.Value),
                new SqlParameter("@Width", (object)model.Width ?? DBNull.Value), new SqlParameter("@Height", (object)model.Height ?? DBNull.Value), new SqlParameter("@Weight", (object)model.Weight ?? DBNull.Value),
                new SqlParameter("@Volume", (object)AccuracyConvertHelper.VConvert(volume, 5) ?? DBNull.Value) };
        }

        /// <summary>
        /// 快递添加一箱体积
        /// </summary>
        public static bool AddExpressVolume(ExpressVModel model, UserSession userSession)
        {
            // The express must exist before a box is added.
            if (QueryExpressById(model.ExpressId, userSession) == null) throw new Exception("快递不存在");
            // Inserts the box and, in the same batch, recomputes the express's pieces, weight and
            // volume from all its boxes with SumVolumeSql.
            return SqlHelper.ExecuteSQL("insert into T_SAL_DELIVERYEXPRESS_V(FEXPRESSID,FQTY,FLENGTH,FWIDTH,FHEIGHT,FWEIGHT,FVOLUME) values(@ExpressId,@QTY,@Length,@Width,@Height,@Weight,@Volume);" + SumVolumeSql, VolumeParameters(model)) > 0;
        }

        /// <summary>
        /// 快递添加（无 Id）或修改（有 Id）一箱体积
        /// </summary>
        public static bool AddModifyExpressVolume(ExpressVModel model, UserSession userSession)
        {
            // A missing or non-positive Id routes to add.
            if (!(model.Id > 0)) return AddExpressVolume(model, userSession);
            // The update matches both box Id and ExpressId, so a box under a different express is
            // left unchanged; the totals are recomputed either way.
            return SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS_V set FQTY=@QTY,FLENGTH=@Length,FWIDTH=@Width,FHEIGHT=@Height,FWEIGHT=@Weight,FVOLUME=@Volume where FID=@Id and FEXPRESSID=@ExpressId;" + SumVolumeSql, VolumeParameters(model)) > 0;
        }

        /// <summary>
        /// 快递删除一箱体积
        /// </summary>
        public static bool DeleteExpressVolume(UserSession userSession, ExpressVModel model)
        {
            // When ExpressId is not given it is read from the box row before the delete, because
            // SumVolumeSql needs it afterwards.
            model.ExpressId = model.ExpressId ?? SqlHelper.Query("select FEXPRESSID from T_SAL_DELIVERYEXPRESS_V where FID=@Id", new SqlParameter("@Id", (object)model.Id ?? 0)).Tables[0].Rows.Cast<DataRow>().Select(r => (long?)Convert.ToInt64(r[0])).FirstOrDefault();
            // After the last box is deleted the sums are null, so the express's pieces, weight and
            // volume become null.
            return SqlHelper.ExecuteSQL("delete from T_SAL_DELIVERYEXPRESS_V where FID=@Id;" + SumVolumeSql, VolumeParameters(model)) > 0;
        }

        private static SqlParameter[] ParcelParameters(UserSession userSession, ParcelVModel model)
        {
            decimal? volume = model.Volume ?? (model.Length * model.Width * model.Height / 1000000m);
            return new[] { new SqlParameter("@Id", (object)model.Id ?? 0), new SqlParameter("@ExpressId", (object)model.ExpressId ?? DBNull.Value), new SqlParameter("@ParcelNO", model.ParcelNO ?? ""), new SqlParameter("@QTY", model.QTY ?? 1),
                new SqlParameter("@Length", (object)model.Length ?? DBNull.Value), new SqlParameter("@Width", (object)model.Width ?? DBNull.Value), new SqlParameter("@Height", (object)model.Height ?? DBNull.Value),
                new SqlParameter("@Weight", (object)model.Weight ?? DBNull.Value), new SqlParameter("@Volume", (object)AccuracyConvertHelper.VConvert(volume, 5) ?? DBNull.Value), new SqlParameter("@StaffId", userSession.UserId) };
        }

        /// <summary>
        /// 包裹添加体积
        /// </summary>
        public static bool AddParcelVolume(UserSession userSession, ParcelVModel model)
        {
            // A parcel number is required on add.
            if (string.IsNullOrWhiteSpace(model.ParcelNO)) throw new Exception("包裹号不能为空");
            // ExpressId may be null, so a parcel need not belong to an express.
            return SqlHelper.ExecuteSQL("insert into T_SAL_EXPRESSPARCEL(ExpressId,ParcelNO,QTY,Length,Width,Height,Weight,Volume,StaffId,CreateDate) values(@ExpressId,@ParcelNO,@QTY,@Length,@Width,@Height,@Weight,@Volume,@StaffId,now())", ParcelParameters(userSession, model)) > 0;
        }

        /// <summary>
        /// 包裹删除体积
        /// </summary>
        public static bool DeleteParcelVolume(UserSession userSession, ParcelVModel model)
        {
            // Deletes by Id only.
            return SqlHelper.ExecuteSQL("delete from T_SAL_EXPRESSPARCEL where Id=@Id", ParcelParameters(userSession, model)) > 0;
        }

        /// <summary>
        /// 包裹修改体积
        /// </summary>
        public static bool ModifyParcelVolume(UserSession userSession, ParcelVModel model)
        {
            // Every measure is overwritten, with nulls where unset; ExpressId and ParcelNO keep
            // their stored values.
            return SqlHelper.ExecuteSQL("update T_SAL_EXPRESSPARCEL set QTY=@QTY,Length=@Length,Width=@Width,Height=@Height,Weight=@Weight,Volume=@Volume,StaffId=@StaffId where Id=@Id", ParcelParameters(userSession, model)) > 0;
        }

        /// <summary>
        /// 按包裹号查询包裹体积
        /// </summary>
        public static List<ParcelVModel> QueryParcelByParcelNO(UserSession userSession, ParcelVModel model)
        {
            // Matches the number as a substring; a null number gives '%%', which matches every
            // parcel that has a number.
            return Transformation.DataTableToList<ParcelVModel>(SqlHelper.Query(@"select p.Id,p.ExpressId,e.FEXPRESSNO ExpressNO,p.ParcelNO,p.QTY,p.Length,p.Width,p.Height,p.Weight,p.Volume,p.StaffId,p.CreateDate
 from T_SAL_EXPRESSPARCEL p left join T_SAL_DELIVERYEXPRESS e on e.FID=p.ExpressId where p.ParcelNO like @ParcelNO order by p.Id", new SqlParameter("@ParcelNO", "%" + model.ParcelNO + "%")).Tables[0]);
        }

        /// <summary>
        /// 到货快递上架：货架号须存在
        /// </summary>
        public static bool PutOnShelf(UserSession userSession, OnShelfModel model)
        {
            // The shelf must exist before the express list is checked.
            CheckShelfNO(model.ShelfNO, null, userSession);
            if (model.ExpressNOs == null || model.ExpressNOs.Count == 0) throw new Exception("请选择快递");
            // The numbers are bound as one array parameter compared with any(); unknown numbers
            // are skipped, and true means at least one express was updated.
            return SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FSHELFNO=@ShelfNO,FPUTAWAYID=@UserId,FPUTAWAYDATE=now() where FEXPRESSNO=any(@ExpressNOs)",
                new SqlParameter("@ShelfNO", model.ShelfNO), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@ExpressNOs", model.ExpressNOs.ToArray())) > 0;
        }

        /// <summary>
        /// 到货快递下架（Ids 为快递ID，逗号分隔）
        /// </summary>
        public static HttpResponseModel ExpressOffShelf(BatchExpressModel model, UserSession userSession)
        {
            // Ids is one comma-separated string passed through CommonDALHelper.IdList; only rows
            // currently on a shelf are cleared, so the count is the number actually taken down.
            int count = SqlHelper.ExecuteSQL(string.Format("update T_SAL_DELIVERYEXPRESS set FSHELFNO=null,FMODIFIERID=@UserId,FMODIFYDATE=now() where FSHELFNO is not null and FID in ({0})", CommonDALHelper.IdList(new[] { model.Ids })), new SqlParameter("@UserId", userSession.UserId));
            // Zero cleared rows gives a failure reply.
            return new HttpResponseModel { code = count > 0 ? HttpResponseCode.Success : HttpResponseCode.Fail, msg = count > 0 ? string.Format("{0}个快递下架成功", count) : "没有可下架的快递", count = count };
        }

        /// <summary>
        /// Base query for the on-shelf lookups: rows with a shelf number whose status is not the
        /// shipped literal; callers append their own filters.
        /// </summary>
        private const string ShelfFields = "select e.FID ExpressId,e.FEXPRESSNO ExpressNO,e.FSTATUS Status,e.FPCS Pcs,e.FWEIGHT Weight,e.FSTORAGEDATE StorageDate,e.FSHELFNO ShelfNO from T_SAL_DELIVERYEXPRESS e where e.FSHELFNO is not null and e.FSTATUS<>'已出货'";

        /// <summary>
        /// 同一客户在架的快递（按快递单号找客户）
        /// </summary>
        public static List<WayBillExpressModel> QueryShelfNO(string expressNO)
        {
            // The customer is taken from the newest express with this number; an unknown number
            // gives a null customer and so no rows.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query(ShelfFields + " and e.FCUSTOMERID=(select FCUSTOMERID from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNO order by FID desc limit 1) order by e.FSHELFNO,e.FID", new SqlParameter("@ExpressNO", expressNO ?? "")).Tables[0]);
        }

        /// <summary>
        /// 客户用过的货架号（含已出货的快递）
        /// </summary>
        public static List<WayBillExpressModel> QueryCustomerHistoricalShelfNo(long customerId)
        {
            // Unlike the other lookups, includes shipped rows and returns only distinct shelf
            // numbers.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query("select distinct FSHELFNO ShelfNO from T_SAL_DELIVERYEXPRESS where FSHELFNO is not null and FCUSTOMERID=@CustomerId order by FSHELFNO", new SqlParameter("@CustomerId", customerId)).Tables[0]);
        }

        /// <summary>
        /// 唛头所属客户在架的快递
        /// </summary>
        public static List<WayBillExpressModel> QueryShelfNOByMarks(string marks)
        {
            // Matches by the express's own shipping mark or by any customer that owns the mark in
            // T_BD_SHIPPINGMARKS.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query(ShelfFields + " and (e.FSHIPPINGMARKS=@Marks or e.FCUSTOMERID in (select FCUSTOMERID from T_BD_SHIPPINGMARKS where FNUMBER=@Marks)) order by e.FSHELFNO,e.FID", new SqlParameter("@Marks", marks ?? "")).Tables[0]);
        }

        /// <summary>
        /// 客户在架的快递
        /// </summary>
        public static List<WayBillExpressModel> QueryShelfNOByCustomerId(long? customerId)
        {
            // A null customer is queried as 0.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query(ShelfFields + " and e.FCUSTOMERID=@CustomerId order by e.FSHELFNO,e.FID", new SqlParameter("@CustomerId", (object)customerId ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 客户在架的快递（仓库操作员只看本仓）
        /// </summary>
        public static List<WayBillExpressModel> QueryShelfNOByCustomer(long? customerId, UserSession userSession)
        {
            // A session StockId of 0 shows every warehouse; any other value limits the rows to
            // that warehouse.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query(ShelfFields + " and e.FCUSTOMERID=@CustomerId and (@StockId=0 or e.FSTOCKID=@StockId) order by e.FSHELFNO,e.FID",
                new SqlParameter("@CustomerId", (object)customerId ?? 0), new SqlParameter("@StockId", userSession.StockId)).Tables[0]);
        }

        /// <summary>
        /// 快递所在货架
        /// </summary>
        public static List<WayBillExpressModel> QueryShelfNOByExpressNO(string expressNO)
        {
            // Returns an empty list when the express is not on a shelf or has shipped.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query(ShelfFields + " and e.FEXPRESSNO=@ExpressNO", new SqlParameter("@ExpressNO", expressNO ?? "")).Tables[0]);
        }
    }
}
