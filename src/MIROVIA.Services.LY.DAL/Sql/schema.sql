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

-- ==== common data: support info, currencies, channels, price lists, peers, logs, locks ====

-- 员工（staff 所有，此处只有公共数据所需的列）
CREATE TABLE T_BD_STAFF (
    FID serial PRIMARY KEY,
    Name varchar(100),
    PostName varchar(500)
);

-- 公司（base data 所有，此处只有公共数据所需的列）
CREATE TABLE T_BD_COMPANY (
    FID serial PRIMARY KEY,
    Name varchar(200)
);

-- 辅助资料类型
CREATE TABLE T_BD_SUPPORTINFOTYPE (
    Id serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
INSERT INTO T_BD_SUPPORTINFOTYPE(Id, Number, Name) VALUES (3, 'ZCGJ', '国家');
SELECT setval(pg_get_serial_sequence('t_bd_supportinfotype', 'id'), 100);

-- 辅助资料（国家、报价方案、返利方案…）
CREATE TABLE T_BD_SUPPORTINFO (
    FID serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    EName varchar(200),
    Code varchar(50),
    Remarks varchar(500),
    Seq int,
    SupportInfoTypeId bigint,
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CompanyId bigint,
    IsDefault int DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

CREATE VIEW V_BD_SupportInfo AS
SELECT s.FID Id, s.Number, s.Name, s.Remarks, s.Seq, s.SupportInfoTypeId, t.Number SupporInfoTypeNumber, t.Name SupportInfoTypeName,
       s.ForbidStatus, f.Name ForbidderName, s.EName, s.Forbiddate, m.Name ModiferName, s.ModifyDate, c.Name CreaterName, s.CreateDate,
       s.CompanyId, co.Name CompanyName, s.IsDefault, s.Code, s.CreaterId, s.ModifierId
FROM T_BD_SUPPORTINFO s
LEFT JOIN T_BD_SUPPORTINFOTYPE t ON t.Id = s.SupportInfoTypeId
LEFT JOIN T_BD_STAFF f ON f.FID = s.ForbidderId
LEFT JOIN T_BD_STAFF m ON m.FID = s.ModifierId
LEFT JOIN T_BD_STAFF c ON c.FID = s.CreaterId
LEFT JOIN T_BD_COMPANY co ON co.FID = s.CompanyId;

-- 币别
CREATE TABLE T_BD_CURRENCY (
    Id serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(100),
    Symbol varchar(10),
    Remarks varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId bigint,
    Forbiddate timestamp,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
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

-- 出货渠道
CREATE TABLE T_BD_SHIPPINGCHANNEL (
    Id serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    TransportType varchar(50),
    Seq int,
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

-- 出货渠道明细（渠道供应商）
CREATE TABLE T_BD_SHIPPINGCHANNELENTRY (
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

-- 快递（waybill/express 所有，此处只有重复单号统计所需的列）
CREATE TABLE T_SAL_DELIVERYEXPRESS (
    FID serial PRIMARY KEY,
    FEXPRESSNO varchar(100),
    FCOMPANYID bigint,
    FCREATEDATE timestamp DEFAULT now()
);
