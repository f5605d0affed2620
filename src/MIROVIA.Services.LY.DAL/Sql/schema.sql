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
