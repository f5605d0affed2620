/*
 * Drives the express HTTP endpoints end to end for warehouse floor work, and checks each effect
 * against the database through the Sql helper. The flows covered are intake, device and staff
 * pushes, photo and OCR uploads, volume and parcel rows, and shelving. Each test seeds its own
 * customers, expresses and shelves with the small insert helpers below, calls endpoints through
 * Post, then reads T_SAL_DELIVERYEXPRESS rows back. Every express number comes from Unique, so
 * tests sharing one database do not collide. The helpers are internal so the office tests reuse
 * them with a static import.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Express parcels on the warehouse floor: intake, device pushes, photos and OCR, volumes, shelving.
    /// </summary>
    public class ExpressFloorTests
    {
        /// <summary>
        /// One client is shared by every test; it fetches stored files by URL and posts the
        /// multipart PDF upload.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Appends the first 10 hex digits of a new GUID, upper-cased, so "EX" gives a 12-character
        /// number such as "EX" plus ten digits or capitals; the upper case matters when a test
        /// sends a lower-cased copy and expects it to match.
        /// </summary>
        internal static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Reads the first column of the first row as a long; callers use it with "returning FID"
        /// inserts and with aggregate selects such as min(FID).
        /// </summary>
        internal static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql, args).Rows[0][0]);

        /// <summary>
        /// Inserts a customer named 'EXPRESS CUSTOMER', which the large-express query later echoes
        /// back; the number defaults to a unique one, and the token may stay null.
        /// </summary>
        internal static long Customer(string number = null, string token = null) =>
            Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'EXPRESS CUSTOMER',@p1) returning FID", number ?? Unique("C"), token);

        /// <summary>
        /// Seeds an express with 3 pieces and weight 6, stored now; the ::int cast lets a null
        /// customer bind as a typed parameter, and the later split and export checks rely on these
        /// counts.
        /// </summary>
        internal static long Express(string no, long? customer = null, string status = "已入库", string shelf = null) =>
            Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTATUS,FPCS,FWEIGHT,FSHELFNO,FSTORAGEDATE) values(@p0,@p1::int,@p2,3,6,@p3,now()) returning FID", no, customer, status, shelf);

        /// <summary>
        /// Takes the first row for the number and throws if none exists, so every read also asserts
        /// that the row exists; column names come back in lower case.
        /// </summary>
        internal static DataRow Row(string no) => Sql("select * from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0", no).Rows[0];

        /// <summary>
        /// A PNG of one line of text, as a parcel photo, in base64.
        /// </summary>
        private static string Photo(string text)
        {
            // The width grows 40 pixels per character so the 36-point text fits; "SHOES 42" gives
            // a 360 by 90 image.
            using (Bitmap bitmap = new Bitmap(40 + text.Length * 40, 90))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream ms = new MemoryStream())
            {
                // A white background with black text gives the OCR endpoint a clear contrast to
                // read.
                g.Clear(Color.White);
                // The drawing needs this font installed on the machine that runs the tests.
                g.DrawString(text, new Font("DejaVu Sans", 36), Brushes.Black, 10, 15);
                bitmap.Save(ms, ImageFormat.Png);
                // Returned without a data-URI prefix; callers that want the prefix add it
                // themselves.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        [Fact]
        public void IntakeReceivesForecastsAndRefusesDuplicates()
        {
            long customer = Customer();
            string no = Unique("EX");
            // Weights and volumes in the collection are summed as given rather than multiplied by
            // QTY: pieces 2+1=3, weight 3.5+1.5=5.0, volume 0.12+0.03=0.15.
            JObject added = Post("/api/Express/AddExpress", new { Token = Token(), ExpressNO = no, CustomerId = customer, VolumeCollection = new[] { new { QTY = 2, Weight = 3.5, Volume = 0.12 }, new { QTY = 1, Weight = 1.5, Volume = 0.03 } } });
            Assert.Equal("新增到货快递成功！", (string)added["msg"]);
            DataRow row = Row(no);
            Assert.Equal(new object[] { "已入库", 3, 5.0m, 0.15m }, new[] { row["fstatus"], row["fpcs"], row["fweight"], row["fvolume"] });
            Assert.Equal(2L, Sql("select count(1) from T_SAL_DELIVERYEXPRESS_V where FEXPRESSID=@p0", row["fid"]).Rows[0][0]);
            // A second intake of the same number is refused with the duplicate message, even
            // without a customer.
            Assert.Equal("快单单号重复入库！", (string)Post("/api/Express/AddExpress", new { Token = Token(), ExpressNO = no })["msg"]);

            string forecast = Unique("FC");
            // A forecast express waits for intake; the one-page intake below must turn it into a
            // stored express instead of adding a new row.
            Express(forecast, customer, "待入库");
            Sql("insert into T_BD_SHELF(Location,AreaCode) values(@p0,'A')", "S" + forecast);
            // The leading space and lower case still find the upper-case forecast, and the entry
            // with Length 0 is skipped, so only the second entry's 4 pieces and weight 2.0 count.
            Assert.Equal(0, (int)Post("/api/Express/AddExpressJYOnePage", new { Token = Token(), ExpressNO = " " + forecast.ToLower(), ShelfNO = "S" + forecast, VolumeCollection = new object[] { new { Length = 0 }, new { Length = 10, QTY = 4, Weight = 2.0 } } })["code"]);
            row = Row(forecast);
            // The customer id column is an int, hence the cast; the forecast's customer survives
            // the intake.
            Assert.Equal(new object[] { "已入库", 4, 2.0m, "S" + forecast, (int)customer }, new[] { row["fstatus"], row["fpcs"], row["fweight"], row["fshelfno"], row["fcustomerid"] });
            // A shelf number missing from T_BD_SHELF fails the whole intake, and the message names
            // that shelf.
            Assert.Equal("新增到货快递失败：货架号NOSHELF不存在！", (string)Post("/api/Express/AddExpressJY", new { Token = Token(), ExpressNO = Unique("EX"), ShelfNO = "NOSHELF" })["msg"]);

            string aio = Unique("AIO");
            Assert.Equal(0, (int)Post("/api/Express/AddExpressByAIO", new { Token = Token(), ExpressNO = aio, Pcs = 1 })["code"]);
            Assert.Equal("小件货", Row(aio)["fexpresstype"]);
            // This endpoint returns the new FID as a string in data, which is parsed to look up
            // the type.
            string traditional = (string)Post("/api/Express/AddTraditionalExpress", new { Token = Token(), ExpressNO = Unique("TR") })["data"];
            Assert.Equal("传统快递", Sql("select FEXPRESSTYPE from T_SAL_DELIVERYEXPRESS where FID=@p0", long.Parse(traditional)).Rows[0][0]);

            string large = Unique("LG");
            Assert.Equal("大件快递收货成功！", (string)Post("/api/Express/AddLargeExpress", new { Token = Token(), ExpressNO = large, CustomerId = customer, Pcs = 2, Weight = 80 })["msg"]);
            // Single() also asserts that exactly one large express matches the number.
            JToken found = Post("/api/Express/QueryLargeExpress", new { Token = Token(), ExpressNO = large })["data"].Single();
            Assert.Equal(new object[] { 2, 80m, "EXPRESS CUSTOMER" }, new object[] { (int)found["Pcs"], (decimal)found["Weight"], (string)found["CustomerName"] });
        }

        [Fact]
        public void DevicePushesRecordVolumesAndImages()
        {
            string number = Unique("C");
            long customer = Customer(number, Unique("TK"));
            // A device token is the DES-encrypted JSON of a session whose APIName must match the
            // endpoint; the same session with another APIName is refused below.
            string device = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new InterfaceUserSession { UserId = 13, APIName = "AcceptData" }), LoginContextEncryKey.Key);
            string no = Unique("AD");
            // The customer is found by number, and a device push leaves the express waiting for
            // intake.
            JObject pushed = Post("/api/Express/AcceptData", new { Token = device, ExpressNO = no, CustomerNumber = number, VolumeCollection = new[] { new { Length = 50, Width = 40, Height = 30, Weight = 2.3456 } } });
            Assert.Equal("录入成功", (string)pushed["msg"]);
            DataRow row = Row(no);
            // Volume 50×40×30 = 60000 cm³ = 0.06 m³, and weight 2.3456 is kept to three decimals
            // as 2.346.
            Assert.Equal(new object[] { (int)customer, "待入库", 1, 2.346m, 0.06m }, new[] { row["fcustomerid"], row["fstatus"], row["fpcs"], row["fweight"], row["fvolume"] });
            // A zero height is rejected by name before anything is stored.
            Assert.Equal("高度不正确", (string)Post("/api/Express/AcceptData", new { Token = device, ExpressNO = Unique("AD"), VolumeCollection = new[] { new { Length = 5, Width = 4, Height = 0, Weight = 1 } } })["msg"]);
            string other = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new InterfaceUserSession { UserId = 13, APIName = "Other" }), LoginContextEncryKey.Key);
            Assert.Equal("该token不能访问该接口", (string)Post("/api/Express/AcceptData", new { Token = other, ExpressNO = no })["msg"]);

            // staff-token push: special characters leave the number, the volume is computed from the sides
            string staffNo = Unique("IA");
            // The trailing "#" is stripped, so the row is found under the bare number.
            Assert.Equal(0, (int)Post("/api/Express/InterfaceAcceptData", new { Token = Token(), ExpressNO = staffNo + "#", CustomerNumber = number, VolumeCollection = new[] { new { Length = 99, Width = 50, Height = 20, Weight = 1.5 } } })["code"]);
            // 99×50×20 = 99000 cm³, stored as 0.099 m³.
            Assert.Equal(0.099m, Row(staffNo)["fvolume"]);

            string image = Photo("GOODS");
            // The data-URI prefix is accepted, and data holds a URL of the stored image.
            JObject stored = Post("/api/Express/AcceptImage", new { Token = device, ExpressNO = no, ExpressImage = "data:image/png;base64," + image });
            Assert.Equal(0, (int)stored["code"]);
            // The bytes served at that URL must equal the decoded upload, so the prefix was
            // removed before decoding.
            Assert.Equal(Convert.FromBase64String(image), http.GetByteArrayAsync((string)stored["data"]).Result);
            // Every stored image raises FIMAGECOUNT by one; the staff upload below brings it to 2.
            Assert.Equal(1, Row(no)["fimagecount"]);
            Assert.Equal("缺少快递单号，或者图片地址", (string)Post("/api/Express/InterfaceAcceptImage", new { Token = Token(), ExpressNO = "", ExpressImage = image })["msg"]);
            Assert.Equal(0, (int)Post("/api/Express/InterfaceAcceptImage", new { Token = Token(), ExpressNO = no, ExpressImage = image })["code"]);
            Assert.Equal(2, Row(no)["fimagecount"]);
            // Even an empty request body yields a non-empty msg.
            Assert.False(string.IsNullOrEmpty((string)Post("/api/Express/GetToken", new { })["msg"]));
        }

        [Fact]
        public void OcrReadsTheGoodsNameFromThePhoto()
        {
            string apiToken = Unique("TK");
            // For OCR, the customer's FTOKEN is sent unencrypted as the Token.
            long customer = Customer(null, apiToken);
            string no = Unique("OC");
            long id = Express(no, customer);
            JObject pushed = Post("/api/Express/AcceptImageByOCR", new { Token = apiToken, ExpressNO = no, ExpressImage = Photo("SHOES 42") });
            Assert.Equal(0, (int)pushed["code"]);
            // The recognised text is written into FGOODSNAME, so it only has to contain the drawn
            // word.
            Assert.Contains("SHOES", (string)Row(no)["fgoodsname"]);
            Assert.Equal("身份验证失败", (string)Post("/api/Express/AcceptImageByOCR", new { Token = "wrong", ExpressNO = no, ExpressImage = "x" })["msg"]);

            string uri = (string)pushed["data"]["ImageUri"];
            // A second OCR pass on the stored image URI returns text blocks rather than updating
            // the row.
            JObject read = Post("/api/Express/OcrExpressImage", new { Token = Token(), Id = id, ImageUri = uri });
            Assert.Contains("SHOES", string.Join(" ", read["data"].Select(t => (string)t["Text"])));
            // Both the express id and the image are required; leaving out ImageUri gives the
            // parameter error.
            Assert.Equal("传入参数不对，快递Id与图片必传！", (string)Post("/api/Express/OcrExpressImage", new { Token = Token(), Id = id })["msg"]);
            // The goods name is trimmed before it is stored.
            Assert.Equal(0, (int)Post("/api/Express/UpdateExpressGoodsName", new { Token = Token(), Id = id, GoodsName = " 鞋子 " })["code"]);
            Assert.Equal("鞋子", Row(no)["fgoodsname"]);
            // An id with no express reports that the express was not found rather than succeeding
            // silently.
            Assert.Equal("更新品名失败，未找到对应快递！", (string)Post("/api/Express/UpdateExpressGoodsName", new { Token = Token(), Id = int.MaxValue, GoodsName = "x" })["msg"]);
        }

        [Fact]
        public void PhotosAndPdfAreStoredOnTheExpress()
        {
            string no = Unique("PH");
            long id = Express(no);
            // Both photos are stored with the inspection image type, as the query below shows.
            Assert.Equal("验货拍照成功", (string)Post("/api/Express/ExpressInspectionOnePage", new { Token = Token(), ExpressId = id, Images = new[] { Photo("A"), Photo("B") } })["msg"]);
            // a customer's app asks with its API token sealed by the DES key
            string apiToken = Unique("TK");
            Customer(null, apiToken);
            // This query accepts the customer's API token once it is DES-encrypted with the key.
            JArray photos = (JArray)Post("/api/Express/QueryExpressPhotoById", new { Token = EncryDecryHelper.DESEncrypt(apiToken, "<DES_KEY>"), Id = id })["data"];
            Assert.Equal(new[] { "验货", "验货" }, photos.Select(p => (string)p["ImgType"]));
            // The lookup by number joins the image URIs with commas, so two photos give two parts.
            Assert.Equal(2, ((string)Post("/api/Express/QueryExpressPhotoByExpressNO", new { Token = Token(), ExpressNO = no })["data"]["ImageUri"]).Split(',').Length);
            // Group inspection is refused for an express that is not in a group.
            Assert.Equal("拼团快递验货失败：快递不是拼团快递！", (string)Post("/api/Express/GroupExpressInspection", new { Token = Token(), ExpressId = id, Images = new[] { Photo("C") } })["msg"]);

            string received = Unique("RC");
            // The number did not exist yet; the in-stock photo creates the express as stored, with
            // one image.
            Assert.Equal("收货拍照成功", (string)Post("/api/Express/ExpressInspectionInStock", new { Token = Token(), ExpressNO = received, ExpressImage = Photo("D") })["msg"]);
            Assert.Equal(new object[] { "已入库", 1 }, new[] { Row(received)["fstatus"], Row(received)["fimagecount"] });

            // the desk client saves the photo list: other photos are replaced, the device's kept
            string rows = JsonConvert.SerializeObject(new[] { new { FEXPRESSID = "", FEXPRESSNO = no, FIMGTYPE = "入库", FIMAGEURI = "http://img/" + no } });
            // The body is URL-escaped JSON rather than a plain object, and the oddly named
            // property carries the photo rows; ids names the express whose list is being replaced.
            JObject saved = Post("/api/Express/SaveExpressInfo", Uri.EscapeDataString(JsonConvert.SerializeObject(new { Token = Token(), ids = no, tjdsz0提交的数组0 = JArray.Parse(rows) })));
            Assert.Equal("录入成功！", (string)saved["msg"]);
            // After the save, the two inspection photos are gone and only the one intake row is
            // left.
            Assert.Equal(new object[] { 1, "入库" }, new[] { Row(no)["fimagecount"], Sql("select FIMGTYPE from T_SAL_DELIVERYEXPRESS_I where FEXPRESSID=@p0", (int)id).Rows[0][0] });

            // The token travels as a form field and the file is four raw bytes, with the express
            // id in the query string.
            MultipartFormDataContent form = new MultipartFormDataContent { { new StringContent(Token()), "Token" }, { new ByteArrayContent(new byte[] { 37, 80, 68, 70 }), "file", no + ".pdf" } };
            // Post is not used here, so the response is read and parsed by hand.
            JObject pdf = JObject.Parse(http.PostAsync(BaseUrl + "/api/Express/SaveExpressPDF?ExpressId=" + id, form).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(0, (int)pdf["code"]);
            // The returned full path is also what gets stored in FPDF, and fetching it returns the
            // same four bytes.
            Assert.Equal((string)pdf["sPdfFullPath"], Row(no)["fpdf"]);
            Assert.Equal(new byte[] { 37, 80, 68, 70 }, http.GetByteArrayAsync((string)pdf["sPdfFullPath"]).Result);
        }

        [Fact]
        public void VolumesAddUpOnTheExpressAndParcels()
        {
            string no = Unique("VO");
            long id = Express(no);
            // L100×W50×H40 = 200000 cm³ gives 0.2 m³ for the entry, with weight 10 and QTY 2.
            Assert.Equal("快递添加体积成功", (string)Post("/api/Express/AddExpressVolumeOnePage", new { Token = Token(), ExpressId = id, QTY = 2, Length = 100, Width = 50, Height = 40, Weight = 10 })["msg"]);
            Assert.Equal(0, (int)Post("/api/Express/AddModifyExpressVolume", new { Token = Token(), ExpressId = id, QTY = 1, Weight = 4, Volume = 0.05 })["code"]);
            DataRow row = Row(no);
            // Totals are rebuilt from the volume rows: pieces 2+1=3, weight 10+4=14, volume
            // 0.2+0.05=0.25.
            Assert.Equal(new object[] { 3, 14.0m, 0.25m }, new[] { row["fpcs"], row["fweight"], row["fvolume"] });
            long first = Id("select min(FID) from T_SAL_DELIVERYEXPRESS_V where FEXPRESSID=@p0", id);
            // Passing Id updates that volume row in place instead of adding one.
            Assert.Equal(0, (int)Post("/api/Express/AddModifyExpressVolume", new { Token = Token(), Id = first, ExpressId = id, QTY = 1, Weight = 1, Volume = 0.01 })["code"]);
            Assert.Equal(0, (int)Post("/api/Express/DeleteExpressVolume", new { Token = Token(), Id = first })["code"]);
            row = Row(no);
            // After the first row is changed and then deleted, only the second row's 1 piece,
            // weight 4 and volume 0.05 remain.
            Assert.Equal(new object[] { 1, 4.0m, 0.05m }, new[] { row["fpcs"], row["fweight"], row["fvolume"] });
            Assert.Equal("快递添加体积失败：快递不存在！", (string)Post("/api/Express/AddExpressVolume", new { Token = Token(), ExpressId = -1 })["msg"]);

            string parcel = Unique("PC");
            // Parcel volume is computed from its sides: 20³ = 8000 cm³ = 0.008 m³.
            Assert.Equal(0, (int)Post("/api/Express/AddParcelVolume", new { Token = Token(), ExpressId = id, ParcelNO = parcel, Length = 20, Width = 20, Height = 20, Weight = 3 })["code"]);
            JToken found = Post("/api/Express/QueryParcelByParcelNO", new { Token = Token(), ParcelNO = parcel })["data"].Single();
            Assert.Equal(new object[] { no, 0.008m }, new object[] { (string)found["ExpressNO"], (decimal)found["Volume"] });
            Assert.Equal(0, (int)Post("/api/Express/ModifyParcelVolume", new { Token = Token(), Id = (long)found["Id"], Length = 10, Width = 10, Height = 10, Weight = 1 })["code"]);
            // After the edit, 10³ = 1000 cm³ gives 0.001 m³.
            Assert.Equal(0.001m, (decimal)Post("/api/Express/QueryParcelByParcelNO", new { Token = Token(), ParcelNO = parcel })["data"][0]["Volume"]);
            Assert.Equal(0, (int)Post("/api/Express/DeleteParcelVolume", new { Token = Token(), Id = (long)found["Id"] })["code"]);
            Assert.Empty(Post("/api/Express/QueryParcelByParcelNO", new { Token = Token(), ParcelNO = parcel })["data"]);
            // A missing parcel number is refused with its own message.
            Assert.Equal("快递添加体积失败：包裹号不能为空！", (string)Post("/api/Express/AddParcelVolume", new { Token = Token(), ExpressId = id })["msg"]);
        }

        [Fact]
        public void ShelvingPutsExpressesOnAndOff()
        {
            string marks = Unique("MK");
            long customer = Customer();
            // The shipping marks belong to the same customer, so the query by marks finds the same
            // three expresses.
            Sql("insert into T_BD_SHIPPINGMARKS(FNUMBER,FCUSTOMERID) values(@p0,@p1::int)", marks, customer);
            string shelf = Unique("SH"), a = Unique("A"), b = Unique("B");
            Sql("insert into T_BD_SHELF(Location,AreaCode) values(@p0,'ZONE1')", shelf);
            long ida = Express(a, customer), idb = Express(b, customer), other = Express(Unique("C"), customer);
            // Parameters bind in order: @p0 is other, which gets FSTOCKID 2, while a and b get 1.
            Sql("update T_SAL_DELIVERYEXPRESS set FSTOCKID=(case when FID=@p0 then 2 else 1 end) where FID in (@p0,@p1,@p2)", (int)other, (int)ida, (int)idb);
            // The third number is read back from the database, since other's number was generated
            // inline.
            Assert.Equal("到货快递上架成功！", (string)Post("/api/Express/PutOnShelf", new { Token = Token(), ShelfNO = shelf, ExpressNOs = new[] { a, b, (string)Sql("select FEXPRESSNO from T_SAL_DELIVERYEXPRESS where FID=@p0", (int)other).Rows[0][0] } })["msg"]);
            Assert.Equal("到货快递上架失败：货架号NONE不存在！", (string)Post("/api/Express/PutOnShelf", new { Token = Token(), ShelfNO = "NONE", ExpressNOs = new[] { a } })["msg"]);
            // Posts to the named action and returns the ExpressNO of each data row in response
            // order.
            Func<string, object, string[]> nos = (action, body) => Post("/api/Express/" + action, body)["data"].Select(t => (string)t["ExpressNO"]).ToArray();
            // The queries by number, marks and customer id list all three shelved expresses.
            Assert.Equal(3, nos("QueryShelfNO", new { Token = Token(), ExpressNO = b }).Length);
            Assert.Equal(3, nos("QueryShelfNOByMarks", new { Token = Token(), Marks = marks }).Length);
            Assert.Equal(3, nos("QueryShelfNOByCustomerId", new { Token = Token(), CustomerId = customer }).Length);
            // This query leaves out the express with FSTOCKID 2, so only a and b come back.
            Assert.Equal(new[] { a, b }, nos("QueryShelfNOByCustomer", new { Token = Token(), CustomerId = customer }));
            Assert.Equal(new[] { b }, nos("QueryShelfNOByExpressNO", new { Token = Token(), ExpressNO = b }));
            JObject off = Post("/api/Express/ExpressOffShelf", new { Token = Token(), Ids = ida.ToString() });
            // count reports how many expresses came off the shelf.
            Assert.Equal(1, (int)off["count"]);
            Assert.Equal(new[] { b }, nos("QueryShelfNOByCustomer", new { Token = Token(), CustomerId = customer }));
            // The shelf stays in the customer's history after its express has been taken off.
            Assert.Equal(new[] { shelf }, Post("/api/Express/QueryCustomerHistoricalShelfNo", new { Token = Token(), CustomerId = customer })["data"].Select(t => (string)t["ShelfNO"]));
            // A second off-shelf call for the same id fails with code 1.
            Assert.Equal(1, (int)Post("/api/Express/ExpressOffShelf", new { Token = Token(), Ids = ida.ToString() })["code"]);
        }
    }
}
