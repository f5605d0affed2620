/*
 * Waybills enter the system here, along with their boxes, pictures, labels and shipping marks.
 * AddWayBillByOperator is the common write path. It allocates the Id and default number, fills in
 * missing box volumes, rolls box totals up into the waybill, and inserts the waybill and box rows.
 * The API entry method and the Excel import both feed rows into it after their own checks. Other
 * methods modify boxes through the API and read the detail as four result sets. They also store
 * base64 pictures through OSSHelper and render face sheets through WriteLabelPdf. Shipping marks
 * are validated against the active rows of T_BD_SHIPPINGMARKS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：录单、接口改单、运单详情、接口图片、面单、唛头、Excel 导入运单
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 录单
        /// <summary>
        /// 操作员录单：写入运单及其货物（箱），有箱时件数、重量、体积为各箱之和；运单号为空时取 WB+运单Id，已存在时报错；返回运单Id
        /// </summary>
        public static long AddWayBillByOperator(UserSession userSession, WayBillModel model)
        {
            // A null box collection becomes an empty list. The waybill then keeps the QTY, weight
            // and volume it came with.
            List<WayBillVolumeModel> volumes = model.VolumeCollection ?? new List<WayBillVolumeModel>();
            // The Id is fetched before the number is set so the default number can use it. For
            // example, Id 1234 with a blank number becomes "WB1234".
            model.Id = getWaybillId();
            model.Number = string.IsNullOrWhiteSpace(model.Number) ? "WB" + model.Id : model.Number.Trim();
            // Uniqueness is checked once, before any insert, so a duplicate number writes neither
            // the waybill nor its boxes.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", model.Number)).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("运单号{0}已存在", model.Number));
            }
            foreach (WayBillVolumeModel volume in volumes)
            {
                // A box volume is computed only when none was given: length×width×height divided
                // by 1,000,000 and multiplied by QTY. For example, 50×40×30 with QTY 2 gives
                // 60000/1000000×2 = 0.12.
                volume.Volume = volume.Volume ?? volume.Length * volume.Width * volume.Height / 1000000 * volume.QTY;
            }
            // When there are boxes, their sums replace the waybill's own totals, and null box
            // values count as 0. For example, boxes with QTY 2 and 3 give QTY 5.
            if (volumes.Count > 0)
            {
                model.QTY = volumes.Sum(v => v.QTY ?? 0);
                model.Weight = volumes.Sum(v => v.Weight ?? 0);
                model.Volume = volumes.Sum(v => v.Volume ?? 0);
            }
            // The company falls back to the session's company, and a blank status becomes "待入库".
            model.CompanyId = model.CompanyId ?? userSession.Company;
            model.Status = string.IsNullOrWhiteSpace(model.Status) ? "待入库" : model.Status;
            // The generated Id is one of the inserted values, so the waybill's FID equals
            // model.Id.
            CommonDALHelper.Insert("T_SAL_WAYBILL", "FID", model, "Id", "Number", "CustomerId", "CompanyId", "CreaterId", "SalerId", "ShippingMethodId", "ShippingChannelId", "ChannelSupplierId",
                "GoodsNatureId", "PortId", "GoodsName", "QTY", "Weight", "Volume", "Marks", "Remarks", "Consignees", "Tel", "State", "City", "Area", "Address", "Postcode", "EndDeliveryId", "DELIVERYEXPRESSNO", "Status");
            foreach (WayBillVolumeModel volume in volumes)
            {
                // Boxes are linked to the waybill only after the waybill row has been written.
                volume.WayBillId = model.Id;
                CommonDALHelper.Insert("T_SAL_WAYBILL_V", "FID", volume, "WayBillId", "Length", "Width", "Height", "Volume", "Weight", "QTY", "UnitWeight", "Remarks", "GoodsName");
            }
            return model.Id.Value;
        }

        /// <summary>
        /// 接口录单：唛头（Marks）为客户编号，运单记在该客户名下；msg 返回运单号，返回运单Id
        /// </summary>
        public static long AddWayBillByOperator_DMApi(UserSession userSession, WayBillModel model, ref string msg)
        {
            // Marks is treated as a customer number, and the first matching customer is used.
            V_CustomerModel customer = CustomerDALHelper.QueryCustomer(new CustomerModel() { Number = model.Marks }).FirstOrDefault();
            if (customer == null)
            {
                throw new Exception("唛头Marks不存在");
            }
            model.CustomerId = customer.Id;
            long id = AddWayBillByOperator(userSession, model);
            // msg receives the final number, which may be the generated "WB" + Id.
            msg = model.Number;
            return id;
        }

        /// <summary>
        /// 接口改单：按运单号重写运单的货物（箱），件数、重量、体积按箱重算；运单号不存在时报错
        /// </summary>
        public static bool ModifyWayBill_Api(WayBillModel model, UserSession userSession)
        {
            DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", model.Number.Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception(string.Format("运单号{0}不存在", model.Number));
            }
            long id = Convert.ToInt64(dt.Rows[0]["FID"]);
            // All existing boxes are deleted and replaced by the given ones. The new boxes are
            // stored exactly as sent, without the volume fallback used in AddWayBillByOperator.
            SqlHelper.ExecuteSQL("delete from T_SAL_WAYBILL_V where FWAYBILLID=@Id", new SqlParameter("@Id", id));
            foreach (WayBillVolumeModel volume in model.VolumeCollection)
            {
                volume.WayBillId = id;
                CommonDALHelper.Insert("T_SAL_WAYBILL_V", "FID", volume, "WayBillId", "Length", "Width", "Height", "Volume", "Weight", "QTY", "UnitWeight", "Remarks", "GoodsName");
            }
            // The totals SQL from SumWayBillVolumeSql runs in the same batch as the modifier
            // update. The method returns true when the batch reports affected rows.
            return SqlHelper.ExecuteSQL(SumWayBillVolumeSql(id.ToString()) + "update T_SAL_WAYBILL set FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id;",
                new SqlParameter("@Id", id), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 运单详情、图片、面单
        /// <summary>
        /// 运单详情：运单、客户、应收，及其货物（箱）、所含快递、图片；运单不存在时报错
        /// </summary>
        public static V_WayBillDetailModel QueryWayBillDetail(string id, UserSession userSession)
        {
            long wayBillId;
            // An id that does not parse leaves wayBillId at 0. That matches no waybill, so the
            // method throws below.
            long.TryParse(id, out wayBillId);
            // The batch returns four result sets in a fixed order: waybill header, boxes, express
            // parcels and images. The Tables[0..3] indexes below depend on that order.
            DataSet ds = SqlHelper.Query(@"select w.FID Id,w.FNUMBER Number,w.FSTATUS Status,w.FCUSTOMERID CustomerId,c.FNUMBER CustomerNumber,c.FNAME CustomerName,w.FMARKS Marks,w.FGOODSNAME GoodsName,
 w.FQTY QTY,w.FWEIGHT Weight,w.FVOLUME Volume,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FREMARKS Remarks,w.FCREATEDATE CreateDate,f.FFREIGHT Freight,f.FTOTALAMOUNT TotalAmount
 from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID where w.FID=@Id;
 select * from T_SAL_WAYBILL_V where FWAYBILLID=@Id order by FID;
 select e.FID Id,e.FEXPRESSNO ExpressNo,e.FCUSTOMERID CustomerId,e.FSTATUS Status,e.FPCS Pcs,e.FWEIGHT Weight from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=@Id order by e.FID;
 select FIMAGEURI from T_SAL_WAYBILL_I where FWAYBILLID=@Id order by FID;", new SqlParameter("@Id", wayBillId));
            // Only the first header row is used. A missing waybill throws before the box, express
            // and image lists are read.
            V_WayBillDetailModel model = Transformation.DataTableToList<V_WayBillDetailModel>(ds.Tables[0]).FirstOrDefault();
            if (model == null)
            {
                throw new Exception("运单不存在");
            }
            model.VolumeCollection = Transformation.DataTableToList<WayBillVolumeModel>(ds.Tables[1]);
            model.ExpressCollection = Transformation.DataTableToList<ExpressModel>(ds.Tables[2]);
            model.Images = ds.Tables[3].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            return model;
        }

        /// <summary>
        /// 接口上传运单图片（甲公司）
        /// </summary>
        public static long AddWayBillPic_DMApi(UserSession userSession, WayBillModel model, ref string msg)
        {
            // This entry point adds nothing of its own and passes straight to AddWayBillPic_Api.
            return AddWayBillPic_Api(userSession, model, ref msg);
        }

        /// <summary>
        /// 接口上传运单图片：按运单号找到运单，图片（Img，base64）存入 OSS 并记入运单图片；msg 返回图片地址，返回图片记录Id
        /// </summary>
        public static long AddWayBillPic_Api(UserSession userSession, WayBillModel model, ref string msg)
        {
            DataTable dt = SqlHelper.Query("select FID,FNUMBER from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", (model.Number ?? "").Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception(string.Format("运单号{0}不存在", model.Number));
            }
            if (string.IsNullOrWhiteSpace(model.Img))
            {
                throw new Exception("图片Img不能为空");
            }
            // The storage key combines the waybill FID with a timestamp down to the millisecond,
            // so repeated uploads for one waybill get different keys.
            string key = string.Format("WayBillPic_{0}_{1}.jpg", dt.Rows[0]["FID"], DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            string localFile = PackingExportFile(key);
            // Img is decoded as base64, and text that is not valid base64 makes
            // Convert.FromBase64String throw before anything is stored.
            File.WriteAllBytes(localFile, Convert.FromBase64String(model.Img));
            bool stored = OSSHelper.PutObject(key, localFile);
            // The temporary local file is deleted whether or not the upload succeeded.
            fileoperate.DeleteFile(localFile);
            // When the upload fails, the method returns 0, leaves msg unchanged and writes no
            // image row.
            if (!stored)
            {
                return 0;
            }
            // The public address is the configured visit URL followed by the storage key.
            msg = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + key;
            // "returning FID" hands back the new image row's Id in the same query.
            return Convert.ToInt64(SqlHelper.Query("insert into T_SAL_WAYBILL_I(FWAYBILLID,FWAYBILLNUMBER,FIMAGEURI) values(@Id,@Number,@Uri) returning FID",
                new SqlParameter("@Id", dt.Rows[0]["FID"]), new SqlParameter("@Number", dt.Rows[0]["FNUMBER"]), new SqlParameter("@Uri", msg)).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 接口打印唛头标签：按运单号找到运单，每件一页；返回文件地址，没有该运单时为空
        /// </summary>
        public static string AddWayBillByOperator_DMApi_Print(UserSession userSession, WayBillModel model)
        {
            // The ids list is empty when no waybill has that number.
            List<string> ids = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", (model.Number ?? "").Trim())).Tables[0]
                .Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            return PrintMarksLabel_h5(userSession, new BatchWaybillModel() { WaybillIds = ids });
        }

        /// <summary>
        /// 同行导出海运打包面单：每个运单一页（运单号、收件人、电话、地址、目的地、件数、重量、唛头）；返回文件地址，运单都不存在时为空
        /// </summary>
        public static string DGJPrintHYDBWayBillFaceSheet(DGJPrintFaceSheetWaybillModel model)
        {
            // Each number is trimmed and wrapped in single quotes, with any quote inside doubled,
            // so O'B becomes 'O''B'.
            string numbers = string.Join(",", model.WayBillNumbers.Select(n => "'" + (n ?? "").Trim().Replace("'", "''") + "'"));
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FNUMBER Number,w.FConsignees Consignees,w.FTEL Tel,concat_ws(' ',w.FSTATE,w.FCITY,w.FAREA,w.FAddress) Address,p.FNAME PortName,
 w.FQTY Qty,w.FWEIGHT Weight,w.FMARKS Marks from T_SAL_WAYBILL w left join T_BD_SUPPORTINFO p on p.FID=w.FPORTID where w.FNUMBER in ({0}) order by w.FID", numbers)).Tables[0];
            // Each waybill found gives one page of six lines. The destination is the port name
            // from T_BD_SUPPORTINFO, and the left join leaves it empty when no port is set.
            return WriteLabelPdf("FaceSheet", dt.Rows.Cast<DataRow>().Select(r => new[] { "" + r["Number"], "To: " + r["Consignees"] + "  " + r["Tel"], "" + r["Address"],
                "Dest: " + r["PortName"], "Qty: " + r["Qty"] + "  Weight: " + r["Weight"], "Marks: " + r["Marks"] }));
        }
        #endregion

        #region 唛头
        /// <summary>
        /// 导入唛头
        /// </summary>
        public static bool ImportShippingMarks(ChannelNo channelNo, UserSession userSession)
        {
            // The user session is not used; this call goes straight to ImportShippingMarks_PC.
            return ImportShippingMarks_PC(channelNo);
        }

        /// <summary>
        /// 导入唛头：Data 每行为唛头（Marks）及其客户（CustomerId）；有唛头为空、重复或已存在时报错，一行也不导入
        /// </summary>
        public static bool ImportShippingMarks_PC(ChannelNo channelNo)
        {
            // Null Data is treated as an empty list, and an empty list returns false without
            // touching the database.
            List<WayBillModel> rows = channelNo.Data ?? new List<WayBillModel>();
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@CreaterId", (object)channelNo.CreaterId ?? DBNull.Value) };
            for (int i = 0; i < rows.Count; i++)
            {
                string marks = (rows[i].Marks ?? "").Trim();
                if (marks == "")
                {
                    // Row numbers in the messages start at 1.
                    throw new Exception(string.Format("第{0}行唛头不能为空", i + 1));
                }
                // A mark is rejected if an earlier row in the same batch has it, or if an active
                // (FFORBIDSTATUS=0) row already uses it. A disabled mark's number can therefore be
                // imported again.
                if (rows.Take(i).Any(r => (r.Marks ?? "").Trim() == marks)
                    || SqlHelper.Query("select 1 from T_BD_SHIPPINGMARKS where FNUMBER=@Number and FFORBIDSTATUS=0", new SqlParameter("@Number", marks)).Tables[0].Rows.Count > 0)
                {
                    throw new Exception(string.Format("唛头{0}已存在", marks));
                }
                // All inserts are collected into one batch. A suffix taken from the row index
                // keeps each parameter name unique, and the shared @CreaterId is reused. Because
                // every check runs before the batch executes, any rejection leaves the table
                // unchanged.
                sql.AppendFormat("insert into T_BD_SHIPPINGMARKS(FNUMBER,FCUSTOMERID,FCREATERID) values(@Number{0},@CustomerId{0},@CreaterId);", i);
                parameters.Add(new SqlParameter("@Number" + i, marks));
                parameters.Add(new SqlParameter("@CustomerId" + i, (object)rows[i].CustomerId ?? DBNull.Value));
            }
            return sql.Length > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 修改唛头（唛头号、客户、是否提货唛头）：与其他未禁用的唛头重复时报错
        /// </summary>
        public static bool ModifyShippingMarks(ShippingMarksModel model)
        {
            model.Number = (model.Number ?? "").Trim();
            if (model.Number == "")
            {
                throw new Exception("唛头不能为空");
            }
            // The mark's own Id is excluded, so saving it with its current number is allowed. A
            // null Id is compared as 0.
            if (SqlHelper.Query("select 1 from T_BD_SHIPPINGMARKS where FNUMBER=@Number and FFORBIDSTATUS=0 and FID<>@Id", new SqlParameter("@Number", model.Number), new SqlParameter("@Id", model.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("唛头{0}已存在", model.Number));
            }
            // The modifier falls back to the creator, and a null IsPickUp is stored as 0.
            return SqlHelper.ExecuteSQL("update T_BD_SHIPPINGMARKS set FNUMBER=@Number,FCUSTOMERID=@CustomerId,FISPICKUP=@IsPickUp,FMODIFIERID=@ModifierId,FMODIFYDATE=@ModifyDate where FID=@Id",
                new SqlParameter("@Number", model.Number), new SqlParameter("@CustomerId", (object)model.CustomerId ?? DBNull.Value), new SqlParameter("@IsPickUp", model.IsPickUp ?? 0),
                new SqlParameter("@ModifierId", (object)(model.ModifierId ?? model.CreaterId) ?? DBNull.Value), new SqlParameter("@ModifyDate", Convert.ToDateTime(model.ModifyDate)),
                new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询唛头及其客户：下拉（searchByDropDownList）只列未禁用的，不查提货（searchPickUp 为 false）时不列提货唛头，有 SaleerId 时只列该销售员客户的
        /// </summary>
        public static List<ShippingMarksModel> QueryShippingMarks(ShippingMarksModel model, UserSession userSession, bool searchByDropDownList, bool searchPickUp)
        {
            StringBuilder sql = new StringBuilder(@"select m.FID Id,m.FNUMBER Number,m.FCUSTOMERID CustomerId,c.FNUMBER CustomerNumber,c.FNAME CustomerName,m.FFORBIDSTATUS ForbidStatus,
 m.FISPICKUP IsPickUp,m.FCREATEDATE CreateDate from T_BD_SHIPPINGMARKS m left join T_BD_CUSTOMER c on c.FID=m.FCUSTOMERID where 1=1");
            if (searchByDropDownList) sql.Append(" and m.FFORBIDSTATUS=0");
            if (!searchPickUp) sql.Append(" and m.FISPICKUP=0");
            // The sales filter goes through the customer join, so marks with no customer drop out
            // whenever SaleerId is given.
            if (model.SaleerId > 0) sql.Append(" and c.FSALERID=@SaleerId");
            if (model.CustomerId > 0) sql.Append(" and m.FCUSTOMERID=@CustomerId");
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.Append(" and m.FNUMBER like @Number");
            sql.Append(" order by m.FID desc");
            // All three parameters are always passed, but each one is only referenced when its
            // condition was appended. For example, a blank Number adds no LIKE condition, so its
            // "%%" value is never used.
            return Transformation.DataTableToList<ShippingMarksModel>(SqlHelper.Query(sql.ToString(), new SqlParameter("@SaleerId", model.SaleerId ?? 0),
                new SqlParameter("@CustomerId", model.CustomerId ?? 0), new SqlParameter("@Number", "%" + model.Number + "%")).Tables[0]);
        }

        /// <summary>
        /// 禁用（ForbidStatus=1）、反禁用（0）唛头
        /// </summary>
        public static bool ForbiddenShippingMarks(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // The ForbidStatus value is written as given, 1 to disable and 0 to enable, for every
            // Id in the list.
            return SqlHelper.ExecuteSQL(string.Format("update T_BD_SHIPPINGMARKS set FFORBIDSTATUS=@ForbidStatus,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0})",
                CommonDALHelper.IdList(new[] { forbiddenModel.Ids })), new SqlParameter("@ForbidStatus", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 导入运单
        /// <summary>
        /// Excel 导入运单：读取导入目录下的文件（首行为表头；列：客户编号、运单号、唛头、收件人、电话、地址、品名、件数、重量、体积），
        /// 每行按操作员录单写入；客户编号不存在、运单号重复或已存在时报错，一行也不导入
        /// </summary>
        public static bool ImportWayBill(UserSession userSession, ImportWayBillModel model)
        {
            // The configured import folder is prefixed to the relative path that the client sent.
            string filePath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), model.FilePath);
            // The same message covers three cases: a blank path, a path outside the import folder
            // and a file that does not exist.
            if (string.IsNullOrWhiteSpace(model.FilePath) || !fileoperate.InImportFolder(filePath) || !File.Exists(fileoperate.LocalPath(filePath)))
            {
                throw new Exception("上传文件没找到");
            }
            DataTable dt = new DataTable();
            ExcelHeper.ReadExcelFile(filePath, ref dt);
            List<WayBillModel> list = new List<WayBillModel>();
            foreach (DataRow dr in dt.Rows)
            {
                // A column that is missing from the sheet reads as "", so that field is left empty
                // for every row.
                Func<string, string> cell = name => dt.Columns.Contains(name) ? dr[name].ToString().Trim() : "";
                // Only active customers match, and the lowest FID wins when a number is repeated.
                DataTable customer = SqlHelper.Query("select FID from T_BD_CUSTOMER where FNUMBER=@Number and FFORBIDSTATUS=0 order by FID limit 1", new SqlParameter("@Number", cell("客户编号"))).Tables[0];
                if (customer.Rows.Count == 0)
                {
                    // Any rejected row throws, so list.Count equals the current row's index.
                    // Adding 1 for the header row and 1 for counting from one gives the sheet row:
                    // the third data row has list.Count 2 and is reported as row 4.
                    throw new Exception(string.Format("第{0}行客户编号【{1}】不存在", list.Count + 2, cell("客户编号")));
                }
                string number = cell("运单号");
                // A blank number is allowed and later becomes "WB" + Id. A non-blank number must
                // be new both within the file and in the database.
                if (number != "" && (list.Any(w => w.Number == number) || SqlHelper.Query("select 1 from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", number)).Tables[0].Rows.Count > 0))
                {
                    throw new Exception(string.Format("第{0}行运单号【{1}】已存在", list.Count + 2, number));
                }
                list.Add(new WayBillModel() { CustomerId = Convert.ToInt64(customer.Rows[0][0]), Number = number, Marks = cell("唛头"), Consignees = cell("收件人"), Tel = cell("电话"),
                    Address = cell("地址"), GoodsName = cell("品名"), QTY = cell("件数").ToInt(), Weight = cell("重量").ToDecimal(), Volume = cell("体积").ToDecimal(), CreaterId = model.CreaterId });
            }
            // Every row is validated before the first waybill is written.
            foreach (WayBillModel wayBill in list)
            {
                AddWayBillByOperator(userSession, wayBill);
            }
            // A sheet with no data rows returns false.
            return list.Count > 0;
        }

        // 各公司的导入运单：模板同通用导入
        public static bool ImportWayBill_HSGJ(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_DMWL(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_CBWL(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_WD(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_ZT(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_LiuXiang(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_DGJ(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_ETA(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_SYD(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_XH(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_YZCust(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_YZ(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_LM(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_ZY(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        public static bool ImportWayBill_FeiSu(UserSession userSession, ImportWayBillModel model) { return ImportWayBill(userSession, model); }
        #endregion
    }
}
