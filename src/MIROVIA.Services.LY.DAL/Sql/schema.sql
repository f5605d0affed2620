-- Back end database (PostgreSQL standing in for SQL Server).
-- Unquoted identifiers: PostgreSQL folds them to lower case; SqlHelper gives result columns back the spelling written here.

-- 1. T-SQL functions the code uses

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
    FDELIVERYDATE timestamp
);

-- 运单应收
CREATE TABLE T_SAL_WAYBILL_FEE (
    FID serial PRIMARY KEY,
    FWAYBILLID int NOT NULL,
    FTOTALAMOUNT numeric(18,2),
    FPAYMENTSTATUS varchar(50)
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

-- 以下为其他区域的表（辅助资料、操作日志：CommonController；公司、仓库：BaseDataController），此处只建本区域用到的列

-- 辅助资料类型、辅助资料
CREATE TABLE T_BD_SUPPORTINFOTYPE (
    FID serial PRIMARY KEY,
    FNUMBER varchar(50),
    FNAME varchar(100)
);
CREATE TABLE T_BD_SUPPORTINFO (
    FID serial PRIMARY KEY,
    FNUMBER varchar(100),
    FNAME varchar(200),
    FSUPPORTINFOTYPEID int,
    FFORBIDSTATUS int NOT NULL DEFAULT 0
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

-- 公司
CREATE TABLE T_BD_COMPANY (
    FID serial PRIMARY KEY,
    FCOMPANYNAME varchar(200),
    FSHORTNAME varchar(100),
    FCOMPANYENNAME varchar(200),
    FCOMPANYTYPE varchar(50),
    FFORBIDSTATUS int NOT NULL DEFAULT 0
);

-- 仓库
CREATE TABLE T_BD_STOCK (
    FID serial PRIMARY KEY,
    FNAME varchar(200)
);
