-- Schema of the service's database (connection string DataContext), for SQL Server.
-- Dates are kept as the strings that Functions.cs formats and parses.

CREATE TABLE StatsGenerator_Config (
    srv_minutesToNotifyMaintenance int NOT NULL DEFAULT 0,
    srv_MsTimeDelay int NOT NULL DEFAULT 0,
    srv_autoSwitch bit NOT NULL DEFAULT 0,
    Datetreated nvarchar(15) NOT NULL DEFAULT '',   -- yyMMddHHmmssfff
    Datecreated nvarchar(15) NOT NULL DEFAULT '',
    AmbassadorReport bit NOT NULL DEFAULT 0,
    NotificationReport bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE StatsGenerator_SrvDetails (
    id int identity(1,1) PRIMARY KEY,
    srv_name nvarchar(50) NOT NULL,
    srv_status nvarchar(10) NOT NULL DEFAULT 'OFF',
    srv_dateCreated nvarchar(17) NOT NULL DEFAULT '',   -- yyyyMMddHHmmssfff
    srv_dateProcessed nvarchar(17) NOT NULL DEFAULT '', -- yyyyMMddHHmmssfff
    srv_TreatedBy int NULL,
    priority int NOT NULL DEFAULT 0
)
GO
CREATE TABLE Modules_Notifications (
    id int identity(1,1) PRIMARY KEY,
    module_name nvarchar(100),
    subject nvarchar(200),
    body nvarchar(max),
    priority int,
    date nvarchar(17),
    isNotificationPopUp bit,
    isRead bit
)
GO
CREATE TABLE AmbassadorProgram_Config (
    srv_minutesToNotifyMaintenance int NOT NULL DEFAULT 0,
    srv_MsTimeDelay int NOT NULL DEFAULT 0,
    srv_autoSwitch bit NOT NULL DEFAULT 0,
    Regular_Amountdemocycle decimal(18,2) NOT NULL DEFAULT 0,
    Regular_Amountfisrtcycle decimal(18,2) NOT NULL DEFAULT 0,
    Regular_Amountsecondcycle decimal(18,2) NOT NULL DEFAULT 0,
    Regular_Actionsdemocycle int NOT NULL DEFAULT 0,
    Regular_Actionsfisrtcycle int NOT NULL DEFAULT 0,
    Regular_Actionssecondcycle int NOT NULL DEFAULT 0,
    Regular_DemoDuration int NOT NULL DEFAULT 0,
    Regular_CycleDuration int NOT NULL DEFAULT 0,
    Datecreated nvarchar(17) NOT NULL DEFAULT '',
    Professional_AmountPerUser decimal(18,2) NOT NULL DEFAULT 0,
    Professional_PaymentDay int NOT NULL DEFAULT 0,
    Regular_FirstdemoNotification bit NOT NULL DEFAULT 0,
    Regular_SeconddemoNotification bit NOT NULL DEFAULT 0,
    Regular_FirstdemoInbox bit NOT NULL DEFAULT 0,
    Regular_SeconddemoInbox bit NOT NULL DEFAULT 0,
    Regular_DayofFirstNotification int NOT NULL DEFAULT 0,
    Regular_DayofSecondNotification int NOT NULL DEFAULT 0
)
GO
CREATE TABLE user_master (
    UserID decimal(18,0) PRIMARY KEY,
    Fname nvarchar(50),
    Lname nvarchar(50),
    MobileNo nvarchar(200)   -- AES-encrypted, see clsEncryption
)
GO
CREATE TABLE Users_Ambassadors (
    AmbassadorUserID decimal(18,0) PRIMARY KEY,
    Type int NOT NULL,   -- 0, 1: regular (basic), 2: professional
    Status nvarchar(20) NOT NULL,
    DateAdded nvarchar(17) NOT NULL DEFAULT '',
    DateTreated nvarchar(17) NOT NULL,   -- yyyyMMddHHmmssfff, when the user became an ambassador
    cycle int NOT NULL DEFAULT 0,
    Regular_SpecificActions int NOT NULL DEFAULT 0,
    Professional_MinimumAmount decimal(18,2) NOT NULL DEFAULT 0,
    Professional_MinimumUsers int NOT NULL DEFAULT 0
)
GO
CREATE TABLE Users_Ambassadors_Clients (
    ClientUserID decimal(18,0) PRIMARY KEY,
    AmbassadorUserID decimal(18,0) NOT NULL,
    Status nvarchar(20) NOT NULL,
    DateTreated nvarchar(17) NOT NULL,   -- yyyyMMddHHmmssfff, when the child joined
    cycle int NOT NULL DEFAULT 0   -- 0: demo, 1: first, 2: second
)
GO
CREATE TABLE Transactions (
    TranSimID bigint PRIMARY KEY,
    SenderID decimal(18,0) NOT NULL,
    ReceiverID int NOT NULL,
    TransactionType nvarchar(50) NOT NULL,   -- TOPUPS, MERCHANTEXTERNAL, ...
    Amount decimal(18,2) NOT NULL,
    DateCreated nvarchar(17) NOT NULL   -- yyyyMMddHHmmssfff
)
GO
CREATE TABLE Transactions_AdditionalInfo (
    TranSimID bigint PRIMARY KEY,
    AdditionalInfo nvarchar(max)   -- JSON object of the merchant's fields
)
GO
CREATE TABLE Merchant_Customizations (
    MerchantID int PRIMARY KEY,
    ObjectFormat nvarchar(max),
    AmbassadorCustomizations nvarchar(max)   -- JSON: {"Branch": "<field of AdditionalInfo>"} or {"BranchCode": ...}
)
GO
CREATE TABLE Mail_Parameters (
    ID decimal(18,0) PRIMARY KEY,
    SMTP_IP nvarchar(50) NOT NULL,
    SMTP_Port decimal(18,0) NOT NULL,
    Mail_From nvarchar(100) NOT NULL
)
GO
CREATE TABLE SysConfig (
    Triggerinterval int NOT NULL DEFAULT 0   -- hours
)
GO
CREATE TABLE Push_Marketing_Notification (
    ID decimal(18,0) PRIMARY KEY,
    Subject nvarchar(200),
    ThreadID nvarchar(100) NOT NULL,
    DateCreated nvarchar(12) NOT NULL,   -- yyMMddHHmmss
    Count bigint NOT NULL,
    Type int NOT NULL DEFAULT 0
)
GO
CREATE TABLE Pushed_Notifications (
    ID decimal(18,0) PRIMARY KEY,
    ThreadID nvarchar(100) NOT NULL,
    Data nvarchar(max),   -- JSON: [{"DeviceType":"Android","isSent":true,"PayLoad":"{...}"}, ...]
    DateCreated nvarchar(12)
)
GO
CREATE TABLE User_Notification_Trigger (
    ID int identity(1,1) PRIMARY KEY,
    UserID decimal(18,0),
    Flag int NOT NULL,
    DateCreated nvarchar(14) NOT NULL   -- yyyyMMddHHmmss
)
GO

-- The child's actions since it joined; Weekof is the day of its cycle (1 = the day it joined).
CREATE PROCEDURE GetChildAmbassadorActionList @UserID decimal(18,0), @Numberofdays int, @Details int
AS
SELECT T.SenderID AS UserID, T.TransactionType AS Description, CAST(T.ReceiverID AS nvarchar(50)) AS AdditionalInfo,
       DATEDIFF(day, SUBSTRING(C.DateTreated, 1, 8), SUBSTRING(T.DateCreated, 1, 8)) + 1 AS Weekof
FROM Transactions T
JOIN Users_Ambassadors_Clients C ON C.ClientUserID = T.SenderID
WHERE T.SenderID = @UserID AND T.DateCreated >= C.DateTreated
GO

-- The ambassador's own actions since it became one; a MERCHANTEXTERNAL payment carries its TranSimID.
CREATE PROCEDURE GetRegularAmbassadorActionList @UserID decimal(18,0), @Numberofdays int, @Details int
AS
SELECT T.SenderID AS UserID, T.TransactionType AS Description,
       CASE WHEN T.TransactionType = 'MERCHANTEXTERNAL' THEN CAST(T.TranSimID AS nvarchar(50)) ELSE CAST(T.ReceiverID AS nvarchar(50)) END AS AdditionalInfo,
       DATEDIFF(day, SUBSTRING(A.DateTreated, 1, 8), SUBSTRING(T.DateCreated, 1, 8)) + 1 AS Weekof
FROM Transactions T
JOIN Users_Ambassadors A ON A.AmbassadorUserID = T.SenderID
WHERE T.SenderID = @UserID AND T.DateCreated >= A.DateTreated
GO

-- The professional's actions of at least @Amount; AdditionalInfo is the receiver.
CREATE PROCEDURE GetProfessionalsAmbassadorActionList @UserID decimal(18,0), @Amount decimal(18,2), @Details int
AS
SELECT T.SenderID AS UserID, T.TransactionType AS Description, CAST(T.ReceiverID AS nvarchar(50)) AS AdditionalInfo,
       0 AS Weekof
FROM Transactions T
WHERE T.SenderID = @UserID AND T.Amount >= @Amount
GO
