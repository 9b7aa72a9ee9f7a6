-- Schema of the tables, columns and function that the data-access classes use (T-SQL).
DROP TABLE IF EXISTS KS2_SafeLogByPlatformID
GO
CREATE TABLE KS2_SafeLogByPlatformID(
    LogID INT IDENTITY(1,1) PRIMARY KEY,
    ClassName VARCHAR(200),
    PlatformID SMALLINT,
    KSCustomer_ID VARCHAR(50),
    User_ID VARCHAR(50),
    User_IP VARCHAR(50),
    OperationContent VARCHAR(MAX),
    OperationTime DATETIME,
    Order_IDs VARCHAR(MAX),
    KSServerUrl VARCHAR(500),
    OperationSql VARCHAR(MAX),
    MacAddress VARCHAR(50),
    IsUpload BIT,
    UploadTime DATETIME,
    UpdatedTime DATETIME,
    SendJson VARCHAR(MAX)
)
GO
DROP TABLE IF EXISTS KS2_Customer
GO
CREATE TABLE KS2_Customer(
    KSCustomer_ID VARCHAR(50) PRIMARY KEY,
    PlatformID SMALLINT,
    AppKey VARCHAR(200),
    AppSecret VARCHAR(200),
    SessionKey VARCHAR(500),
    SessionKeyOverdue DATETIME,
    SellerNo VARCHAR(100),
    ThirdPlatformManagementAutoID INT
)
GO
DROP TABLE IF EXISTS ThirdPlatformManagement
GO
CREATE TABLE ThirdPlatformManagement(
    AutoID INT IDENTITY(1,1) PRIMARY KEY,
    AppKey VARCHAR(200),
    AppSecret VARCHAR(200),
    SessionKey VARCHAR(500),
    SessionKeyExpireTime DATETIME
)
GO
DROP TABLE IF EXISTS KS2_Options
GO
CREATE TABLE KS2_Options(
    KSCustomer_ID VARCHAR(50),
    [Key] VARCHAR(100),
    [Data] VARCHAR(500)
)
GO
DROP TABLE IF EXISTS Options
GO
CREATE TABLE Options(
    Name VARCHAR(100) PRIMARY KEY,
    [Data] VARCHAR(500)
)
GO
DROP TABLE IF EXISTS KS2_RetailOrder
GO
CREATE TABLE KS2_RetailOrder(
    RetailOrderID VARCHAR(50) PRIMARY KEY,
    EOrderID VARCHAR(50),
    KSCustomer_ID VARCHAR(50),
    PlatformID SMALLINT,
    OrderType VARCHAR(50),
    OldEOrderID VARCHAR(50),
    IsManual BIT,
    OAID VARCHAR(200),
    ReceiverName VARCHAR(100),
    ReceiverMobile VARCHAR(50),
    ReceiverPhone VARCHAR(50),
    ReceiverAddress VARCHAR(500),
    ReceiverNameEncrypt VARCHAR(500),
    ReceiverMobileEncrypt VARCHAR(500),
    ReceiverPhoneEncrypt VARCHAR(500),
    ReceiverAddressEncrypt VARCHAR(1000),
    ReceiverNameStringIndex VARCHAR(500),
    ReceiverMobileStringIndex VARCHAR(500),
    ReceiverPhoneStringIndex VARCHAR(500),
    ReceiverAddressStringIndex VARCHAR(1000)
)
GO
DROP TABLE IF EXISTS KS2_RetailOrderGoods
GO
CREATE TABLE KS2_RetailOrderGoods(
    RetailOrderID VARCHAR(50),
    BarCode VARCHAR(50),
    Quantity INT,
    DiscountPrice DECIMAL(18,2)
)
GO
DROP TABLE IF EXISTS KS2_RetailOrderLog
GO
CREATE TABLE KS2_RetailOrderLog(
    RetailOrderID VARCHAR(50),
    SplitRetailOrderID VARCHAR(50),
    Operator VARCHAR(50),
    ItemName VARCHAR(100)
)
GO
DROP TABLE IF EXISTS KS2_PLuginTempCustomer
GO
CREATE TABLE KS2_PLuginTempCustomer(
    RetailOrderID VARCHAR(50),
    ReceiverNameStringIndex VARCHAR(500),
    ReceiverPhoneStringIndex VARCHAR(500),
    ReceiverMobileStringIndex VARCHAR(500),
    ReceiverAddressStringIndex VARCHAR(1000)
)
GO
DROP TABLE IF EXISTS KS2_OrderSecretInfo
GO
CREATE TABLE KS2_OrderSecretInfo(
    RetailOrderID VARCHAR(50),
    EOrderID VARCHAR(50),
    PlatformID SMALLINT,
    Scene VARCHAR(50),
    Secret_no VARCHAR(50),
    Secret_no_days INT,
    Secret_no_expire_time DATETIME,
    Privacy_protection BIT,
    CreatedTime DATETIME,
    UpdatedTime DATETIME
)
GO
DROP FUNCTION IF EXISTS GetEOrderIDByRetailOrderID
GO
CREATE FUNCTION dbo.GetEOrderIDByRetailOrderID(@RetailOrderID VARCHAR(50))
RETURNS VARCHAR(50)
AS
BEGIN
    RETURN (SELECT TOP 1 EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = @RetailOrderID)
END
GO
