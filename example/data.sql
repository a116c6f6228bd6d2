-- Example rows for example/start.sh: one pharmacy that uploads its database backup and its Rx
-- images, mails its owner (EmailFromPwd is 'secret' encoded) and asks for a restart. The paths are
-- folders in the run folder.
INSERT INTO rx_pharmacy (Name, NCPDP) VALUES ('Main Street Pharmacy', '1234567');
INSERT INTO RX_PhrmRxProsessing (DataBaseBackupPath, ScanRxPath, BarCodeRxPath, EsignImagePath)
    VALUES ('DBBackup', 'ScanRx', '', 'EsignImage');
INSERT INTO rx_cloudbackupsetting (Recordid, DBBackupToFTP, RxImageBackupToFTP) VALUES (1, '1', '1');
INSERT INTO rx_emailsetting (ToEmail, EmailFrom, EmailFromPwd, SMTPServer, SMTPPort, SystemRestart)
    VALUES ('owner@example.com', 'backup@example.com', 'c2VjcmV0', '127.0.0.1', 8025, '1');
