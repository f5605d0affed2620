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

-- ==== 基础资料（仓库地址、仓库、渠道、菜单、货架、公司、库区容量、唛头库区、派送支出、用车、公告） ====

-- 员工（员工资料另行维护，这里只有名称关联所需的列）
CREATE TABLE T_BD_STAFF (
    FID serial PRIMARY KEY,
    Name varchar(100)
);

-- 辅助资料类型 / 辅助资料（国家、岗位、分区等）
CREATE TABLE T_BD_SUPPORTINFOTYPE (
    FID serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(100)
);
CREATE TABLE T_BD_SUPPORTINFO (
    FID serial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    EName varchar(200),
    Code varchar(50),
    Remarks varchar(500),
    Seq int,
    SupportInfoTypeId int,
    ForbidStatus int NOT NULL DEFAULT 0,
    ForbidderId int,
    Forbiddate timestamp,
    CompanyId bigint,
    IsDefault int DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
INSERT INTO T_BD_SUPPORTINFOTYPE(Number, Name) VALUES ('ZCGJ', '国家'), ('GW', '岗位');

-- 公司
CREATE TABLE T_BD_COMPANY (
    Id bigserial PRIMARY KEY,
    Name varchar(200),
    ShortName varchar(100),
    CompanyEnName varchar(200),
    CompanyType varchar(50),
    Address varchar(500),
    Phone varchar(50),
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);
CREATE VIEW V_BD_SupportInfo AS
SELECT s.FID Id, s.Number, s.Name, s.Remarks, s.Seq, s.SupportInfoTypeId, t.Number SupporInfoTypeNumber, t.Name SupportInfoTypeName,
       s.ForbidStatus, f.Name ForbidderName, s.EName, s.Forbiddate, m.Name ModiferName, s.ModifyDate, c.Name CreaterName, s.CreateDate,
       s.CompanyId, co.Name CompanyName, s.IsDefault, s.Code
FROM T_BD_SUPPORTINFO s
LEFT JOIN T_BD_SUPPORTINFOTYPE t ON t.FID = s.SupportInfoTypeId
LEFT JOIN T_BD_STAFF f ON f.FID = s.ForbidderId
LEFT JOIN T_BD_STAFF m ON m.FID = s.ModifierId
LEFT JOIN T_BD_STAFF c ON c.FID = s.CreaterId
LEFT JOIN T_BD_COMPANY co ON co.Id = s.CompanyId;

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

-- 仓库地址
CREATE TABLE T_BD_STOCK (
    Id bigserial PRIMARY KEY,
    Name varchar(200),
    Address varchar(500),
    Contact varchar(100),
    Phone varchar(50),
    CompanyId bigint,
    SaleerId varchar(50),
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 仓库
CREATE TABLE T_BD_WAREHOUSE (
    FID bigserial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    Address varchar(500),
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
);

-- 成本渠道 / 渠道单号
CREATE TABLE T_BD_CHANNELSUPPLIER (
    Id bigserial PRIMARY KEY,
    Number varchar(50),
    Name varchar(200),
    SupplierName varchar(200),
    TransportType varchar(50),
    CompanyId bigint,
    ForbidStatus int NOT NULL DEFAULT 0,
    CreaterId bigint,
    CreateDate timestamp DEFAULT now(),
    ModifierId bigint,
    ModifyDate timestamp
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
