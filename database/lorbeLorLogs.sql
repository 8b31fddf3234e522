-- Schema of the logs database (connection string LogsConnection), for SQL Server.
CREATE TABLE StatsGenerator_Logs (
    ID int identity(1,1) PRIMARY KEY,
    ApplicationName nvarchar(100),
    FunctionName nvarchar(200),
    Description nvarchar(max),
    Date nvarchar(12)   -- yyMMddHHmmss
)
GO
