-- Back end database (PostgreSQL standing in for SQL Server).
-- Unquoted identifiers: PostgreSQL folds them to lower case; SqlHelper gives result columns back the spelling written here.

-- 1. T-SQL functions the code uses
CREATE FUNCTION getdate() RETURNS timestamp AS 'select localtimestamp' LANGUAGE sql STABLE;
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible AS 'select coalesce($1, $2)' LANGUAGE sql IMMUTABLE;
-- '+' joins text, as T-SQL's does
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

-- 2. Tables

-- 码头信息
CREATE TABLE T_BD_PORTINFO (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(200),
    FCOUNTRY varchar(100),
    FREMARK varchar(500),
    FFORBIDSTATUS int NOT NULL DEFAULT 0
);

-- 系统错误日志
CREATE TABLE T_BD_ERRORLOG (
    FID serial PRIMARY KEY,
    FUSERID int,
    FSOURCETYPE varchar(200),
    FSOURCENO varchar(200),
    FISSUCCESS int,
    FERRORMESSAGE text,
    FCREATEDATE timestamp
);

-- 17Track 轨迹推送
CREATE TABLE T_BD_SEVENTEENTRACK (
    FID serial PRIMARY KEY,
    FDATA text,
    FHEADERS text,
    FCREATEDATE timestamp
);

-- ==== common data: support info, currencies, channels, price lists, peers, logs, locks ====

-- 辅助资料类型
CREATE TABLE T_BD_SUPPORTINFOTYPE (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(200),
    FREMARKS varchar(500),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FFORBIDDERID bigint,
    FFORBIDDATE timestamp,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);
INSERT INTO T_BD_SUPPORTINFOTYPE(FID, FNUMBER, FNAME) VALUES (3, 'ZCGJ', '国家');
SELECT setval(pg_get_serial_sequence('t_bd_supportinfotype', 'fid'), 100);

-- 辅助资料（国家、报价方案、返利方案…）
CREATE TABLE T_BD_SUPPORTINFO (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(200),
    FENAME varchar(200),
    FCODE varchar(50),
    FREMARKS varchar(500),
    FSEQ int,
    FSUPPORTINFOTYPEID bigint,
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FFORBIDDERID bigint,
    FFORBIDDATE timestamp,
    FCOMPANYID bigint,
    FISDEFAULT int DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 币别
CREATE TABLE T_BD_CURRENCY (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(100),
    FSYMBOL varchar(10),
    FREMARKS varchar(500),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FFORBIDDERID bigint,
    FFORBIDDATE timestamp,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 汇率（折本位币，按有效期）
CREATE TABLE T_BD_RATE (
    Id serial PRIMARY KEY,
    CurrencyId bigint,
    Rate numeric(18,6),
    BegDate timestamp,
    EndDate timestamp,
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 出货渠道（运单的 FSHIPPINGCHANNELID 指向 FID）
CREATE TABLE T_BD_SHIPPINGCHANNELENTRY (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(200),
    FTRANSPORTTYPE varchar(50),
    FSEQ int,
    FCOMPANYID bigint,
    FREMARKS varchar(500),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FFORBIDDERID bigint,
    FFORBIDDATE timestamp,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 出货渠道的供应商
CREATE TABLE T_BD_SHIPPINGCHANNELSUPPLIER (
    Id serial PRIMARY KEY,
    ChannelId bigint,
    SupplierId bigint,
    SupplierName varchar(200),
    IsDefault int DEFAULT 0,
    Remarks varchar(500)
);

-- 海运价目表（销售）
CREATE TABLE T_BD_MARINEPRICELIST (
    Id serial PRIMARY KEY,
    SchemeId bigint,
    ChannelId bigint,
    GoodsType varchar(100),
    Price numeric(18,4),
    CurrencyId bigint,
    BegDate timestamp,
    EndDate timestamp,
    SalerId bigint,
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 空运价目表（销售，按重量段）
CREATE TABLE T_BD_AIRPRICELIST (
    Id serial PRIMARY KEY,
    SchemeId bigint,
    ChannelId bigint,
    GoodsType varchar(100),
    StartWeight numeric(18,4),
    EndWeight numeric(18,4),
    Price numeric(18,4),
    CurrencyId bigint,
    BegDate timestamp,
    EndDate timestamp,
    SalerId bigint,
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 海运成本价目表
CREATE TABLE T_BD_MARINECOSTPRICELIST (
    Id serial PRIMARY KEY,
    ChannelId bigint,
    SupplierName varchar(200),
    GoodsType varchar(100),
    Price numeric(18,4),
    CurrencyId bigint,
    BegDate timestamp,
    EndDate timestamp,
    CompanyId bigint,
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 空运成本价目表（按重量段）
CREATE TABLE T_BD_AIRCOSTPRICELIST (
    Id serial PRIMARY KEY,
    ChannelId bigint,
    SupplierName varchar(200),
    GoodsType varchar(100),
    StartWeight numeric(18,4),
    EndWeight numeric(18,4),
    Price numeric(18,4),
    CurrencyId bigint,
    BegDate timestamp,
    EndDate timestamp,
    CompanyId bigint,
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 同行地址
CREATE TABLE T_BD_PEERSINFO (
    Id serial PRIMARY KEY,
    Name varchar(200),
    Contacts varchar(100),
    Phone varchar(50),
    Address varchar(500),
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- ==== 员工、客户与登录；运单、快递、唛头的统计 ====

-- 员工
CREATE TABLE T_BD_STAFF (
    FID serial PRIMARY KEY,
    FNAME varchar(100) NOT NULL,
    FPWD varchar(64),
    FWEIXINNO varchar(100),
    FISLOCK varchar(1) NOT NULL DEFAULT '0',
    FERRORCOUNT int NOT NULL DEFAULT 0,
    FLASTLOGINDATE timestamp,
    FLOGINTYPE varchar(50),
    FCOMPANY bigint,
    FNCOMPANY varchar(500),
    FCOUNTRY varchar(500),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATERID int,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID int,
    FMODIFYDATE timestamp
);

-- 员工岗位
CREATE TABLE T_BD_STAFF_POST (
    FID serial PRIMARY KEY,
    FSTAFFID int NOT NULL,
    FPOSTNUMBER varchar(50),
    FPOSTNAME varchar(100)
);

-- 客户（同行）
CREATE TABLE T_BD_CUSTOMER (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(100),
    FPWD varchar(64),
    FTEL varchar(50),
    FEMAIL varchar(200),
    FWEIXINNO varchar(100),
    FOPENID varchar(100),
    FISLOCK varchar(1) NOT NULL DEFAULT '0',
    FERRORCOUNT int NOT NULL DEFAULT 0,
    FLASTLOGINDATE timestamp,
    FLOGINTYPE varchar(50),
    FCOMPANY bigint,
    FCOUNTRY bigint,
    FSALERID int,
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATEDATE timestamp DEFAULT now()
);

-- 租户的付费到期日（UserDALHelper.CheckCompanyPay）；不预置数据
CREATE TABLE T_BD_COMPANYPAY (
    Id serial PRIMARY KEY,
    LoginCompany varchar(100) NOT NULL,
    PaidUntil date NOT NULL
);

-- 第三方登录应用
CREATE TABLE T_BD_THRIDPARTYSSOAPPINFO (
    Id serial PRIMARY KEY,
    Platform varchar(50) NOT NULL,
    Appid varchar(200),
    RedirectUri varchar(500)
);

-- 客户的第三方登录绑定
CREATE TABLE T_BD_CUSTOMERSSO (
    Id serial PRIMARY KEY,
    CustomerId int NOT NULL,
    Platform varchar(50) NOT NULL,
    OpenId varchar(200) NOT NULL
);

-- 运单
CREATE TABLE T_SAL_WAYBILL (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FCUSTOMERID int,
    FSALERID int,
    FCOMPANYID bigint,
    FSTATUS varchar(50),
    FGOODSNAME varchar(500),
    FQTY int,
    FWEIGHT numeric(18,3),
    FVOLUME numeric(18,4),
    FCREATERID int,
    FCREATEDATE timestamp DEFAULT now(),
    FDELIVERYDATE timestamp,
    FSHIPPINGMETHODID bigint,
    FGOODSNATUREID bigint,
    FPORTID bigint,
    FREMARKS varchar(500),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp,
    FSHIPPINGCHANNELID bigint,
    FISCOMBINE int,
    FCOMBINENO varchar(500),
    FWRITEOFFSTATUS int,
    FWRITEOFFAMOUNT numeric(18,2),
    FCHANNELSUPPLIERID bigint,
    FTRACKNO varchar(500),
    FCUSTOMERVOLUME numeric(18,4),
    FMARKS varchar(500),
    FConsignees varchar(500),
    FTEL varchar(500),
    FAddress varchar(500),
    FPostcode varchar(500),
    FORDERTYPE int,
    FADDITIONCOEFFICIENT numeric(18,2),
    FPACKEDDATE timestamp,
    FPSREMARKS varchar(500),
    FBILLREMARKS varchar(500),
    FCUSTNUMER varchar(500),
    FISEXPORT int,
    FAUDITSTATUS int,
    FSTORAGEDATE timestamp,
    FISUNPACK int,
    FISSEPARATECUSTOMSCLEARANCE int,
    FGROUPID bigint,
    FSHIPMENTID bigint,
    FDESTINATIONPORTID bigint,
    FSHIPMENTPORTID bigint,
    FCLEARANCEWAY varchar(500),
    FCABINETTYPE varchar(500),
    FISFUMIGATION int,
    FISINSURANCE int,
    FISCOMPLETE int,
    FCONFIRMVOLUME numeric(18,4),
    FCONFIRMWEIGHT numeric(18,4),
    FTOTALDECLAREDVALUE numeric(18,2),
    FACTUALDECLAREDVALUE numeric(18,2),
    FPICKERID bigint,
    FISCOPY int,
    FISPSEXPORT int,
    FCHANNELHAWBCODE varchar(200),
    FORDERID varchar(200),
    FPRINTCOUNT int,
    FSIGNREMARKS varchar(500),
    FPAYMENTMETHOD varchar(500),
    FVALUEADDEDSERVICES varchar(500),
    FEXPRESSBAG int,
    FWOVENBAGS int,
    FCARTONS int,
    FSTATE varchar(500),
    FCITY varchar(500),
    FCUSTREMARKS varchar(500),
    FAREA varchar(500),
    FPICKSTATUS int,
    FSHELFNO varchar(500),
    FISPUSH int,
    FDELIVERYCOMPANYID bigint,
    FISPAYMENT_D int,
    FDELIVERYCOMPANYFEE numeric(18,2),
    FENDDELIVERYID bigint,
    FTRANSPORTERID bigint,
    FISREGISTERTRACKS int,
    FRECEVECOMPANY varchar(500),
    FDEDUCTIONSTATUS int,
    FISPUSH_TT int,
    FTRACEID varchar(200),
    FSTOCKID bigint,
    FLASTSTATUS int,
    FPACKAGENO varchar(500),
    FPACKAGINGTYPEID bigint,
    FMATERIALQUALITYID bigint,
    FDELIVERYEXPRESSNO varchar(500),
    FDELIVERYEXPRESSCOMPANY varchar(500),
    FPDF varchar(500),
    FARRIVALTIME timestamp,
    FDELIVERYID bigint
);

-- 运单应收
CREATE TABLE T_SAL_WAYBILL_FEE (
    FID serial PRIMARY KEY,
    FWAYBILLID int NOT NULL,
    FTOTALAMOUNT numeric(18,2),
    FPAYMENTSTATUS varchar(50),
    FCUSTOMERID bigint,
    FCOMPANYID bigint,
    FWRITEOFFSTATUS int,
    FWRITEOFFAMOUNT numeric(18,2),
    FFREIGHT numeric(18,2),
    FTAX numeric(18,2),
    FEXTRASAMOUNT numeric(18,2),
    FDELIVERYCHARGE numeric(18,2),
    FPACKINGCHARGE numeric(18,2),
    FSPECIALOPERATIONFEE numeric(18,2),
    FPAYCHARGE numeric(18,2),
    FUNITPRICE numeric(18,2),
    FCHARGEVOLUME numeric(18,4),
    FCUSTOMSCLEARANCEFEE numeric(18,2),
    FFUMIGATIONCOST numeric(18,2),
    FINSURANCECOST numeric(18,2),
    FCOSTFREIGHT numeric(18,2),
    FREMARKS varchar(500),
    FCREATERID bigint,
    FCREATEDATE timestamp,
    FMODIFIERID bigint,
    FMODIFYDATE timestamp,
    FCUSTOMERTYPE int,
    FPAYMENTSERIALNO varchar(500),
    FOUTTRADENO varchar(500),
    FPAYMENTDATE timestamp,
    FWRITEOFFDATE timestamp,
    FPREFERENTIALAMOUNT numeric(18,2),
    FACTUALPAYMENT numeric(18,2),
    FCOUPON numeric(18,2),
    ISPAY int,
    FEXTRALONGFEE numeric(18,2),
    FSURCHARGE numeric(18,2),
    FPOINTSAMOUNT numeric(18,2)
);

-- 运单体积（箱）
CREATE TABLE T_SAL_WAYBILL_V (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FLENGTH numeric(18,2),
    FWIDTH numeric(18,2),
    FHEIGHT numeric(18,2),
    FVOLUME numeric(18,4),
    FWEIGHT numeric(18,3),
    FQTY int,
    FREMARKS varchar(500),
    FUNITWEIGHT numeric(18,3),
    FREFERENCENUMBER varchar(100),
    FGOODSNAME varchar(500)
);

-- 运单图片
CREATE TABLE T_SAL_WAYBILL_I (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FWAYBILLNUMBER varchar(100),
    FIMAGEURI varchar(1000)
);

-- 运单所含快递
CREATE TABLE T_SAL_WAYBILL_E (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FEXPRESSID bigint,
    FXBWAYBILLID bigint
);

-- 运单轨迹
CREATE TABLE T_SAL_WAYBILL_T (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FTRACKID bigint,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FREMARKS varchar(1000),
    FSTAGE varchar(200),
    FLOCATION varchar(500),
    FTRACKNAME varchar(500),
    FTRACKENNAME varchar(500),
    FDESCRIPTION varchar(1000)
);

-- 运单成本
CREATE TABLE T_SAL_WAYBILL_C (
    FID serial PRIMARY KEY,
    FWAYBILLID int NOT NULL,
    FTOTALAMOUNT numeric(18,2)
);

-- 到货快递
CREATE TABLE T_SAL_DELIVERYEXPRESS (
    FID serial PRIMARY KEY,
    FEXPRESSNO varchar(100),
    FCUSTOMERID int,
    FCOMPANYID bigint,
    FSTATUS varchar(50),
    FPCS int,
    FWEIGHT numeric(18,3),
    FCREATEDATE timestamp DEFAULT now(),
    FSTORAGEDATE timestamp
);

-- 唛头
CREATE TABLE T_BD_SHIPPINGMARKS (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FCUSTOMERID int,
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATEDATE timestamp DEFAULT now()
);

-- 客户优惠券（FWAYBILLID 为空即未使用）
CREATE TABLE T_BD_CUSTOMER_COUPON (
    FID serial PRIMARY KEY,
    FCUSTOMERID int NOT NULL,
    FCOUPONID int,
    FWAYBILLID int
);

-- 会员卡、客户会员卡
CREATE TABLE T_BD_MEMBERCARDINFO (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(100)
);
CREATE TABLE T_BD_CUSTOMER_CARD (
    FID serial PRIMARY KEY,
    FCUSTOMERID int NOT NULL,
    FMEMBERCARDID int,
    FBEGDATE timestamp,
    FENDDATE timestamp
);

-- 拼团、拼团客户
CREATE TABLE T_SAL_GROUPBUYING (
    FID serial PRIMARY KEY,
    FCUTOFFTIME timestamp
);
CREATE TABLE T_SAL_GROUPCUSTOMER (
    FID serial PRIMARY KEY,
    FGROUPID int NOT NULL,
    FCUSTOMERID int NOT NULL,
    FCREATEDATE timestamp DEFAULT now()
);

-- 操作日志
CREATE TABLE T_BD_OPERATIONLOG (
    Id serial PRIMARY KEY,
    UserId bigint,
    BillId bigint,
    TableName varchar(100),
    OperateDate timestamp,
    OperateType varchar(100),
    Contents text,
    JsonData text
);

-- 单据锁定（同一单据同时只有一人锁定）
CREATE TABLE T_BD_TABLELOCK (
    Id serial PRIMARY KEY,
    TableName varchar(100),
    BillId bigint,
    UserId bigint,
    CreaterId bigint,
    CreateDate timestamp,
    UNIQUE (TableName, BillId)
);

-- 公司
CREATE TABLE T_BD_COMPANY (
    FID serial PRIMARY KEY,
    FNAME varchar(200),
    FSHORTNAME varchar(100),
    FCOMPANYENNAME varchar(200),
    FCOMPANYTYPE varchar(50),
    FADDRESS varchar(500),
    FPHONE varchar(50),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 仓库
CREATE TABLE T_BD_STOCK (
    FID serial PRIMARY KEY,
    FNAME varchar(200),
    FADDRESS varchar(500),
    FCONTACT varchar(100),
    FPHONE varchar(50),
    FCOMPANYID bigint,
    FSALEERID varchar(50),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- ==== 基础资料（仓库地址、仓库、渠道、菜单、货架、公司、库区容量、唛头库区、派送支出、用车、公告） ====

INSERT INTO T_BD_SUPPORTINFOTYPE(FNUMBER, FNAME) VALUES ('GW', '岗位');

-- 分区明细（分区为辅助资料）
CREATE TABLE T_BD_ZONEINFO (
    FID serial PRIMARY KEY,
    FZONEID bigint,
    FPOSTCODE varchar(50)
);

-- 公司资料
CREATE TABLE T_BD_COMPANYEXTEND (
    CompanyId bigint PRIMARY KEY,
    Logo varchar(500),
    Introduction text,
    Website varchar(200),
    ModifyDate timestamp
);

-- 仓库
CREATE TABLE T_BD_WAREHOUSE (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(200),
    FADDRESS varchar(500),
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 成本渠道 / 渠道单号
CREATE TABLE T_BD_CHANNEL_SUPPLIER (
    FID bigserial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(200),
    FSUPPLIERNAME varchar(200),
    FTRANSPORTTYPE varchar(50),
    FCOMPANYID bigint,
    FFORBIDSTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);
CREATE TABLE T_BD_CHANNELNO (
    Id bigserial PRIMARY KEY,
    ChannelSupplierId bigint,
    Number varchar(100) NOT NULL,
    IsUsed int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- 菜单 / 岗位菜单 / 岗位快捷菜单
CREATE TABLE T_BD_MENU (
    Id bigserial PRIMARY KEY,
    Name varchar(100),
    Url varchar(300),
    ParentId bigint DEFAULT 0,
    Seq int DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
CREATE TABLE T_BD_POSTMENU (
    PostId bigint,
    MenuId bigint,
    CreaterId bigint,
    CreateDate timestamp
);
CREATE TABLE T_BD_SHORTCUTMENU (
    PostId bigint,
    MenuId bigint,
    CreaterId bigint,
    CreateDate timestamp
);

-- 货架
CREATE TABLE T_BD_SHELF (
    Id bigserial PRIMARY KEY,
    AreaCode varchar(50),
    Location varchar(100) UNIQUE,
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 库区容量分配 / 唛头库区关联
CREATE TABLE T_BD_WAREHOUSECAPACITY (
    Id bigserial PRIMARY KEY,
    AreaCode varchar(50),
    CustomerId varchar(50),
    Capacity int NOT NULL DEFAULT 0,
    UsedCapacity int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierID bigint,
    ModifyDate timestamp
);
CREATE TABLE T_BD_MARKAREA (
    Id bigserial PRIMARY KEY,
    ShippingMark varchar(200),
    AreaCode varchar(50),
    CreateDate timestamp DEFAULT now()
);

-- 派送支出 / 用车记录 / 公告
CREATE TABLE T_BD_DELIVERYSPENDING (
    Id bigserial PRIMARY KEY,
    SpendingDate date,
    DriverName varchar(100),
    Amount numeric(18,2),
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
CREATE TABLE T_BD_VEHICLEUSAGE (
    Id bigserial PRIMARY KEY,
    VehicleNo varchar(50),
    DriverName varchar(100),
    UseDate date,
    Mileage numeric(18,2),
    Purpose varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
CREATE TABLE T_BD_NOTICE (
    Id bigserial PRIMARY KEY,
    Title varchar(200),
    Contents text,
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- ==== views ====

-- 辅助资料视图
CREATE VIEW V_BD_SupportInfo AS
SELECT s.FID Id, s.FNUMBER Number, s.FNAME Name, s.FREMARKS Remarks, s.FSEQ Seq, s.FSUPPORTINFOTYPEID SupportInfoTypeId, t.FNUMBER SupporInfoTypeNumber, t.FNAME SupportInfoTypeName,
       s.FFORBIDSTATUS ForbidStatus, f.FNAME ForbidderName, s.FENAME EName, s.FFORBIDDATE Forbiddate, m.FNAME ModiferName, s.FMODIFYDATE ModifyDate, c.FNAME CreaterName, s.FCREATEDATE CreateDate,
       s.FCOMPANYID CompanyId, co.FNAME CompanyName, s.FISDEFAULT IsDefault, s.FCODE Code, s.FCREATERID CreaterId, s.FMODIFIERID ModifierId
FROM T_BD_SUPPORTINFO s
LEFT JOIN T_BD_SUPPORTINFOTYPE t ON t.FID = s.FSUPPORTINFOTYPEID
LEFT JOIN T_BD_STAFF f ON f.FID = s.FFORBIDDERID
LEFT JOIN T_BD_STAFF m ON m.FID = s.FMODIFIERID
LEFT JOIN T_BD_STAFF c ON c.FID = s.FCREATERID
LEFT JOIN T_BD_COMPANY co ON co.FID = s.FCOMPANYID;

-- ==== waybill: warehouse handling, files, invoices ====

-- 运单验货
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FISINSPECTION int;
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FINSPECTORID bigint;
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FINSPECTIONDATE timestamp;

-- 单据文件（运单：FORTABLE=T_SAL_WAYBILL，TABLEDATAID 为运单Id，TYPE 为 Inspection/Pack/File）
CREATE TABLE T_BD_FILE (
    FID serial PRIMARY KEY,
    TABLEDATAID bigint,
    FORTABLE varchar(100),
    TYPE varchar(50),
    FILENAME varchar(500),
    FILEURL varchar(1000),
    CREATERID bigint,
    CREATEDATE timestamp DEFAULT now()
);

-- 运单申报（发票）明细
CREATE TABLE T_SAL_WAYBILLDECLARE (
    Id serial PRIMARY KEY,
    WayBillId bigint,
    GoodsName varchar(500),
    EName varchar(500),
    HsCode varchar(100),
    Qty int,
    UnitPrice numeric(18,2),
    Amount numeric(18,2),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: packing ====

-- 运单的 IO、DO 号（WayBill/updateIIODO）
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FIONO varchar(100);
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FDONO varchar(100);
-- PDA 打包提交的体积行带 type 列（添加或编辑、删除）
ALTER TABLE T_SAL_WAYBILL_V ADD COLUMN IF NOT EXISTS type varchar(50);
-- 到货快递：仓库、备注、入库人、上架人、打单次数、面单
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FSTOCKID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FREMARKS varchar(500);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FSTORAGEID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FPUTAWAYID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FPUTAWAYDATE timestamp;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FPRINTCOUNT int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FPDF varchar(500);

-- 收款水单
CREATE TABLE T_AR_RECEIPT (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FCUSTOMERID bigint,
    FAMOUNT numeric(18,2),
    FPAIDDATE timestamp,
    FAUDITSTATUS int NOT NULL DEFAULT 0,
    FCANCELSTATUS int NOT NULL DEFAULT 0,
    FREMARKS varchar(500)
);

-- 运单所付水单
CREATE TABLE T_SAL_WAYBILL_R (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FRECEIPTID bigint
);

-- 轨迹节点“已入库”（拆包、分包出的子运单的第一条轨迹）
INSERT INTO T_BD_SUPPORTINFO(FNUMBER, FNAME, FENAME) SELECT 'YDRK', '已入库', 'Received' WHERE NOT EXISTS (SELECT 1 FROM T_BD_SUPPORTINFO WHERE FNUMBER = 'YDRK');

-- ==== waybill: marks, warehousing, split, freight, invoices ====
-- 唛头的创建人；拆出运单的原运单；到货快递的下单状态
ALTER TABLE T_BD_SHIPPINGMARKS ADD COLUMN IF NOT EXISTS FCREATERID int;
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FSPLITID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FISORDER varchar(50);

-- 核销记录（FSRCID 为运单 FID，FDISABLESTATUS=0 为有效）
CREATE TABLE T_AR_WRITEOFFRECORDS (
    FID serial PRIMARY KEY,
    FSRCID bigint,
    FSRCTYPE varchar(50),
    FCUSTOMERID bigint,
    FCURRENCYID bigint,
    FWRITEOFFAMOUNT numeric(18,2),
    FWRITEOFFTYPE varchar(50),
    FDISABLESTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now()
);

-- 积分记录（运单抵扣时 FTYPE='冻结'）
CREATE TABLE T_BD_POINTSRECORD (
    FID serial PRIMARY KEY,
    FCUSTOMERID int,
    FWAYBILLID int,
    FPOINTS numeric(18,2),
    FTYPE varchar(50),
    FCREATEDATE timestamp DEFAULT now()
);

-- ==== waybill: sign-for and recycle bin ====

-- 回收站：删除的到货快递、运单整行（Data，删除时的 to_jsonb(行)）移入这里，Id 为原 FID；恢复时移回原表
CREATE TABLE T_SAL_DELETERECOVERYEXPRESS (
    Id bigint PRIMARY KEY,
    DeleterId bigint,
    DeleteDate timestamp DEFAULT now(),
    Data jsonb NOT NULL
);
CREATE TABLE T_SAL_DELETERECOVERYWAYBILL (
    Id bigint PRIMARY KEY,
    DeleterId bigint,
    DeleteDate timestamp DEFAULT now(),
    Data jsonb NOT NULL
);

-- ==== waybill: links, cost audit, group buying, labels ====

-- 运单的品牌供应商（大贸）
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FQUALITYID bigint;
-- 运单成本审核
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FAUDITSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FAUDITORID bigint;
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FAUDITDATE timestamp;
-- 拼团：团长客户、拼团主运单（参团运单的 FCOMBINENO 指向它）、渠道、目的地、开团/截团时间、收件信息、状态（0 开团中，1 已截团）
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FGROUPNUMBER varchar(100);
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FCUSTOMERID int;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FWAYBILLID bigint;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FSHIPPINGCHANNELID bigint;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FPORTID bigint;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FOPENINGTIME timestamp;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FCONTACT varchar(100);
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FADDR varchar(500);
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FTEL varchar(50);
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FPOSTCODE varchar(50);
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp DEFAULT now();
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_SAL_GROUPBUYING ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;

-- ==== waybill: import, refresh, invoices by container, receivables ====

-- 客户的外部接口令牌（ExternalDALHelper.ProvingToken）
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FTOKEN varchar(200);

-- 柜子
CREATE TABLE T_SAL_CONTAINER (
    FID serial PRIMARY KEY,
    FINSIDENO varchar(100),
    FLADINGNO varchar(100),
    FLOADINGDATE timestamp,
    FREMARKS varchar(500)
);

-- 柜内运单
CREATE TABLE T_SAL_CONTAINER_W (
    FID serial PRIMARY KEY,
    FCONTAINERID bigint,
    FWAYBILLID bigint
);

-- 对账单
CREATE TABLE T_AR_STATEMENT (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FCUSTOMERID bigint,
    FBANKACCOUNTID bigint,
    FREMARKS varchar(500),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 补轨迹（WayBill/RefreshTrack）用的轨迹节点
INSERT INTO T_BD_SUPPORTINFO(FNUMBER, FNAME, FENAME) VALUES ('YFH', '已发货', 'SHIPPED'), ('LKFBZX', '离开分拨中心', 'LEFT SORTING CENTER');

-- ==== waybill: reports, channel suppliers, intercepted waybills ====

-- 拦截运单（Status：0 拦截中，1 已解除；ImageUrl 逗号分隔）
CREATE TABLE T_SAL_INTERCEPTWAYBILL (
    Id serial PRIMARY KEY,
    WayBillId bigint,
    WayBillNumber varchar(100),
    Reason varchar(500),
    ImageUrl varchar(2000),
    Remark varchar(1000),
    Status int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- ==== waybill: hold, payment, costs, shelves, picking, pushes ====

-- 渠道是否线上（小程序试算）可选：1 是
ALTER TABLE T_BD_SHIPPINGCHANNELENTRY ADD COLUMN IF NOT EXISTS FISONLINE int NOT NULL DEFAULT 0;
-- 运单成本的单价、计费重、提交方式（1 无需核算录入）、设置人和时间
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FUNITPRICE numeric(18,4);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FCHARGEVOLUME numeric(18,4);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FSUBMITSTATUS varchar(10);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp;
-- 货物（箱）图片
ALTER TABLE T_SAL_WAYBILL_V ADD COLUMN IF NOT EXISTS FIMAGEURL varchar(1000);

-- 出库单（扫描出库，提拉线）
CREATE TABLE T_SAL_OUTSTOCK (
    Id serial PRIMARY KEY,
    Number varchar(100),
    WayBillId bigint,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: receivables and statements ====

-- 应收单（运单的 FWAYBILLID 或柜子的 FCONTAINERID；FAUDITSTATUS=1 为已审核）
CREATE TABLE T_AR_RECEIVABLE (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FCONTAINERID bigint,
    FCUSTOMERID bigint,
    FCURRENCYID bigint,
    FEXPENSETYPEID bigint,
    FAMOUNT numeric(18,2),
    FREMARKS varchar(500),
    FWRITEOFFAMOUNT numeric(18,2) DEFAULT 0,
    FAUDITSTATUS int NOT NULL DEFAULT 0,
    FAUDITORID bigint,
    FAUDITDATE timestamp,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 对账单所含应收
CREATE TABLE T_AR_STATEMENTRECEIVABLE (
    FID serial PRIMARY KEY,
    FSTATEMENTID bigint,
    FRECEIVABLEID bigint
);

-- 对账单：金额、状态（待确认/已确认）、创建与确认
ALTER TABLE T_AR_STATEMENT ADD COLUMN IF NOT EXISTS FAMOUNT numeric(18,2);
ALTER TABLE T_AR_STATEMENT ADD COLUMN IF NOT EXISTS FSTATUS varchar(50);
ALTER TABLE T_AR_STATEMENT ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_AR_STATEMENT ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp DEFAULT now();
ALTER TABLE T_AR_STATEMENT ADD COLUMN IF NOT EXISTS FVERIFIERID bigint;
ALTER TABLE T_AR_STATEMENT ADD COLUMN IF NOT EXISTS FVERIFYDATE timestamp;

-- 运单的销售渠道
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FSALESCHANNELID bigint;

-- 生成应收时的费用类型“运费”
INSERT INTO T_BD_SUPPORTINFO(FNUMBER, FNAME, FENAME) SELECT 'YSYF', '运费', 'Freight' WHERE NOT EXISTS (SELECT 1 FROM T_BD_SUPPORTINFO WHERE FNUMBER = 'YSYF');

-- ==== waybill: scan and query ====

-- 客户的客服（扬城、菲立扬的客服只看自己客户的运单）
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCUSTSERVICEID int;

-- 运单确认体积（箱）
CREATE TABLE T_SAL_WAYBILLCONFIRMVOLUME (
    Id serial PRIMARY KEY,
    WayBillId bigint,
    Length numeric(18,2),
    Width numeric(18,2),
    Height numeric(18,2),
    Volume numeric(18,4),
    Weight numeric(18,3),
    QTY int,
    Remarks varchar(500),
    GoodsName varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- 运单费用明细（代理）
CREATE TABLE T_SAL_WAYBILLEXPENSEDETAILS (
    Id serial PRIMARY KEY,
    WayBillId bigint,
    ExpenseName varchar(200),
    Amount numeric(18,2),
    Remarks varchar(500),
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: order entry, shipping marks ====
-- 提货唛头（WayBill/QueryShippingMarksNoPickUp 不列）、唛头的修改人
ALTER TABLE T_BD_SHIPPINGMARKS ADD COLUMN IF NOT EXISTS FISPICKUP int NOT NULL DEFAULT 0;
ALTER TABLE T_BD_SHIPPINGMARKS ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_BD_SHIPPINGMARKS ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;
-- 直发客户（是/否）：接口录单时其快递直接转为运单
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FISDIRECTSHIP varchar(10);
-- 接口预报的快递体积（立方米）
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FVOLUME numeric(18,4);

-- ==== waybill: queries, group write-off, statements and labels ====

-- 水单的公司、创建人、修改人；核销记录所属的水单（拼团收款核销、反核销）
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FCOMPANYID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp DEFAULT now();
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;
ALTER TABLE T_AR_WRITEOFFRECORDS ADD COLUMN IF NOT EXISTS FRECEIPTID bigint;

-- 银行账户（对账单末尾的收款账户）
CREATE TABLE T_BD_BANKACCOUNT (
    FID serial PRIMARY KEY,
    FBANKNAME varchar(200),
    FACCOUNTNAME varchar(200),
    FACCOUNT varchar(100),
    FSWIFTCODE varchar(50),
    FFORBIDSTATUS int NOT NULL DEFAULT 0
);

-- ==== waybill: costs, resets, air waybill split, statements and receivable bills ====

-- 客户的提货地/交货地、联系人、公司简称与公司名称（账单表头）
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FADDRESS varchar(500);
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCONSIGNEES varchar(100);
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FSHORTCOMPANYNAME varchar(100);
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCORPORATENAME varchar(200);

-- 运单已导出账务明细表
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FISEXPORTSTATEMENT int NOT NULL DEFAULT 0;

-- 运单成本的计费明细
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;

-- 超长费（渠道+国家，按最长边分段）
CREATE TABLE T_BD_EXTRALONGFEES (
    FID serial PRIMARY KEY,
    FCHANNELID bigint,
    FCOUNTRYID bigint,
    FTYPE varchar(50),
    FSTARTLENGTH numeric(18,2),
    FENDLENGTH numeric(18,2),
    FCOST numeric(18,2)
);


-- 整柜：柜子的船期、港口、柜型与整柜扩展信息
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FCMHC varchar(100);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FDESTINATIONPORT varchar(200);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FCABINETTYPE bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FFROMPORTID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FSHIPPINGMETHODID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FSTARTDATE timestamp;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FEXTERNALNO varchar(100);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FESTIMATEDARRIVALDATE timestamp;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FSTOCKID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FENDPORTID bigint;
CREATE TABLE T_SAL_CONTAINER_ZG_EXTEND (
    FID serial PRIMARY KEY,
    FCONTAINERID bigint,
    FGOODSQTY int,
    FGOODSNAME varchar(500),
    FCONTAINERLOADINGADDRESS varchar(500),
    FCONSIGNEEADDRESS varchar(500)
);

-- ==== waybill: container lists ====

-- 柜子：状态（装柜中、已完成），报关、清关、派送通过标志（1 通过，0 反通过），实付费用
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FSTATUS varchar(50);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISDECLARANT int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISCLEARANCEPERSON int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISDELIVER int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FACTUALDECLARAMOUNT numeric(18,2);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FACTUALCLEARANCEAMOUNT numeric(18,2);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FACTUALDELIVERYAMOUNT numeric(18,2);

-- ==== waybill: container records, loading, costs, tracks, bags and shippings ====

-- SELECT SCOPE_IDENTITY()（Container/WriteOffAE）：本连接最近生成的自增值
CREATE OR REPLACE FUNCTION scope_identity() RETURNS bigint AS 'select lastval()' LANGUAGE sql VOLATILE;

-- 柜子的状态、件数、重量、体积，报关/清关/派送通过，推送合作方
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FQTY int;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FWEIGHT numeric(18,3);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FVOLUME numeric(18,4);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FCOMPANYID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp DEFAULT now();
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISPUSH_YH int NOT NULL DEFAULT 0;

-- 柜内的箱（按箱预装柜）
CREATE TABLE T_SAL_CONTAINER_V (
    FID serial PRIMARY KEY,
    FCONTAINERID bigint,
    FWAYBILLID bigint,
    FVOLUMEID bigint
);

-- 柜子轨迹
CREATE TABLE T_SAL_CONTAINER_T (
    FID serial PRIMARY KEY,
    FCONTAINERID bigint,
    FTRACKID bigint,
    FTRACKNAME varchar(500),
    FTRACKENNAME varchar(500),
    FSTAGE varchar(200),
    FLOCATION varchar(500),
    FREMARKS varchar(1000),
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now()
);

-- 柜子费用（FMODE：SK 收款，FK 付款；FSUPPLIERID>0 为已付款，FPAYMENTREQUESTID 为请款单）
CREATE TABLE T_SAL_CONTAINER_FEE (
    FID serial PRIMARY KEY,
    FCONTAINERID bigint,
    FFEETYPEID bigint,
    FAMOUNT numeric(18,2),
    FEXCHANGERATE numeric(18,4) DEFAULT 1,
    FCURRENCYID bigint,
    FSERVIECEID bigint,
    FMODE varchar(10),
    FREMARKS varchar(500),
    FSUPPLIERID bigint NOT NULL DEFAULT 0,
    FPAYMENTREQUESTID bigint NOT NULL DEFAULT 0
);

-- 付款记录（柜子费用的核销）
CREATE TABLE T_BD_SUPPLIER (
    FID serial PRIMARY KEY,
    FACCOUNT varchar(200),
    FPAYTIME timestamp,
    FPAYAMOUNT numeric(18,2),
    FCURRENCYID bigint,
    FEXCHANGERATE numeric(18,4),
    FCONVERSIONAMOUNT numeric(18,2),
    FREMAKE varchar(500),
    FIMGURL varchar(1000),
    FFLOWSHEET varchar(200),
    FMODE varchar(10),
    FCREATEDATE timestamp DEFAULT now()
);

-- 请款单
CREATE TABLE T_BD_PAYMENTREQUEST (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FPAYTIME timestamp,
    FPAYAMOUNT numeric(18,2),
    FSTAFFID bigint,
    FREMAKE varchar(500),
    FMODE varchar(10),
    FCREATEDATE timestamp DEFAULT now()
);

-- 出货：袋子（Type 为“后台”时不关联运单）、袋内运单、袋子轨迹
CREATE TABLE T_SAL_BAG (
    FID serial PRIMARY KEY,
    FCODE varchar(100),
    FPORTID bigint,
    FDATE timestamp,
    FSTATUS varchar(50),
    FSTOCKID bigint,
    FCOMPANYID bigint,
    FREMAKE varchar(500),
    Type varchar(50)
);
CREATE TABLE T_SAL_BAG_W (
    FID serial PRIMARY KEY,
    FBAGID bigint,
    FWAYBILLID bigint
);
CREATE TABLE T_SAL_BAG_T (
    FID serial PRIMARY KEY,
    FBAGID bigint,
    FTRACKID bigint,
    FREMARKS varchar(500),
    FCREATEDATE timestamp DEFAULT now()
);

-- 出货：航空主单（出货单）、其运单、轨迹
CREATE TABLE T_SAL_SHIPPING (
    FID serial PRIMARY KEY,
    FAVIATIONMAINNO varchar(100),
    FPORTID bigint,
    FAVIATIONCOMPANY varchar(200),
    FAVIATIONNO varchar(100),
    FBEGINAIRPORT varchar(100),
    FENDAIRPORT varchar(100),
    FBEGINTIME timestamp,
    FENDTIME timestamp,
    FSHIPMENTTIME timestamp,
    FAGENT varchar(200),
    FSTATUS varchar(50),
    FSTOCKID bigint,
    FCOMPANYID bigint,
    FREMAKE varchar(500)
);
CREATE TABLE T_SAL_SHIPPING_W (
    FID serial PRIMARY KEY,
    FSHIPPINGID bigint,
    FWAYBILLID bigint
);
CREATE TABLE T_SAL_SHIPPING_T (
    FID serial PRIMARY KEY,
    FSHIPPINGID bigint,
    FTRACKID bigint,
    FREMARKS varchar(500),
    FCREATEDATE timestamp DEFAULT now()
);

-- 运单统计（航空分运单、快递件数、柜号）
CREATE TABLE T_SAL_WAYBILL_STATISTICS (
    FID serial PRIMARY KEY,
    FWAYBILLID bigint,
    FSHIPPINGID bigint,
    FEXPRESSBILL int,
    FINSIDENO varchar(100),
    FCONTAINERID_MAX bigint
);

-- ==== waybill: container warehouse, attachments, cost sharing, partner pushes ====

-- 目的仓：柜子仓库状态（已入仓/已卸载）、入仓、派送仓同步与单号、TT 推送、提货信息
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FWAREHOUSESTATUS varchar(50);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FSTORAGEDATE timestamp;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FSTORAGERID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISSYNC int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FYHNO varchar(100);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISPUSH_TT int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FTTNO varchar(100);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FDELIVERDATE timestamp;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FDELIVERADDRESS varchar(500);
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FDELIVERREMARK varchar(500);
-- 柜内运单备注、卸柜时间
ALTER TABLE T_SAL_CONTAINER_W ADD COLUMN IF NOT EXISTS FREMARK varchar(500);
ALTER TABLE T_SAL_CONTAINER_W ADD COLUMN IF NOT EXISTS FUNLOADINGDATE timestamp;

-- 装车（IsLoading=1）/卸车（IsLoading=2）扫描，一次一件
CREATE TABLE T_SAL_CONTAINER_SCAN (
    Id serial PRIMARY KEY,
    ContainerId bigint,
    WayBillId bigint,
    IsLoading int,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- 柜子费用分摊到运单
CREATE TABLE T_SAL_CONTAINER_DISTRIBUTION (
    Id serial PRIMARY KEY,
    ContainerId bigint,
    WayBillId bigint,
    Weight numeric(18,3),
    Volume numeric(18,4),
    Amount numeric(18,2),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: container records, loading, confirmation, tracks, dwell time ====

-- 柜子：状态（未装柜/预装柜）、到港日期、派送商、确认、禁用、创建与修改
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FARRIVALDATE timestamp;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FDELIVER bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FISCONFIRM int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FFORBIDSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FFORBIDDERID bigint;
ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FFORBIDDATE timestamp;

-- 客户在库时效（天）
CREATE TABLE T_SAL_TIMESTATISTICS (
    Id serial PRIMARY KEY,
    CustomerId bigint UNIQUE,
    Days int,
    Remarks varchar(500),
    ModifierId bigint,
    ModifyDate timestamp
);

-- ==== waybill: OCR, live data, external API, third-party interfaces ====
-- 到货快递的图片（一体机、验货、收货拍照，Ocr/UpdateExpress）
CREATE TABLE T_SAL_DELIVERYEXPRESS_I (
    FID serial PRIMARY KEY,
    FEXPRESSID bigint,
    FEXPRESSNO varchar(100),
    FIMGTYPE varchar(50),
    FIMAGEURI varchar(1000),
    FCREATEDATE timestamp DEFAULT now()
);

-- 看板数据：各部门、渠道的船期与仓容
CREATE TABLE T_BD_LIVEDATA (
    Id serial PRIMARY KEY,
    DepartmenName varchar(100),
    ChannelName varchar(200),
    SailingDate date,
    TotalCapacity numeric(18,2),
    UsedCapacity numeric(18,2),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 对外接口的功能开关
CREATE TABLE T_BD_OPENSWITCH (
    Id serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    IsOpen int NOT NULL DEFAULT 0
);

-- 地派单及其轨迹
CREATE TABLE T_SAL_DIPAIORDER (
    Id serial PRIMARY KEY,
    Number varchar(100),
    OrderType varchar(100),
    Consignees varchar(200),
    Tel varchar(100),
    Address varchar(500),
    Qty int,
    Weight numeric(18,3),
    Remarks varchar(500),
    CustomerId bigint,
    Status varchar(50),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);
CREATE TABLE T_SAL_DIPAIORDER_T (
    Id serial PRIMARY KEY,
    DiPaiOrderId bigint,
    TrackName varchar(200),
    Remarks varchar(500),
    CreateDate timestamp DEFAULT now()
);

-- 顺丰下单记录（ThirdPartyInterfaces）
CREATE TABLE T_SAL_PLACEANORDERFORM (
    FID serial PRIMARY KEY,
    FPostJson text,
    FCreater int,
    FERRORCODE varchar(50)
);

-- ==== waybill: tracks and the track-pull RPA ====

-- 运单外部轨迹的来源与外部事件Id（RPA 回写、Linclear 轨迹去重）
ALTER TABLE T_SAL_WAYBILL_T ADD COLUMN IF NOT EXISTS FSOURCE varchar(100);
ALTER TABLE T_SAL_WAYBILL_T ADD COLUMN IF NOT EXISTS FEXTERNALEVENTID varchar(200);

-- 小程序轨迹推送消息（TrackRowId：推送的运单轨迹）
CREATE TABLE T_BD_APPLETMESSAGE (
    Id bigserial PRIMARY KEY,
    OpenId varchar(200),
    OrderId varchar(100),
    TrackRowId bigint,
    Status varchar(500),
    Marks varchar(500),
    TemplateId varchar(200),
    OperationDate timestamp,
    CompanyName varchar(200),
    IsSend int NOT NULL DEFAULT 0,
    CreateDate timestamp DEFAULT now()
);

-- RPA 任务队列：PENDING 待领取，RUNNING 执行中（WorkerId 持有，LeaseUntil 前有效），SUCCESS，FAILED
CREATE TABLE T_WX_RPATASK (
    Id bigserial PRIMARY KEY,
    TaskType varchar(50) NOT NULL,
    BizDate date,
    Payload text,
    Status varchar(20) NOT NULL DEFAULT 'PENDING',
    WorkerId varchar(100),
    LeaseUntil timestamp,
    HeartbeatDate timestamp,
    Attempts int NOT NULL DEFAULT 0,
    MaxAttempts int NOT NULL DEFAULT 3,
    Result text,
    Error text,
    CreateDate timestamp DEFAULT now(),
    ModifyDate timestamp,
    FinishDate timestamp,
    UNIQUE (TaskType, BizDate)
);

-- ==== waybill: express parcels (intake, photos, volumes, shelving, office) ====
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FIMAGECOUNT int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FQTY int;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FSHELFNO varchar(100);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FISFORECAST int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FGOODSNAME varchar(500);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FEXPRESSTYPE varchar(50);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FGROUPID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FPARENTID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FSHIPPINGMARKS varchar(100);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;
-- 客户校验码（大管家租户收货时核对）
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCODE varchar(50);


-- 到货快递的箱（长宽高为厘米，体积为立方米）
CREATE TABLE T_SAL_DELIVERYEXPRESS_V (
    FID serial PRIMARY KEY,
    FEXPRESSID bigint,
    FISFULLVOLUME varchar(10),
    FLENGTH numeric(18,2),
    FWIDTH numeric(18,2),
    FHEIGHT numeric(18,2),
    FQTY int,
    FVOLUME numeric(18,5),
    FWEIGHT numeric(18,3)
);

-- 包裹体积
CREATE TABLE T_SAL_EXPRESSPARCEL (
    Id bigserial PRIMARY KEY,
    ExpressId bigint,
    ParcelNO varchar(100) NOT NULL,
    QTY int,
    Length numeric(18,2),
    Width numeric(18,2),
    Height numeric(18,2),
    Weight numeric(18,3),
    Volume numeric(18,5),
    StaffId bigint,
    CreateDate timestamp
);

-- 大件快递
CREATE TABLE T_SAL_LARGEEXPRESS (
    Id bigserial PRIMARY KEY,
    ExpressNO varchar(100),
    CustomerId bigint,
    Pcs int,
    Weight numeric(18,3),
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp
);

-- ==== waybill: delivery notices, delivery companies, DiPai orders ====
-- 出货（司机扫描入场、出场、上架；Status 0 待入场，1 已入场，2 已出场）
CREATE TABLE T_SAL_DELIVERYNOTICE (
    Id serial PRIMARY KEY,
    Number varchar(100),
    Consignee varchar(200),
    Tel varchar(100),
    Address varchar(500),
    Qty int,
    Weight numeric(18,3),
    Status int NOT NULL DEFAULT 0,
    DriverId bigint,
    DeliveryCompanyId bigint,
    ShelfNo varchar(100),
    CheckInDate timestamp,
    CheckOutDate timestamp,
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
-- 派送公司收款（核销记录在 T_AR_WRITEOFFRECORDS，FSRCTYPE='派送公司'，FCUSTOMERID 为派送公司）
CREATE TABLE T_AR_RECEIPTDELIVERY (
    Id serial PRIMARY KEY,
    Number varchar(100),
    DeliveryId bigint,
    Amount numeric(18,2),
    PaidDate timestamp,
    AuditStatus int NOT NULL DEFAULT 0,
    CancelStatus int NOT NULL DEFAULT 0,
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
-- 地派单：柜号、派送方式、扣货、体积、签收；轨迹推送易境通标志；材积、签收图片
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS InsideNO varchar(100);
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS DeliveryMethod varchar(100);
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS IsDeduction int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS Volume numeric(18,4);
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS SignForDate timestamp;
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS ModifierId bigint;
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS ModifyDate timestamp;
ALTER TABLE T_SAL_DIPAIORDER_T ADD COLUMN IF NOT EXISTS CreaterId bigint;
ALTER TABLE T_SAL_DIPAIORDER_T ADD COLUMN IF NOT EXISTS IsPush int NOT NULL DEFAULT 0;
CREATE TABLE T_SAL_DIPAIORDER_V (
    Id serial PRIMARY KEY,
    DiPaiOrderId bigint,
    Length numeric(18,2),
    Width numeric(18,2),
    Height numeric(18,2),
    Qty int,
    Volume numeric(18,4),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);
CREATE TABLE T_SAL_DIPAIORDER_I (
    Id serial PRIMARY KEY,
    DiPaiOrderId bigint,
    ImageUrl varchar(1000),
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: delivery orders ====
-- 派送订单
CREATE TABLE T_SAL_DELIVERYORDER (
    Id serial PRIMARY KEY,
    Number varchar(100),
    InsideNO varchar(100),
    WayBillId bigint,
    CustomerId bigint,
    SalerId bigint,
    Consignee varchar(200),
    Tel varchar(100),
    Address varchar(500),
    Marks varchar(200),
    Qty int,
    Weight numeric(18,3),
    Volume numeric(18,3),
    Remarks varchar(1000),
    Status varchar(50) DEFAULT '待入仓',
    UrgentLevel int DEFAULT 0,
    IsShowAddress int DEFAULT 1,
    IsSelfPickup int DEFAULT 0,
    PickUpSite varchar(200),
    LineId bigint,
    ScanCount int DEFAULT 0,
    PickupName varchar(100),
    PickupDate timestamp,
    WarehousingDate timestamp,
    SignForName varchar(100),
    SignForDate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
-- 派送订单图片（签收、运单）
CREATE TABLE T_SAL_DELIVERYORDER_P (
    Id serial PRIMARY KEY,
    DeliveryOrderId bigint,
    PhotoType varchar(50),
    Url varchar(1000),
    CreateDate timestamp DEFAULT now()
);
-- 派送路线
CREATE TABLE T_SAL_DELIVERYLINE (
    Id serial PRIMARY KEY,
    Number varchar(100),
    Name varchar(200),
    OrderType varchar(100),
    DriverId bigint,
    Status varchar(50) DEFAULT '待安排',
    Remarks varchar(500),
    PickUpDate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
-- 问题件
CREATE TABLE T_SAL_PROBLEMWAYBILL (
    Id serial PRIMARY KEY,
    Number varchar(100),
    DeliveryOrderId bigint,
    ProblemType varchar(100),
    Contents varchar(1000),
    Status varchar(50) DEFAULT '未处理',
    Result varchar(1000),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- ==== waybill: finance, receipts, write-off, credit, bank accounts ====
-- 水单：币别、收款账户、在线支付流水号、单据类型（收款单/代理收款）、代收代理、审核人
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FCURRENCYID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FACCOUNTID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FSERIALNUMBER varchar(100);
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FFORMNO varchar(50);
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FAGENTID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FAUDITORID bigint;
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FAUDITDATE timestamp;
-- 水单明细：所付运单或应收单的金额
ALTER TABLE T_SAL_WAYBILL_R ADD COLUMN IF NOT EXISTS FRECEIVABLEID bigint;
ALTER TABLE T_SAL_WAYBILL_R ADD COLUMN IF NOT EXISTS FAMOUNT numeric(18,2);
-- 优惠券金额；运单锁定
ALTER TABLE T_BD_CUSTOMER_COUPON ADD COLUMN IF NOT EXISTS FAMOUNT numeric(18,2);
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FLOCKSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_BD_BANKACCOUNT ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_BD_BANKACCOUNT ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_BD_BANKACCOUNT ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;

-- 客户授信额度（FCANCELSTATUS=0 有效）
CREATE TABLE T_AR_CUSTOMERCREDIT (
    FID serial PRIMARY KEY,
    FCUSTOMERID bigint,
    FCURRENCYID bigint,
    FAMOUNT numeric(18,2),
    FREMARKS varchar(500),
    FCANCELSTATUS int NOT NULL DEFAULT 0,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 支出记录
CREATE TABLE T_AR_EXPENDITURE (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FAMOUNT numeric(18,2),
    FCURRENCYID bigint,
    FACCOUNTID bigint,
    FEXPENDDATE timestamp,
    FREMARKS varchar(500),
    FWRITEOFFSTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- 银行账户流水（FRECEIPTID 为对上的水单）
CREATE TABLE T_BD_BANKACCOUNTSTATEMENT (
    FID serial PRIMARY KEY,
    FACCOUNTID bigint,
    FTRADEDATE timestamp,
    FAMOUNT numeric(18,2),
    FSUMMARY varchar(500),
    FRECEIPTID bigint,
    FRECONCILIATIONSTATUS int NOT NULL DEFAULT 0,
    FCREATERID bigint,
    FCREATEDATE timestamp DEFAULT now(),
    FMODIFIERID bigint,
    FMODIFYDATE timestamp
);

-- ==== waybill: providers and payables ====

-- 服务商
CREATE TABLE T_AP_SERVERS (
    Id serial PRIMARY KEY,
    Number varchar(100),
    Name varchar(200),
    Contact varchar(100),
    Tel varchar(100),
    Address varchar(500),
    Remarks varchar(500),
    CompanyId bigint,
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 运单应付明细（AuditStatus=1 已审核；StatementId>0 已生成对账单；SourceId 为分摊来源的柜子费用）
CREATE TABLE T_AP_PAYMENT (
    Id serial PRIMARY KEY,
    WayBillId bigint,
    ServersId bigint,
    ExpenseTypeId bigint,
    CurrencyId bigint,
    ExchangeRate numeric(18,4) NOT NULL DEFAULT 1,
    Amount numeric(18,2) NOT NULL DEFAULT 0,
    ReturnAmount numeric(18,2) NOT NULL DEFAULT 0,
    UnitPrice numeric(18,4),
    ChargeVolume numeric(18,4),
    WriteOffAmount numeric(18,2) NOT NULL DEFAULT 0,
    AuditStatus int NOT NULL DEFAULT 0,
    AuditorId bigint,
    AuditDate timestamp,
    StatementId bigint NOT NULL DEFAULT 0,
    SourceId bigint,
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 应付对账单（Status：待确认/已确认）
CREATE TABLE T_AP_STATEMENT (
    Id serial PRIMARY KEY,
    Number varchar(100),
    ServersId bigint,
    Amount numeric(18,2),
    Status varchar(50),
    BankAccountId bigint,
    Remarks varchar(500),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    VerifierId bigint,
    VerifyDate timestamp
);

-- 付款记录（FormNO：运单/柜子；AuditStatus=1 已审核；CancelStatus=1 已作废）
CREATE TABLE T_AP_RECEIPT (
    Id serial PRIMARY KEY,
    Number varchar(100),
    ServersId bigint,
    CurrencyId bigint,
    ExchangeRate numeric(18,4) NOT NULL DEFAULT 1,
    Amount numeric(18,2) NOT NULL DEFAULT 0,
    WriteOffAmount numeric(18,2) NOT NULL DEFAULT 0,
    PaidDate timestamp,
    FormNO varchar(50),
    AuditStatus int NOT NULL DEFAULT 0,
    CancelStatus int NOT NULL DEFAULT 0,
    ImageUrl varchar(1000),
    Remarks varchar(500),
    CompanyId bigint,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 付款核销记录（PaymentId 为运单应付 Id，或 FormNO=柜子 时的柜子费用 FID）
CREATE TABLE T_AP_WRITEOFF (
    Id serial PRIMARY KEY,
    ReceiptId bigint,
    FormNO varchar(50),
    PaymentId bigint,
    Amount numeric(18,2),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- 业务员业绩提点（%）
CREATE TABLE T_AP_SALESMANCOMMISSION (
    SalerId bigint PRIMARY KEY,
    CommissionRate numeric(18,4),
    ModifyDate timestamp DEFAULT now()
);

-- 柜子付款费用：审核、已返金额、已核销金额；运单归属客服
ALTER TABLE T_SAL_CONTAINER_FEE ADD COLUMN IF NOT EXISTS FAUDITSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER_FEE ADD COLUMN IF NOT EXISTS FRETURNAMOUNT numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_CONTAINER_FEE ADD COLUMN IF NOT EXISTS FWRITEOFFAMOUNT numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FCUSTSERVICEID bigint;

-- ==== waybill: customers (WeChat, coupons, member cards, activities, messages) ====
-- 活动、服务链接
CREATE TABLE T_BD_ACTIVITY (
    Id serial PRIMARY KEY,
    Title varchar(200),
    Content text,
    ImageUrl varchar(500),
    LinkUrl varchar(500),
    ServiceLinkType varchar(100),
    BeginDate timestamp,
    EndDate timestamp,
    LoginCompany varchar(100),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
-- 小程序离线推送消息
CREATE TABLE T_BD_OFFLINEPUSHMESSAGE (
    Id serial PRIMARY KEY,
    OpenId varchar(200),
    NickName varchar(200),
    UserName varchar(200),
    Scene varchar(100),
    Content text,
    CreateDate timestamp DEFAULT now(),
    PushDate timestamp,
    ChannelPath varchar(500),
    LongChannelPath varchar(1000),
    Status varchar(50) DEFAULT '未处理',
    Reply text,
    LoginCompany varchar(100)
);
-- WhatsApp 推送队列：Status 待推送/推送中/成功/失败
CREATE TABLE T_BD_WHATSAPPPUSH (
    Id serial PRIMARY KEY,
    PushPhone varchar(100),
    Message text,
    Status varchar(50) NOT NULL DEFAULT '待推送',
    FailReason varchar(1000),
    CreateDate timestamp DEFAULT now(),
    PushDate timestamp
);
-- 营销推送
CREATE TABLE T_BD_MERCHANDISECATMSGPUSH (
    FID serial PRIMARY KEY,
    FTITLE varchar(200),
    FCONTENT text,
    FPUSHTYPE varchar(100),
    FMASSDISTRIBUTIONOBJECT varchar(2000),
    FDATEOFAPPLICATION timestamp,
    FSENDSTATUS varchar(50) DEFAULT '未推送',
    FRESULT text DEFAULT '',
    FCREATEDATE timestamp DEFAULT now()
);
-- 会员卡
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FDISCOUNT numeric(18,2);
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FVALIDMONTHS int;
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FFORBIDSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp DEFAULT now();
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FMODIFIERID bigint;
ALTER TABLE T_BD_MEMBERCARDINFO ADD COLUMN IF NOT EXISTS FMODIFYDATE timestamp;
ALTER TABLE T_BD_CUSTOMER_CARD ADD COLUMN IF NOT EXISTS FCREATERID bigint;
-- 优惠券
CREATE TABLE T_BD_COUPONINFO (
    Id serial PRIMARY KEY,
    Name varchar(200),
    Amount numeric(18,2) NOT NULL DEFAULT 0,
    MinAmount numeric(18,2) NOT NULL DEFAULT 0,
    ClaimantLimit varchar(50),
    CouponCode varchar(100),
    ApplyType varchar(50),
    SpecifyCustomer varchar(2000),
    Quantity int,
    BeginDate timestamp,
    EndDate timestamp,
    AuditStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
ALTER TABLE T_BD_CUSTOMER_COUPON ADD COLUMN IF NOT EXISTS FFORBIDSTATUS int NOT NULL DEFAULT 0;
ALTER TABLE T_BD_CUSTOMER_COUPON ADD COLUMN IF NOT EXISTS FCREATEDATE timestamp DEFAULT now();
-- 微信登录：小程序 openid、unionid、头像；公司公众号配置；在线支付水单的流水号
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FAPPOPENID varchar(100);
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FUNIONID varchar(100);
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FAVATARURL varchar(500);
ALTER TABLE T_BD_COMPANY ADD COLUMN IF NOT EXISTS FGZHAPPID varchar(100);
ALTER TABLE T_BD_COMPANY ADD COLUMN IF NOT EXISTS FGZHAPPKEY varchar(100);

-- ==== waybill: customer statements, container fees and route sheets, generic table API, other ====

-- 员工列表的自定义列显示
CREATE TABLE T_BD_STAFFCOLUMNINDEX (
    Id serial PRIMARY KEY,
    StaffId int,
    TableNumber varchar(100),
    ColumnIndex text,
    ModifyDate timestamp DEFAULT now()
);

-- 公司测试环境的服务器地址
CREATE TABLE T_BD_COMPANYSERVER (
    Company varchar(100) PRIMARY KEY,
    ServerUrl varchar(500),
    ModifyDate timestamp DEFAULT now()
);

-- 推荐合作单位（附件在 T_BD_FILE，FORTABLE='T_BD_Recommendation'）
CREATE TABLE T_BD_Recommendation (
    FID serial PRIMARY KEY,
    FCreateID bigint,
    FCOMPANYNAME varchar(200),
    FCONTACTS varchar(100),
    FTEL varchar(100),
    FCONTENT varchar(2000),
    FCREATEDATE timestamp DEFAULT now()
);

-- 分区：分区、目的地、城市与邮编段
ALTER TABLE T_BD_ZONEINFO ADD COLUMN IF NOT EXISTS FPORTID bigint;
ALTER TABLE T_BD_ZONEINFO ADD COLUMN IF NOT EXISTS FCITY varchar(200);
ALTER TABLE T_BD_ZONEINFO ADD COLUMN IF NOT EXISTS FSTARTPOSTCODE varchar(50);
ALTER TABLE T_BD_ZONEINFO ADD COLUMN IF NOT EXISTS FENDPOSTCODE varchar(50);

-- 邮编段所属州
CREATE TABLE T_BD_POSTCODE_STATE (
    FID serial PRIMARY KEY,
    FPOSTCODESTART varchar(20),
    FPOSTCODEEND varchar(20),
    FSTATENAME varchar(100)
);

-- 柜子费用的分摊比例
CREATE TABLE T_BD_DISTRIBUTION (
    FID serial PRIMARY KEY,
    FCONTAINERFEEID bigint,
    FWAYBILLID bigint,
    FPROPORTION numeric(18,6)
);

-- 派送线路（路单）
CREATE TABLE T_SAL_CABINETLINE (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FAREA varchar(200),
    FLINEID bigint,
    FDRIVERID bigint,
    FDELIVERDATE timestamp,
    FPICKUPDATE timestamp
);

-- 装箱单（派送单；FDONOTYPE='ENT' 时 FDONO 为运单 FID）
CREATE TABLE T_SAL_CABINETWAYBILL (
    FID serial PRIMARY KEY,
    FDATE timestamp, FCONTAINERNO varchar(100), FMARKNO varchar(200), FJOBNO varchar(100), FDONO varchar(100), FSTATE varchar(100), FCITY varchar(100),
    FSHELFNO varchar(100), FLICENSEPLATE varchar(100), FADDRESS varchar(1000), FPOSTCODE varchar(50), FCONSIGNEE varchar(200), FPHONE varchar(100),
    FWEIGHTA numeric(18,3), FCTN int, FCOD numeric(18,2), FGOODSNAME varchar(1000), FUNLOADINGCTN int, FDELIVERYDATE timestamp, FSIGNINDATE timestamp,
    FSTATUS varchar(50), FCBM numeric(18,4), FREMARKS varchar(1000), FCREATERID bigint, FCREATEDATE timestamp DEFAULT now(), FCHECKINOPERAERID bigint,
    FCHECKINDATE timestamp, FCHECKOUTOPERAERID bigint, FCHECKOUTDATE timestamp, FMODIFIERID bigint, FMODIFYDATE timestamp, FGUID varchar(50),
    FCABINETLINEID bigint, FDONOTYPE varchar(20), FOUTCTN int, FCUSTNAME varchar(200), FETADATE timestamp, FEXTERNALNO varchar(100), FPICKUPDATE timestamp,
    FDELIVERYMETHODID bigint, FSIZE varchar(200)
);

ALTER TABLE T_SAL_CONTAINER ADD COLUMN IF NOT EXISTS FJOBNO varchar(100);
-- 路单所含装箱单（ExportPlanningList 保存时随线路写入）
ALTER TABLE T_SAL_CABINETLINE ADD COLUMN IF NOT EXISTS CABINETWAYBILLFID varchar(2000);

-- 通用表接口（Currency）的各查询用到的表、列与视图
CREATE TABLE T_BD_AREACODE (
    FID serial PRIMARY KEY,
    FLEVEL int,
    FNAME varchar(200),
    FCODE varchar(50),
    FPORTID bigint,
    FPARENTID bigint,
    FPARENTNAME varchar(200)
);
CREATE TABLE T_BD_SELFPICKUPPOINT (
    FID serial PRIMARY KEY,
    FSELFPICKUPPOINT varchar(200),
    FDETAILLADDRESS varchar(500),
    FFORAREA varchar(500),
    FFORAREAID varchar(200),
    FFULLNAME varchar(200),
    FTEL varchar(50),
    FPHONE varchar(50),
    FPOSTALCODE varchar(50),
    FSHIPPINGIDS varchar(500),
    FSHIPPINGNAMES varchar(1000),
    FSTATUS varchar(50)
);
ALTER TABLE T_BD_SHIPPINGMARKS ADD COLUMN IF NOT EXISTS FSELFPICKUPPOINTID bigint;
ALTER TABLE T_BD_SHIPPINGMARKS ADD COLUMN IF NOT EXISTS FFORBIDSTATUS int DEFAULT 0;
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCURRENCYID bigint;
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCOMPANY bigint;
ALTER TABLE T_BD_SHIPPINGCHANNELENTRY ADD COLUMN IF NOT EXISTS FTIMELINESS varchar(100);
ALTER TABLE T_BD_SHIPPINGCHANNELENTRY ADD COLUMN IF NOT EXISTS FMAILLIMIT varchar(200);
CREATE TABLE T_BD_WAREHOUSEJOURNAL (
    FID serial PRIMARY KEY,
    FDATE timestamp,
    FFORTYPE bigint,
    FLEVEL1 bigint,
    FLEVEL2 bigint,
    FABSTRACT varchar(500),
    FINCOME numeric(18,2) DEFAULT 0,
    FEXPENDITURE numeric(18,2) DEFAULT 0,
    FHANDLEDBY bigint,
    FCURRENCY bigint,
    FBALANCE numeric(18,2),
    FCREATEDATE timestamp DEFAULT now(),
    FREMARKS varchar(500)
);
CREATE TABLE T_BD_MESSAGEINTERCEPTION (
    FID serial PRIMARY KEY,
    FCONTENT varchar(1000),
    FMARKS varchar(200),
    FSTATUS varchar(50)
);
CREATE TABLE T_BD_SURCHARGE (
    FID serial PRIMARY KEY,
    FCHANNELID bigint,
    FNAME varchar(200),
    FAMOUNT numeric(18,2),
    FFORBIDSTATUS int DEFAULT 0
);
CREATE TABLE T_BD_ALLOCATION (
    FID serial PRIMARY KEY,
    FPARAMETERNAME varchar(200),
    FPARAMETERKEY varchar(200),
    FPARAMETERVALUE varchar(1000),
    FISSYSTEM int DEFAULT 0,
    FREMARKS varchar(500)
);
CREATE TABLE T_BD_CUSTIMERSERVICE (
    FID serial PRIMARY KEY,
    FNAME varchar(200)
);
CREATE TABLE T_SAL_WAYBILL_FEE_A (LIKE T_SAL_WAYBILL_FEE INCLUDING DEFAULTS);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS 订单表GUID varchar(50);
CREATE VIEW V_SAL_ContrainerEntry AS SELECT FID Id, FWAYBILLID BillId, FCONTAINERID ContainerId FROM T_SAL_CONTAINER_W;
CREATE VIEW V_SAL_Container AS SELECT FID Id, FINSIDENO InsideNO, FEXTERNALNO ExternalNO, FLOADINGDATE LoadingDate, FSTARTDATE STARTDATE, FESTIMATEDARRIVALDATE ESTIMATEDARRIVALDATE FROM T_SAL_CONTAINER;
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FABROADCOLLECTION numeric(18,2);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FPAYCHARGE numeric(18,2);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FTAX numeric(18,2);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FEXTRASAMOUNT numeric(18,2);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FDELIVERYCHARGE numeric(18,2);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FPACKINGCHARGE numeric(18,2);
ALTER TABLE T_SAL_WAYBILL_C ADD COLUMN IF NOT EXISTS FREMARKS varchar(500);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FPaidAmount numeric(18,2);
ALTER TABLE T_SAL_CONTAINER_W ADD COLUMN IF NOT EXISTS FQTY int;
ALTER TABLE T_SAL_CONTAINER_W ADD COLUMN IF NOT EXISTS FVOLUME numeric(18,4);
ALTER TABLE T_SAL_CONTAINER_W ADD COLUMN IF NOT EXISTS FWEIGHT numeric(18,3);
ALTER TABLE T_BD_COMPANY ADD COLUMN IF NOT EXISTS FCOMPANYNAME varchar(200);
ALTER TABLE T_BD_COMPANY ADD COLUMN IF NOT EXISTS FDOMAINNAME varchar(200);
ALTER TABLE T_SAL_DELIVERYEXPRESS ADD COLUMN IF NOT EXISTS FGOODSVALUE numeric(18,2);
ALTER TABLE T_BD_SHIPPINGCHANNELENTRY ADD COLUMN IF NOT EXISTS FPRINTFORMATID bigint;
-- 运单视图（物流对接）：运单、客户、渠道、费用、目的地、业务员
CREATE VIEW V_SAL_WayBill AS
SELECT a.FID Id, a.FNUMBER Number, a.FORDERID orderid, a.FCUSTOMERID CustomerId, c.FNUMBER CustomerNumber, c.FNAME CustomerName, a.FQTY QTY, a.FWEIGHT Weight, a.FVOLUME Volume,
 a.FCOMBINENO CombineNO, a.FISCOMBINE IsCombine, a.FACTUALDECLAREDVALUE ActualDeclaredValue, a.FGOODSNAME GoodsName, a.FSHIPPINGMETHODID ShippingMethodId, sm.FNUMBER ShippingMethodNumber,
 sm.FNAME ShippingMethodName, a.FGOODSNATUREID GoodsNatureId, gn.FNAME GoodsNatureName, a.FSTATUS Status, a.FREMARKS Remarks, a.FCREATEDATE CreateDate, a.FSHIPPINGCHANNELID ShippingChannelId,
 ch.FNUMBER ShippingChannelNumber, ch.FNAME ShippingChannelName, ch.FREMARKS ChannelRemark, ch.FPRINTFORMATID PrintFormatId, pf.FNAME PrintFormatName, a.FWRITEOFFSTATUS WriteOffStatus,
 a.FWRITEOFFAMOUNT WriteOffAmount, f.FFREIGHT Freight, f.FTAX Tax, f.FEXTRASAMOUNT ExtrasAmount, f.FDELIVERYCHARGE DeliveryCharge, f.FPACKINGCHARGE PackingCharge,
 f.FSPECIALOPERATIONFEE SpecialOperationFee, f.FPAYCHARGE PayCharge, f.FTOTALAMOUNT TotalAmount, a.FCUSTOMERVOLUME CustomerVolume, f.FUNITPRICE UnitPrice,
 f.FPREFERENTIALAMOUNT PreferentialAmount, f.FCHARGEVOLUME ChargeVolume, a.FTRACKNO TrackNo, f.FCOSTFREIGHT CostFreight, a.FCHANNELSUPPLIERID ChannelSupplierId, a.FPostcode Postcode,
 a.FAddress Address, a.FTEL Tel, a.FMARKS Marks, a.FConsignees Consignees, a.FPORTID PortId, pt.FNAME PortName, a.FSALERID SalerId, s.FNAME SalerName, a.FORDERTYPE OrderType,
 a.FPACKEDDATE PackedDate, a.FDELIVERYDATE DeliveryDate, a.FCUSTNUMER CustNumer, isnull(a.FPRINTCOUNT,0) PrintCount,
 pt.FNUMBER PortNumber, a.FCITY City, a.FSTATE State
FROM T_SAL_WAYBILL a LEFT JOIN T_BD_CUSTOMER c ON c.FID=a.FCUSTOMERID LEFT JOIN T_BD_SUPPORTINFO sm ON sm.FID=a.FSHIPPINGMETHODID LEFT JOIN T_BD_SUPPORTINFO gn ON gn.FID=a.FGOODSNATUREID
 LEFT JOIN T_BD_SHIPPINGCHANNELENTRY ch ON ch.FID=a.FSHIPPINGCHANNELID LEFT JOIN T_BD_SUPPORTINFO pf ON pf.FID=ch.FPRINTFORMATID LEFT JOIN T_SAL_WAYBILL_FEE f ON f.FWAYBILLID=a.FID
 LEFT JOIN T_BD_SUPPORTINFO pt ON pt.FID=a.FPORTID LEFT JOIN T_BD_STAFF s ON s.FID=a.FSALERID;
-- 渠道供应商视图：供应商代码、账号、备注
ALTER TABLE T_BD_CHANNEL_SUPPLIER ADD COLUMN IF NOT EXISTS FACCOUNT varchar(200);
ALTER TABLE T_BD_CHANNEL_SUPPLIER ADD COLUMN IF NOT EXISTS FREMARKS varchar(500);
CREATE VIEW V_BD_Channel_supplier AS SELECT FID Id, FNUMBER SupplierCode, FSUPPLIERNAME SupplierName, FACCOUNT Account, FREMARKS ChannelSupplierRemark FROM T_BD_CHANNEL_SUPPLIER;
ALTER TABLE T_BD_POINTSRECORD ADD COLUMN IF NOT EXISTS FINTEGRAL numeric(18,2);

-- ==== waybill: DaiGou purchasing and group buying ====
-- 代购订单（创建人为下单客户 FID）
CREATE TABLE 订单表 (
    FID serial PRIMARY KEY,
    运单id bigint,
    FGUID varchar(50),
    订单号 varchar(50),
    状态 varchar(50),
    创建人 bigint,
    留言 varchar(500),
    总费用 numeric(18,2) DEFAULT 0,
    服务费 numeric(18,2) DEFAULT 0,
    服务费率 numeric(18,4),
    商品总价 numeric(18,2) DEFAULT 0,
    补差价 numeric(18,2) DEFAULT 0,
    本位币总费用 numeric(18,2),
    当时汇率 numeric(18,6),
    跨境订单Id varchar(100),
    跨境订单信息 text,
    运费 numeric(18,2),
    实际总价 numeric(18,2),
    下单时间 timestamp DEFAULT now()
);
-- 代购购物车（订单表外键为所属订单的 FGUID，未下单时为空）
CREATE TABLE 购物车信息 (
    FID serial PRIMARY KEY,
    商品快递费 numeric(18,2),
    商品具体名称 varchar(500),
    FGUID varchar(50),
    商品Id varchar(100),
    商品规格 varchar(500),
    商品规格Id varchar(100),
    客户Id bigint,
    数量 int DEFAULT 1,
    订单表外键 varchar(50),
    创建日期 timestamp DEFAULT now(),
    修改时间 timestamp,
    商品单价 numeric(18,2),
    规格图片链接 varchar(500),
    商家Id varchar(100)
);
-- 代购商品
CREATE TABLE 商品信息 (
    FID serial PRIMARY KEY,
    商铺名称 varchar(200),
    商品图片链接 varchar(1000),
    FGUID varchar(50),
    商品Id varchar(100),
    店铺Id bigint DEFAULT 0,
    商品名称 varchar(500),
    商品价格 numeric(18,2),
    商品图片 varchar(500),
    商品链接 varchar(500),
    创建人 bigint,
    创建日期 timestamp DEFAULT now()
);
-- 代下单的购物车（PurchaseOnBehalf/PlaceAnOrder）
CREATE TABLE T_SAL_SHOPPINGCARTINFO (
    FID serial PRIMARY KEY,
    订单表外键 varchar(50)
);
ALTER TABLE T_AR_WRITEOFFRECORDS ADD COLUMN IF NOT EXISTS FREMARKS varchar(500);
-- 客户的本位币、个推 ClientId
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FCLIENTID varchar(200);
-- 拼团（Group）：参团客户的创建人与 GUID；柜内运单的件数、重量、体积
ALTER TABLE T_SAL_GROUPCUSTOMER ADD COLUMN IF NOT EXISTS FCREATERID bigint;
ALTER TABLE T_SAL_GROUPCUSTOMER ADD COLUMN IF NOT EXISTS FGUID varchar(50);
-- T-SQL 的 NEWID()
CREATE OR REPLACE FUNCTION newid() RETURNS uuid AS 'select gen_random_uuid()' LANGUAGE sql VOLATILE;
-- 运单（含应收）视图
CREATE VIEW V_SAL_WayBill_FEE AS
SELECT w.FID Id, w.FNUMBER Number, w.FCREATEDATE CreateDate, w.FMARKS Marks, w.FQTY QTY, w.FWEIGHT Weight, w.FVOLUME Volume, w.FGOODSNAME GoodsName, w.FREMARKS Remarks,
       w.FCUSTOMERID CustomerId, c.FNUMBER CustomerNumber, c.FNAME CustomerName, w.FCOMBINENO CombineNO, w.FISCOMBINE IsCombine, w.FSTATUS Status, w.FCUSTREMARKS CustRemarks,
       w.FSHIPPINGMETHODID ShippingMethodId, sm.FNUMBER ShippingMethodNumber, sm.FNAME ShippingMethodName, w.FGOODSNATUREID GoodsNatureId, gn.FNAME GoodsNatureName,
       w.FSHIPPINGCHANNELID ShippingChannelId, ch.FNUMBER ShippingChannelNumber, ch.FNAME ShippingChannelName, ch.FREMARKS ChannelRemark,
       w.FCHANNELSUPPLIERID ChannelSupplierId, NULL::bigint PrintFormatId, NULL::varchar PrintFormatName, -- 运单无打印格式列
      
       f.FWRITEOFFSTATUS WriteOffStatus, isnull(f.FWRITEOFFAMOUNT,0) WriteOffAmount, isnull(f.FUNITPRICE,0) UnitPrice, isnull(f.FFREIGHT,0) Freight, isnull(f.FTAX,0) Tax,
       isnull(f.FPAYCHARGE,0) PayCharge, isnull(f.FSPECIALOPERATIONFEE,0) SpecialOperationFee, isnull(f.FDELIVERYCHARGE,0) DeliveryCharge, isnull(f.FEXTRASAMOUNT,0) ExtrasAmount,
       isnull(f.FPACKINGCHARGE,0) PackingCharge, isnull(f.FINSURANCECOST,0) InsuranceCost, isnull(f.FFUMIGATIONCOST,0) FumigationCost, isnull(f.FCUSTOMSCLEARANCEFEE,0) CustomsClearanceFee,
       isnull(f.FPREFERENTIALAMOUNT,0) PreferentialAmount, isnull(f.FTOTALAMOUNT,0) TotalAmount, isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT) ActualPayment, f.FCHARGEVOLUME ChargeVolume,
       f.FCOSTFREIGHT CostFreight, f.FPAYMENTSTATUS PaymentStatus, f.FID FeeId, w.FCUSTOMERVOLUME CustomerVolume, w.FTRACKNO TrackNo,
       w.FPostcode Postcode, w.FAddress Address, w.FTEL Tel, w.FConsignees Consignees, w.FPORTID PortId, w.FSALERID SalerId, sa.FNAME SalerName,
       w.FDELIVERYDATE DeliveryDate, w.FPACKEDDATE PackedDate, w.FBILLREMARKS BillRemarks, w.FCUSTNUMER CustNumer, co.FNAME CompanyName, w.FSTORAGEDATE StorageDate, w.FPSREMARKS PsRemarks
FROM T_SAL_WAYBILL w
LEFT JOIN T_SAL_WAYBILL_FEE f ON f.FWAYBILLID = w.FID
LEFT JOIN T_BD_CUSTOMER c ON c.FID = w.FCUSTOMERID
LEFT JOIN T_BD_SUPPORTINFO sm ON sm.FID = w.FSHIPPINGMETHODID
LEFT JOIN T_BD_SUPPORTINFO gn ON gn.FID = w.FGOODSNATUREID
LEFT JOIN T_BD_SHIPPINGCHANNELENTRY ch ON ch.FID = w.FSHIPPINGCHANNELID
LEFT JOIN T_BD_STAFF sa ON sa.FID = w.FSALERID
LEFT JOIN T_BD_COMPANY co ON co.FID = w.FCOMPANYID;
-- 渠道供应商、柜内运单、柜子视图

-- ==== waybill: customers, CRM and docking ====

-- CRM 商机
CREATE TABLE T_CRM_POTENTIAL (
    Id bigserial PRIMARY KEY,
    CustomerName varchar(200),
    Contacts varchar(100),
    Tel varchar(100),
    Level varchar(50),
    Remarks varchar(1000),
    Address varchar(500),
    Stage varchar(100),
    CustomerId bigint,
    Status varchar(50),
    AuditStatus int NOT NULL DEFAULT 0,
    CallerId bigint,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- CRM 客户服务
CREATE TABLE T_CRM_SERVICE (
    Id bigserial PRIMARY KEY,
    CustomerId bigint,
    Title varchar(200),
    Contents varchar(2000),
    Status varchar(50),
    CallerId bigint,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- CRM 跟进状态（SrcType：商机、服务）
CREATE TABLE T_CRM_DATESTATUS (
    Id bigserial PRIMARY KEY,
    SrcType varchar(20),
    SrcId bigint,
    FollowDate timestamp,
    Status varchar(50),
    Remarks varchar(1000),
    CreaterId bigint,
    CreateDate timestamp DEFAULT now()
);

-- 对接配置：渠道供应商对接的服务商
CREATE TABLE T_BD_DOCKINGCONFIGURATION (
    Id bigserial PRIMARY KEY,
    Service varchar(100),
    LogisticsProvidersName varchar(200),
    ChannelSupplierId bigint,
    AppKey varchar(200),
    AppSecret varchar(200),
    AppToken varchar(500),
    CustomerCode varchar(100),
    Remarks varchar(500),
    CompanyId bigint,
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 渠道供应商在新智慧的服务代码

-- 运单视图（NewWisdom/Push）

-- 代购订单、购物车（AliPurchasing；DaiGou 亦用）
-- 1688 快递所属代购订单；收货仓库编码、邮编；客户币别；水单的账户、币别、方式、流水号、汇率
ALTER TABLE T_BD_STOCK ADD COLUMN IF NOT EXISTS FNUMBER varchar(50);
ALTER TABLE T_BD_STOCK ADD COLUMN IF NOT EXISTS FPOSTCODE varchar(50);
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FPAYTYPE varchar(100);
ALTER TABLE T_AR_RECEIPT ADD COLUMN IF NOT EXISTS FEXCHANGERATE numeric(18,6);

-- ==== waybill: partners (BelriDex, GarteLor, QiShun, Ninjavan, YiCang, DPE, FB) ====
-- GarteLor 推送队列：PushDate 为空即未推送，Msg 为上次失败原因
CREATE TABLE T_BD_GARTELORPUSH (
    Id serial PRIMARY KEY,
    Type varchar(50),
    ExpressNo varchar(100),
    Data text,
    Remarks varchar(500),
    CreateDate timestamp DEFAULT now(),
    PushDate timestamp,
    Msg varchar(1000)
);
-- 运单付款状态（GarteLor 推送）
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FPAYSTATUS varchar(50);

-- ==== waybill: carriers and partners (ZalreRo, Wst/DongMa, WelmeVia, BestInc), scheduled pushes ====
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FWSTTRACKNO varchar(100);
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FWSTPUSHDATE timestamp;
ALTER TABLE T_SAL_WAYBILL ADD COLUMN IF NOT EXISTS FWSTEMAILDATE timestamp;
ALTER TABLE T_BD_CUSTOMER ADD COLUMN IF NOT EXISTS FWSTPUSHDATE timestamp;
INSERT INTO T_BD_CHANNEL_SUPPLIER(FNUMBER,FNAME) VALUES('ZalreRo','ZalreRo'),('Afulogistics','阿孚物流'),('Afulogistics_YC','阿孚物流（YC）');
-- 老师（WelmeVia/QueryTeach）
CREATE TABLE T_BD_TEACH (
    Id serial PRIMARY KEY,
    Name varchar(100),
    Tel varchar(50),
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    CreateDate timestamp DEFAULT now()
);
INSERT INTO T_BD_CHANNEL_SUPPLIER(FNUMBER,FNAME) VALUES('BestInc','百世快递');

-- ==== waybill: carriers (1小时达, Flash, Bsdexp, 绑大通, COMONE, 白俄) ====
CREATE TABLE IF NOT EXISTS T_SAL_WAYBILL_CARRIER (
    Id serial PRIMARY KEY,
    WayBillId int,
    Carrier varchar(50),
    TrackNo varchar(100),
    CreaterId int,
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: carriers B (JunChuan, K5, Tdboms, Teexpress, YTOExpress, YellowDuck) ====
-- 承运商的运单为渠道供应商（T_BD_CHANNEL_SUPPLIER.FNUMBER）为该承运商编码的运单；递派跟踪号写回地派单
ALTER TABLE T_SAL_DIPAIORDER ADD COLUMN IF NOT EXISTS TrackNo varchar(100);

-- ==== waybill: carriers (WanLiFu, Kerry, ASIAExpress, Alfred, myGDEX) ====
-- 推送到承运商的运单：承运商单号与推送时间
CREATE TABLE IF NOT EXISTS T_SAL_CARRIERORDER (
    Id serial PRIMARY KEY,
    WayBillId int,
    Carrier varchar(50),
    TrackNo varchar(100),
    CreaterId int,
    CreateDate timestamp DEFAULT now()
);

-- ==== waybill: carriers (SuNiao, RTB, DHL, Jygjexp, SF, XZH) ====

-- 渠道供应商在承运商处的账号（新智慧 service）

-- 对接配置：物流商接口账号

