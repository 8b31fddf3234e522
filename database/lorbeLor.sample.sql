-- Sample data for trying the service (README): run after lorbeLor.sql, in the same database.
-- Dates are relative to the day it is loaded; mobile numbers are encrypted as clsEncryption decrypts them.

INSERT INTO StatsGenerator_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, srv_autoSwitch, Datetreated, Datecreated, AmbassadorReport, NotificationReport)
VALUES (10, 10000, 1, '200101000000000', '200101000000000', 1, 1);

INSERT INTO StatsGenerator_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority)
VALUES ('StatsGenerator1', 'ON', '20200101000000000', FORMAT(GETDATE(), 'yyyyMMddHHmmssfff'), 1);
INSERT INTO StatsGenerator_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority)
VALUES ('StatsGenerator2', 'OFF', '20200101000000000', FORMAT(DATEADD(hour, -1, GETDATE()), 'yyyyMMddHHmmssfff'), 2);

INSERT INTO AmbassadorProgram_Config (Regular_Amountdemocycle, Regular_Amountfisrtcycle, Regular_Amountsecondcycle, Regular_Actionsdemocycle,
    Regular_Actionsfisrtcycle, Regular_Actionssecondcycle, Regular_DemoDuration, Regular_CycleDuration, Datecreated, Professional_AmountPerUser, Professional_PaymentDay)
VALUES (5, 10, 15, 2, 4, 6, 7, 30, '20200101000000000', 2.5, 1);

-- Mobile numbers: 96170000001, 96170000002, 96170000003, 96170000021, 96170000022
INSERT INTO user_master (UserID, Fname, Lname, MobileNo) VALUES (1001, 'Rita', 'Haddad', 'MMlQ9VzP93GuwDmH4ZWCaFXXXyORjnQq2M09+t0QFyE=');
INSERT INTO user_master (UserID, Fname, Lname, MobileNo) VALUES (1002, 'Karim', 'Saab', 'ayB2VKRm+mNkltzC2WOC1V4jWUH2oVYnEBNY+7X0A+w=');
INSERT INTO user_master (UserID, Fname, Lname, MobileNo) VALUES (1003, 'Maya', 'Khoury', '8FL9qxvCQ6GifXj/KBKJDYNbIhPno2wxxx0S4NjBi40=');
INSERT INTO user_master (UserID, Fname, Lname, MobileNo) VALUES (2001, 'Nour', 'Aoun', 'xNkffYaXFQ52nf53obpmNHY8pQpXKQCBYOnx6mXbaX8=');
INSERT INTO user_master (UserID, Fname, Lname, MobileNo) VALUES (2002, 'Ziad', 'Fares', '/FsFS0EjNNu+o8HIJQ1RH6kD96j76zPCa9QScXdQW1E=');

-- 1001: regular ambassador (type 0) with two children; 1002: professional; 1003: basic (type 1)
INSERT INTO Users_Ambassadors (AmbassadorUserID, Type, Status, DateAdded, DateTreated, cycle, Regular_SpecificActions)
VALUES (1001, 0, 'Active', FORMAT(DATEADD(day, -20, GETDATE()), 'yyyyMMddHHmmssfff'), FORMAT(DATEADD(day, -20, GETDATE()), 'yyyyMMddHHmmssfff'), 1, 2);
INSERT INTO Users_Ambassadors (AmbassadorUserID, Type, Status, DateAdded, DateTreated, cycle, Professional_MinimumAmount, Professional_MinimumUsers)
VALUES (1002, 2, 'Active', FORMAT(DATEADD(day, -15, GETDATE()), 'yyyyMMddHHmmssfff'), FORMAT(DATEADD(day, -15, GETDATE()), 'yyyyMMddHHmmssfff'), 1, 50, 3);
INSERT INTO Users_Ambassadors (AmbassadorUserID, Type, Status, DateAdded, DateTreated, cycle, Regular_SpecificActions)
VALUES (1003, 1, 'Active', FORMAT(DATEADD(day, -5, GETDATE()), 'yyyyMMddHHmmssfff'), FORMAT(DATEADD(day, -5, GETDATE()), 'yyyyMMddHHmmssfff'), 0, 0);

INSERT INTO Users_Ambassadors_Clients (ClientUserID, AmbassadorUserID, Status, DateTreated, cycle)
VALUES (2001, 1001, 'Active', FORMAT(DATEADD(day, -3, GETDATE()), 'yyyyMMddHHmmssfff'), 0);
INSERT INTO Users_Ambassadors_Clients (ClientUserID, AmbassadorUserID, Status, DateTreated, cycle)
VALUES (2002, 1001, 'Active', FORMAT(DATEADD(day, -10, GETDATE()), 'yyyyMMddHHmmssfff'), 1);

-- the children's actions
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8001, 2001, 1, 'TOPUPS', 20, FORMAT(DATEADD(day, -2, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8002, 2001, 2002, 'P2P', 5, FORMAT(DATEADD(day, -1, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8003, 2002, 2001, 'P2P', 5, FORMAT(DATEADD(day, -5, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8004, 2002, 300, 'UTILITIES', 12, FORMAT(DATEADD(day, -2, GETDATE()), 'yyyyMMddHHmmssfff'));
-- the professional's actions: three of at least 50, to two receivers
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8101, 1002, 2001, 'P2P', 60, FORMAT(DATEADD(day, -4, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8102, 1002, 2001, 'P2P', 75, FORMAT(DATEADD(day, -3, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8103, 1002, 2002, 'P2P', 50, FORMAT(DATEADD(day, -2, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (8104, 1002, 1003, 'P2P', 10, FORMAT(DATEADD(day, -1, GETDATE()), 'yyyyMMddHHmmssfff'));
-- the regular ambassador's actions: three external payments to merchant 501, two at the same branch
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (9001, 1001, 501, 'MERCHANTEXTERNAL', 30, FORMAT(DATEADD(day, -6, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (9002, 1001, 501, 'MERCHANTEXTERNAL', 40, FORMAT(DATEADD(day, -5, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (9003, 1001, 501, 'MERCHANTEXTERNAL', 25, FORMAT(DATEADD(day, -4, GETDATE()), 'yyyyMMddHHmmssfff'));
INSERT INTO Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) VALUES (9004, 1001, 2001, 'P2P', 15, FORMAT(DATEADD(day, -3, GETDATE()), 'yyyyMMddHHmmssfff'));

INSERT INTO Merchant_Customizations (MerchantID, ObjectFormat, AmbassadorCustomizations) VALUES (501, '{}', '{"Branch":"BranchName"}');
INSERT INTO Transactions_AdditionalInfo (TranSimID, AdditionalInfo) VALUES (9001, '{"BranchName":"Downtown","Terminal":"T1"}');
INSERT INTO Transactions_AdditionalInfo (TranSimID, AdditionalInfo) VALUES (9002, '{"BranchName":"Downtown","Terminal":"T2"}');
INSERT INTO Transactions_AdditionalInfo (TranSimID, AdditionalInfo) VALUES (9003, '{"BranchName":"Harbour","Terminal":"T1"}');

INSERT INTO Mail_Parameters (ID, SMTP_IP, SMTP_Port, Mail_From) VALUES (1, '127.0.0.1', 2525, 'reports@lorbelor.test');
INSERT INTO SysConfig (Triggerinterval) VALUES (24);

-- yesterday's campaigns: only the one with more than 200 recipients is reported
INSERT INTO Push_Marketing_Notification (ID, Subject, ThreadID, DateCreated, Count, Type)
VALUES (1, 'Spring offer', 'thread-1', CONCAT(FORMAT(DATEADD(day, -1, GETDATE()), 'yyMMdd'), '100000'), 250, 1);
INSERT INTO Push_Marketing_Notification (ID, Subject, ThreadID, DateCreated, Count, Type)
VALUES (2, 'Small test', 'thread-2', CONCAT(FORMAT(DATEADD(day, -1, GETDATE()), 'yyMMdd'), '110000'), 150, 1);
INSERT INTO Pushed_Notifications (ID, ThreadID, Data, DateCreated) VALUES (1, 'thread-1',
 '[{"DeviceType":"Android","isSent":true,"PayLoad":"{\"alert\":\"Spring offer\",\"ID\":\"7\"}"},
   {"DeviceType":"Android","isSent":true,"PayLoad":""},
   {"DeviceType":"Android","isSent":false,"PayLoad":""},
   {"DeviceType":"iPhone","isSent":true,"PayLoad":"{\"aps\":{\"alert\":\"Spring offer\"},\"ID\":\"7\"}"},
   {"DeviceType":"iPad","isSent":false,"PayLoad":""}]',
 CONCAT(FORMAT(DATEADD(day, -1, GETDATE()), 'yyMMdd'), '100000'));
-- notification triggers of flag 7: two within Triggerinterval hours of the campaign, one before it
INSERT INTO User_Notification_Trigger (UserID, Flag, DateCreated) VALUES (2001, 7, CONCAT(FORMAT(DATEADD(day, -1, GETDATE()), 'yyyyMMdd'), '113000'));
INSERT INTO User_Notification_Trigger (UserID, Flag, DateCreated) VALUES (2002, 7, CONCAT(FORMAT(DATEADD(day, -1, GETDATE()), 'yyyyMMdd'), '200000'));
INSERT INTO User_Notification_Trigger (UserID, Flag, DateCreated) VALUES (1001, 7, CONCAT(FORMAT(DATEADD(day, -2, GETDATE()), 'yyyyMMdd'), '090000'));
