-- The tables that Program.cs reads and writes, with the columns that it names. Run it in the
-- pharmacy's database; the last table goes to the MySecureAdminDB catalog of the history server.
CREATE TABLE rx_emailsetting (
    ToEmail varchar(200) NULL,
    EmailFrom varchar(200) NULL,
    EmailFromPwd varchar(200) NULL,
    SMTPServer varchar(200) NULL,
    SMTPPort int NULL,
    SystemRestart varchar(1) NULL
);
CREATE TABLE RX_PhrmRxProsessing (
    DataBaseBackupPath varchar(500) NULL,
    ScanRxPath varchar(500) NULL,
    BarCodeRxPath varchar(500) NULL,
    EsignImagePath varchar(500) NULL
);
CREATE TABLE rx_pharmacy (
    Name varchar(200) NULL,
    NCPDP varchar(20) NULL
);
CREATE TABLE rx_cloudbackupsetting (
    Recordid int NULL,
    DBBackupToFTP varchar(1) NULL,
    RxImageBackupToFTP varchar(1) NULL,
    CloudAccessKey varchar(200) NULL,
    CloudSecretKey varchar(200) NULL,
    CloudBucket varchar(200) NULL,
    BackupFileName varchar(500) NULL,
    CloudBackupStart datetime NULL,
    CloudBackupEnd datetime NULL,
    IsUploadBackup varchar(1) NULL,
    RxImageBackupToCloud varchar(1) NULL,
    ScanRxDailyBackupPath varchar(500) NULL,
    EsignDailyBackupPath varchar(500) NULL,
    DBBackupPath varchar(500) NULL,
    IsWinRar varchar(1) NULL
);
CREATE TABLE Rx_DailyActivityLog (
    LogType varchar(100) NULL,
    Description varchar(500) NULL
);
GO
CREATE DATABASE MySecureAdminDB;
GO
USE MySecureAdminDB;
GO
CREATE TABLE CloudFtpBackupUpload (
    PharmacyName varchar(200) NULL,
    NCPDP varchar(20) NULL,
    FileName varchar(500) NULL,
    TotalLength varchar(20) NULL,
    BackupType varchar(50) NULL,
    CreatedDate datetime NULL
);
