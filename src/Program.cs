/*
 * Runs one backup pass for a pharmacy database. It reads key/value settings from a local text
 * file, takes a local database backup through a stored procedure, and uploads that backup and
 * newly changed prescription images to an FTP server over TLS. It records each outcome in database
 * tables, then may send a notice mail and restart the machine. Main fixes the order:
 * ClsConfig.ConfigReadFile must fill ConfigList first, because the static FTP credentials and the
 * connection string that every helper reads come from it. Most steps catch and swallow their own
 * exceptions, so one failing step usually lets the later steps run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AdvancedRxCloudBackupApp
{
    /// <summary>
    /// Holds the run's shared state in static fields, set once in Main and read by the helpers.
    /// UploadFileToFTP and FtpDirectoryExist take their credentials from IP, UserName and Password
    /// rather than from parameters.
    /// </summary>
    class Program
    {
        public static String PharmacyName = "";
        public static String IP = "203.0.113.10";
        public static String UserName = "";
        public static String Password = "";
        /// <summary>
        /// Decoded connection string set in Main; several helpers declare a parameter or local of
        /// the same name that hides this field inside them.
        /// </summary>
        public static string GARLADORRx_Connection = "";
        /// <summary>
        /// Filled from rx_emailsetting in Main and read again in the finally block for the restart
        /// flag; it stays null if the run fails before that query.
        /// </summary>
        public static DataTable dtEmailSetting;
        static void Main()
        {
            try
            {
                // ConfigReadFile returns false both when the file is absent and when it holds no
                // valid key/value line, so this message appears in either case; Console.Read holds
                // the window until a key is pressed.
                if (ClsConfig.ConfigReadFile() == false)
                {
                    Console.WriteLine("Missing config file : c:\\advancedrx\\advrxconfig.txt");
                    Console.Read();
                    return;
                }
                // ConfigReadFile stores keys upper-cased and trimmed, so the lookups here use
                // upper-case names.
                if (ClsConfig.ConfigList.ContainsKey("FTPIP")) IP = ClsConfig.ConfigList["FTPIP"].ToString();
                if (ClsConfig.ConfigList.ContainsKey("FTPUSER")) UserName = ClsConfig.ConfigList["FTPUSER"].ToString();
                // The config holds the FTP password in encoded form; DecodePassword yields the
                // value passed to NetworkCredential later.
                if (ClsConfig.ConfigList.ContainsKey("FTPPASSWORD")) Password = GARLADOR.ClsGeneral.DecodePassword(ClsConfig.ConfigList["FTPPASSWORD"].ToString());
                String BackupFilePath = "";
                String ConvertedFileToZip = "";
                String FileName = "";
                Boolean WebDBBackupFileUploadedToServer = true;
                // Only a successful database upload sets this, and it alone decides whether the
                // web service entry and the mail are sent at the end.
                Boolean DBBackupUploaded = false;
                String PharmacyNCPDPName = "";
                string PharmacyNCPDP = "";


                // Hashtable returns null for a missing key, so a config file without DBCONFIG
                // makes ToString throw here; the outer catch logs it and the finally block still
                // runs.
                GARLADORRx_Connection = GARLADOR.ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBConfig".ToUpper()].ToString());
                dtEmailSetting = SharpGsDemo.DB.GetData("select * from rx_emailsetting", GARLADORRx_Connection);

                // Only the first row is used; its DataBaseBackupPath is the fallback folder when
                // the path saved in rx_cloudbackupsetting has no backup file.
                DataTable dtpath = SharpGsDemo.DB.GetData("select top 1 DataBaseBackupPath,ScanRxPath,EsignImagePath from RX_PhrmRxProsessing", GARLADORRx_Connection);
                DataTable dtPhar = SharpGsDemo.DB.GetData("select * from rx_pharmacy", GARLADORRx_Connection);
                // Only the first pharmacy row counts; with no rows the name and NCPDP stay empty,
                // which later skips the remote folder setup and the database upload.
                if (dtPhar.Rows.Count > 0)
                {
                    PharmacyNCPDPName = dtPhar.Rows[0]["Name"].ToString().Trim(); PharmacyNCPDP = dtPhar.Rows[0]["NCPDP"].ToString().Trim();
                    PharmacyName = PharmacyNCPDPName;
                }
                // Any missing FTP setting ends the run before the local backup. A return inside
                // the try still runs the finally block, but it skips the Console.ReadLine at the
                // end of Main.
                if (IP == "")
                {
                    return;
                }
                if (UserName == "")
                {
                    return;
                }
                if (Password == "")
                {
                    return;
                }
                DataTable dt;

                if (PharmacyNCPDP != "")
                {
                    String FolderPath = "ftp://" + IP + "/ftp/PharmacyBackup/" + PharmacyNCPDP;
                    try
                    {
                        if (FtpDirectoryExist(FolderPath, true) == true)
                        {
                            if (FtpDirectoryExist(FolderPath + "/ImageBackup", true) == true)
                            {
                                FtpDirectoryExist(FolderPath + "/ImageBackup/EsignImage", true);
                                FtpDirectoryExist(FolderPath + "/ImageBackup/ScanRx", true);
                            }
                            FtpDirectoryExist(FolderPath + "/DBBackup", true);
                        }
                    }
                    catch { }
                }
                // Runs before rx_cloudbackupsetting is read because, when it copies a new backup,
                // it writes BackupFileName and DBBackupPath into that table, so the query below
                // sees the fresh file.
                Database_Backup(GARLADORRx_Connection);


                // The isnull wrappers give defaults: '0' for DBBackupToFTP, '' for
                // RxImageBackupToFTP and the path columns, 0 for IsWinRar. Only the first row is
                // used.
                dt = SharpGsDemo.DB.GetData("select top 1 Recordid,isnull(DBBackupToFTP,'0') as 'DBBackupToFTP',isnull(RxImageBackupToFTP,'') as 'RxImageBackupToFTP',CloudAccessKey,CloudSecretKey,CloudBucket,BackupFileName,CloudBackupStart,CloudBackupEnd,IsUploadBackup,isnull(RxImageBackupToCloud,0) as 'RxImageBackupToCloud',isnull(ScanRxDailyBackupPath,'') as 'ScanRxDailyBackupPath',isnull(EsignDailyBackupPath,'') as 'EsignDailyBackupPath',isnull(DBBackupPath,'') as 'DBBackupPath',isnull(IsWinRar,0) IsWinRar from rx_cloudbackupsetting", GARLADORRx_Connection);
                if (dt.Rows.Count == 0)
                {
                    return;
                }
                // The flag is compared as trimmed text, so only exactly "1" enables the database
                // upload.
                if (dt.Rows[0]["DBBackupToFTP"].ToString().Trim() == "1")
                {
                    try
                    {
                        FileName = dt.Rows[0]["BackupFileName"].ToString().Trim();
                        if (FileName == "")
                        {
                            return;
                        }
                        // The folder saved by Database_Backup is tried first, then the processing
                        // table's folder. For example, DBBackupPath "D:\Bk" and FileName "db.bak"
                        // give "D:\Bk\db.bak".
                        BackupFilePath = dt.Rows[0]["DBBackupPath"].ToString().Trim() + "\\" + FileName;
                        if (File.Exists(BackupFilePath) == false)
                        {
                            BackupFilePath = dtpath.Rows[0]["DataBaseBackupPath"].ToString().Trim() + "\\" + FileName;
                        }
                        if (BackupFilePath == "")
                        {
                            return;
                        }
                        else if (File.Exists(BackupFilePath) == false)
                        {
                            Console.WriteLine("File not exist ");
                            return;
                        }
                        // Checks the last four characters case-insensitively: "DB.ZIP" is uploaded
                        // as it is, while "db.bak" is packed first. The Length > 4 guard keeps
                        // Substring in range.
                        Boolean Iswinrar = true;
                        if (BackupFilePath.Length > 4 && (BackupFilePath.ToLower().Substring(BackupFilePath.Length - 4).Contains(".rar") || BackupFilePath.ToLower().Substring(BackupFilePath.Length - 4).Contains(".zip")))
                        {
                            Iswinrar = false;
                        }
                        if (Iswinrar == true)
                        {
                            // Returns the path of the new archive, or "" when building the name
                            // throws.
                            ConvertedFileToZip = ConvertFileToZip(BackupFilePath.Trim(), "1");
                        }
                        else
                        {
                            ConvertedFileToZip = BackupFilePath;
                        }
                        if (ConvertedFileToZip != "")
                        {
                            // Marks the upload as pending and stamps its start time before sending
                            // anything. IsUploadBackup becomes 1 only after a successful upload,
                            // and SendMailAfterBackup checks that flag.
                            SharpGsDemo.DB.GetData("update rx_cloudbackupsetting set IsUploadBackup=0, CloudBackupStart=getdate()", GARLADORRx_Connection);
                            if (WebDBBackupFileUploadedToServer == true)
                            {
                                if (IP == "")
                                {
                                    return;
                                }
                                if (UserName == "")
                                {
                                    return;
                                }
                                if (Password == "")
                                {
                                    return;
                                }
                                // Without an NCPDP there is no remote folder, so nothing is
                                // uploaded and DBBackupUploaded stays false.
                                if (PharmacyNCPDP != "")
                                {
                                    String FolderPath = "ftp://" + IP + "/ftp/PharmacyBackup/" + PharmacyNCPDP;
                                    try
                                    {
                                        if (FtpDirectoryExist(FolderPath, true) == true)
                                        {
                                            if (FtpDirectoryExist(FolderPath + "/ImageBackup", true) == true)
                                            {
                                                FtpDirectoryExist(FolderPath + "/ImageBackup/EsignImage", true);
                                                FtpDirectoryExist(FolderPath + "/ImageBackup/ScanRx", true);
                                            }
                                            FtpDirectoryExist(FolderPath + "/DBBackup", true);
                                        }
                                    }
                                    catch { }
                                    // The remote name is always BackupFileName plus ".rar",
                                    // whatever local file is sent; "db.bak" is stored as
                                    // "db.bak.rar".
                                    DBBackupUploaded = UploadFileToFTP(ConvertedFileToZip, FileName + ".rar", FolderPath + "/DBBackup");
                                    if (DBBackupUploaded == true)
                                    {
                                        // On success, records the end time and an activity log
                                        // row, then writes a history row through the separate
                                        // HISTORYDBCONFIG connection.
                                        SharpGsDemo.DB.GetData("update rx_cloudbackupsetting set IsUploadBackup=1, CloudBackupEnd=getdate()", GARLADORRx_Connection);
                                        SharpGsDemo.DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('Cloud Backup','DB Backup To Cloud Taken Successfully.')", GARLADORRx_Connection);
                                        SaveHistoryOnServer(PharmacyNCPDP, PharmacyNCPDPName, FileName, "", "DBBackup");
                                    }
                                }
                            }
                        }
                    }
                    catch
                    { }
                }
                // Image upload runs even when the database upload was switched off or failed; an
                // empty BackupFileName or a missing backup file ends the run above, before it.
                if (dt.Rows[0]["RxImageBackupToFTP"].ToString().Trim() == "1")
                {
                    // Passing true makes each newly staged image upload at once. An empty NCPDP
                    // makes the target URL end at "/PharmacyBackup/" followed by the image
                    // subfolders.
                    AdvancedRxImageBackupToFTP(true, PharmacyNCPDP);
                }
                // The image upload result plays no part here; only the database upload gates the
                // web service call and the mail.
                if (DBBackupUploaded == true)
                {
                    try
                    {
                        GARLADORWebRef.GARLADORWebService WebService = new GARLADORWebRef.GARLADORWebService();
                        // A timeout of -1 means the SOAP call waits with no time limit.
                        WebService.Timeout = -1;
                        WebService.ApplicationBackupEntry(PharmacyNCPDPName, "AdvancedRx", "Cloud Backup", "AdvancedRx Cloud Backup App", "success");


                    }
                    catch { }
                    try
                    {
                        // SendMailAfterBackup repeats this row check and also requires
                        // IsUploadBackup to be 1 in the database.
                        if (dtEmailSetting.Rows.Count > 0)
                        {
                            SendMailAfterBackup(GARLADORRx_Connection, PharmacyNCPDPName, dtEmailSetting);
                        }
                    }
                    catch { }
                }

                // Printed only when the run reaches the end of the try block without an early
                // return or an exception.
                Console.WriteLine("\n------------------------------------------------------------------------------");
                Console.WriteLine("\nCloud Backup End at Date Time - " + DateTime.Now + "....Please Do not Close Window");
                Console.WriteLine("\n------------------------------------------------------------------------------");
            }
            catch (Exception ec)
            {
                // Catches what the steps above leave unguarded, such as a missing config key, a
                // failing query or an empty dtpath table, and logs it under the pharmacy name
                // known so far.
                Console.WriteLine("Cloud Backup Error Occured on " + DateTime.Now + ": " + ec.Message);
                SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "Cloud Backup", ec.Message.ToString(), ec.ToString(), PharmacyName);
            }
            finally
            {
                // A value of "1" in SystemRestart makes Windows restart the machine with "shutdown
                // -r" once the run ends, normally or on an error.
                if (dtEmailSetting != null && dtEmailSetting.Rows.Count > 0)
                {
                    if (dtEmailSetting.Rows[0]["SystemRestart"].ToString().Trim() == "1")
                    {
                        Console.WriteLine("\n-------------------shutdown with the reason for shutdown to display--------------------------------");
                        Process.Start("ShutDown", "-r");
                    }
                }

            }
            // Keeps the console open until Enter is pressed; early returns inside the try leave
            // the method before reaching this line.
            Console.ReadLine();

        }
        /// <summary>
        /// Returns the size in whole megabytes through integer division: 5,000,000 bytes give 4882
        /// KB and then 4. Anything under 1 MB, a missing file, or any error gives 0.
        /// </summary>
        static long GetFileSize(string FilePath)
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    FileInfo f = new FileInfo(FilePath);
                    return f.Length / 1024 / 1024;
                }
            } catch { }
            return 0;
        }
        /// <summary>
        /// Writes one history row to the database named by HISTORYDBCONFIG. Single quotes are
        /// stripped from each value before it is placed in the SQL literal. For a database upload
        /// TotalLength is ""; for images it is the file count. Every exception is swallowed.
        /// </summary>
        private static void SaveHistoryOnServer(String NCPDP, String PharmacyName, String FileName, String TotalLength, String BackupType)
        {
            try
            {
                string GARLADORRx_Connection = "";
                if (ClsConfig.ConfigList.ContainsKey("HISTORYDBCONFIG")) GARLADORRx_Connection = GARLADOR.ClsGeneral.DecodePassword(ClsConfig.ConfigList["HISTORYDBCONFIG"].ToString());
                SharpGsDemo.DB.GetData("insert into CloudFtpBackupUpload(PharmacyName,NCPDP,FileName,TotalLength,BackupType,CreatedDate)  values('" + PharmacyName.Replace("'", "") + "','" + NCPDP.Replace("'", "") + "','" + FileName.Replace("'", "") + "','" + TotalLength.Replace("'", "") + "','" + BackupType.Replace("'", "") + "',GETDATE())", GARLADORRx_Connection);
            } catch { }
        }
        /// <summary>
        /// Sends one FTP request with the shared credentials over TLS: MakeDirectory when iscreate
        /// is true, PrintWorkingDirectory otherwise. It returns true only when the server answers
        /// without a WebException, and false on that or any other exception. The response is closed
        /// at once because only whether it succeeded matters.
        /// </summary>
        private static Boolean FtpDirectoryExist(String FtpDirectory, Boolean iscreate)
        {
            try
            {
                Boolean Ret = true;
                try
                {
                    FtpWebRequest f = (FtpWebRequest)WebRequest.Create(FtpDirectory);
                    f.Credentials = new NetworkCredential(UserName, Password);
                    f.EnableSsl = true;
                    if (iscreate)
                    {
                        f.Method = WebRequestMethods.Ftp.MakeDirectory;
                    } else
                    {
                        f.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                    }
                    FtpWebResponse response = (FtpWebResponse)f.GetResponse();
                    response.Close();
                }
                catch (WebException)
                {
                    Ret = false;
                }
                return Ret;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uploads one local file to RemoteDirPath + "/" + FileName, for example
        /// ".../DBBackup/db.bak.rar". It returns true only after the final server response; any
        /// failure is printed and logged, and false is returned.
        /// </summary>
        private static Boolean UploadFileToFTP(String FilePath, String FileName, String RemoteDirPath)
        {
            Boolean ret = false;
            try
            {
                // This setting is process-wide, so it applies to every later web request in this
                // run, the FTP requests over TLS among them.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(RemoteDirPath + "/" + FileName);
                request.Credentials = new System.Net.NetworkCredential(UserName, Password);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.EnableSsl = true;
                // The request stream must be closed, as the end of this using block does, before
                // GetResponse; the upload completes with that response.
                using (Stream upload = request.GetRequestStream())
                using (FileStream file = File.OpenRead(FilePath))
                {
                    file.CopyTo(upload);
                }
                request.GetResponse().Close();
                ret = true;
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "FTP Upload", ex.Message.ToString(), ex.ToString(), PharmacyName);
            }
            return ret;
        }

        /// <summary>
        /// Ensures a local backup folder, asks the database for a fresh backup through a stored
        /// procedure, copies the result into the folder, and records its name in
        /// rx_cloudbackupsetting for Main to upload. It also prunes old files from the folder.
        /// Errors are logged, never thrown.
        /// </summary>
        private static void Database_Backup(String GARLADORRx_Connection)
        {
            try
            {
                Console.WriteLine("\r\nDB Backup Start at Date Time - " + DateTime.Now + "....Please Do not Close Window");
                Console.WriteLine("\n------------------------------------------------------------------------------");
                String DataBaseBackupPath = "";
                DataTable dt = SharpGsDemo.DB.GetData("Select top 1 * from  RX_PhrmRxProsessing", GARLADORRx_Connection);
                if (dt.Rows.Count > 0)
                {
                    // A DBNull or empty path makes CreateDirectory throw, so the fixed default
                    // folder under C:\AdvancedRx is used instead.
                    DataBaseBackupPath = dt.Rows[0]["DataBaseBackupPath"] == DBNull.Value ? "" : dt.Rows[0]["DataBaseBackupPath"].ToString();
                }
                try
                {
                    if (!Directory.Exists(DataBaseBackupPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(DataBaseBackupPath);
                        }
                        catch (Exception)
                        {
                            DataBaseBackupPath = @"C:\AdvancedRx\AdvancedRxDefaultBackup";
                            if (!Directory.Exists(DataBaseBackupPath))
                            {
                                Directory.CreateDirectory(DataBaseBackupPath);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    DataBaseBackupPath = @"C:\AdvancedRx\AdvancedRxDefaultBackup";
                    if (!Directory.Exists(DataBaseBackupPath))
                    {
                        Directory.CreateDirectory(DataBaseBackupPath);
                    }
                }
                String BackupFolder = "", BackupFileName = "";
                try
                {
                    // The procedure name is passed as the whole command text. The first result row
                    // is read by position: the folder in column 0 and the file name in column 1,
                    // plus the Iscopy flag.
                    DataTable dt1 = SharpGsDemo.DB.GetData("RXP_BackupDatabase_Mannual", GARLADORRx_Connection);
                    if (dt1.Rows.Count > 0)
                    {
                        if (dt1.Rows[0]["Iscopy"].ToString() == "1")
                        {
                            BackupFolder = dt1.Rows[0][0].ToString();
                            BackupFileName = dt1.Rows[0][1].ToString();
                            if (File.Exists(BackupFolder + "\\" + BackupFileName))
                            {
                                // File.Copy does not overwrite. If the name already exists in
                                // DataBaseBackupPath, it throws to the outer catch, and both the
                                // pruning and the activity log entry are skipped.
                                File.Copy(BackupFolder + "\\" + BackupFileName, DataBaseBackupPath + "\\" + BackupFileName);
                                // Doubling single quotes keeps names such as "O'Hara.bak" valid in
                                // the SQL literals. IsUploadBackup is reset to 0 so the new file
                                // counts as not yet uploaded.
                                SharpGsDemo.DB.GetData("update rx_cloudbackupsetting set IsUploadBackup=0, BackupFileName='" + BackupFileName.Replace("'", "''") + "', DBBackupPath ='" + DataBaseBackupPath.Replace("'", "''") + "'", GARLADORRx_Connection);
                            }
                        }
                        try
                        {
                            if (Directory.Exists(DataBaseBackupPath))
                            {
                                DirectoryInfo directory = new System.IO.DirectoryInfo(DataBaseBackupPath);
                                System.IO.FileInfo[] filesG = directory.GetFiles();
                                // Pruning starts only above 20 files and then deletes those last
                                // written more than 20 days ago. With 25 files of which 6 are old,
                                // 19 remain; with 15 old files, none are deleted. A file that
                                // fails to delete is skipped.
                                if (filesG.Length > 20)
                                {
                                    foreach (System.IO.FileInfo file in filesG)
                                    {
                                        if ((file.LastWriteTime < DateTime.Now - new TimeSpan(20, 0, 0, 0)))
                                        {
                                            try
                                            {
                                                file.Delete();
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    // Written whenever the procedure call and the copy did not throw, including
                    // when the procedure returned no rows or Iscopy was not "1".
                    SharpGsDemo.DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('Cloud Backup','Local DB Backup Taken successfully.')", GARLADORRx_Connection);
                }
                catch (Exception dtex) {
                    SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "Database_Backup", dtex.Message.ToString(), dtex.ToString(), PharmacyName);
                }
                Console.WriteLine("\r\nDB Backup end at Date Time - " + DateTime.Now + "....Please Do not Close Window");
                Console.WriteLine("\n------------------------------------------------------------------------------");
            }
            catch (Exception ex)
            {
                SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "Database_Backup", ex.Message.ToString(), ex.ToString(), PharmacyName);
            }
        }

        /// <summary>
        /// Wraps the UTF-8 bytes of the text in a new MemoryStream positioned at the start; the
        /// caller owns and disposes it.
        /// </summary>
        private static Stream GetStreamedString(string data)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(data));
        }
        /// <summary>
        /// Builds an archive name by removing the extension text and appending "_", a random
        /// non-negative number and "_CloudBackUp.rar": "D:\Bk\db.bak" becomes
        /// "D:\Bk\db_12345_CloudBackUp.rar". It then runs the archiver hidden with its "a" command
        /// to add the file to that archive.
        /// </summary>
        private static String ConvertFileToZip(String sFileToZip, String IsWinRar)
        {
            String ZipName = "";
            try
            {
                String Extension = System.IO.Path.GetExtension(sFileToZip);
                if (Extension == "rar" || Extension == "zip")
                    return sFileToZip;
                if (Extension == "")
                {
                    ZipName = sFileToZip + "_" + (new Random().Next()) + "_CloudBackUp.rar";
                }
                else
                {
                    ZipName = sFileToZip.Replace(Extension, "") + "_" + (new Random().Next()) + "_CloudBackUp.rar";
                }
                ProcessStartInfo processStartInfo = new ProcessStartInfo("WinRAR.exe");
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.Arguments = "a \"" + ZipName + "\" \"" + sFileToZip + "\"";
                // A failure to start or wait for the archiver is swallowed and the name is still
                // returned. If no archive was written, UploadFileToFTP fails when opening it and
                // returns false.
                try
                {
                    using (Process exeProcess = Process.Start(processStartInfo))
                    {
                        // 90 × 60 × 1000 = 5,400,000 ms, that is 90 minutes. After Kill, the
                        // second wait makes sure the process has ended before the method returns
                        // the archive name.
                        bool isProcessEnded = exeProcess.WaitForExit(90 * 60 * 1000);
                        if (!isProcessEnded)  // if process not exits within the stipulate time
                        {
                            exeProcess.Kill();// kill the process
                            exeProcess.WaitForExit();// waits till the process exits
                            // writes the process killing message
                            Console.WriteLine("Winrar - Process was terminated because it exceeded 90 min.");
                        }
                        else
                        {
                            // writes the process success exit message
                            Console.WriteLine("Winrar - Process completed successfully.");
                        }
                    }
                }
                catch { }
                return ZipName;
            }
            catch (System.Exception excpt)
            {
                Console.WriteLine("Cloud Backup Error Occured on " + DateTime.Now + ": " + excpt.Message);
                SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "FileToZip", excpt.Message.ToString(), excpt.ToString(), PharmacyName);
                return "";
            }
        }

        /// <summary>
        /// Re-reads rx_cloudbackupsetting so the mail goes out only when IsUploadBackup is 1 in the
        /// database. It requires non-blank recipient, sender and sender password. The HTML body
        /// carries the stored start and end times. The password is decoded before SendMyMail gets
        /// it, along with the SMTP server and port. All exceptions are swallowed.
        /// </summary>
        private static void SendMailAfterBackup(String GARLADORRx_Connection, String PharmacyName, DataTable dtEmailSetting)
        {
            try
            {
                if (dtEmailSetting.Rows.Count > 0)
                {
                    DataTable dtfile = SharpGsDemo.DB.GetData("select isnull(IsUploadBackup,'0') as 'IsUploadBackup',* from rx_cloudbackupsetting", GARLADORRx_Connection);
                    if (dtfile.Rows.Count > 0)
                    {
                        if (dtfile.Rows[0]["IsUploadBackup"].ToString() == "1")
                        {
                            if (dtEmailSetting.Rows[0]["ToEmail"].ToString().Trim() != "" && dtEmailSetting.Rows[0]["EmailFrom"].ToString().Trim() != "" && dtEmailSetting.Rows[0]["EmailFromPwd"].ToString().Trim() != "" && dtEmailSetting.Rows[0]["EmailFromPwd"].ToString() != "")
                            {

                                String tbl = "BackUp of " + PharmacyName + " <br/> \r\n\r\n Started At " + dtfile.Rows[0]["CloudBackupStart"].ToString().Trim() + " <br/> \r\n\r\n and Ended at " + dtfile.Rows[0]["CloudBackupEnd"].ToString() + " has been Uploaded..!!";
                                try
                                {
                                    if (GARLADOR.ClsGeneral.SendMyMail(dtEmailSetting.Rows[0]["ToEmail"].ToString().Trim(), dtEmailSetting.Rows[0]["EmailFrom"].ToString().Trim(), "BackUp of " + PharmacyName + " At " + dtfile.Rows[0]["CloudBackupEnd"].ToString() + " has been Uploaded..!!", "", "", tbl, true, GARLADOR.ClsGeneral.DecodePassword(dtEmailSetting.Rows[0]["EmailFromPwd"].ToString().Trim()), dtEmailSetting.Rows[0]["SMTPServer"].ToString(), dtEmailSetting.Rows[0]["SMTPPort"].ToString(), "false"))
                                    {
                                        Console.WriteLine("\n------------------------Mail Sent Successfully..!!");
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Needs both the ScanRx and the Esign source folders configured and present; otherwise it
        /// does nothing. It empties two staging folders under C:\AdvancedRx\RxImageBackup. It then
        /// copies each source file written on or after the staging folder's last-write date into
        /// staging, and uploads it when IsUploadToFTP is true. It logs per-folder success and
        /// writes a history row with the counts.
        /// </summary>
        private static void AdvancedRxImageBackupToFTP(Boolean IsUploadToFTP,string NCPDP)
        {
            try
            {
                DataTable dtFolder = SharpGsDemo.DB.GetData("Select top 1 isnull(ScanRxPath,'') as 'ScanRxPath',isnull(BarCodeRxPath,'') as 'BarCodeRxPath',isnull(EsignImagePath,'') EsignImagePath from  RX_PhrmRxProsessing", GARLADORRx_Connection);
                if (dtFolder.Rows.Count > 0)
                {
                    if (dtFolder.Rows[0]["ScanRxPath"].ToString().Trim() == "")
                    {
                        return;
                    }
                    if (!Directory.Exists(dtFolder.Rows[0]["ScanRxPath"].ToString().Trim()))
                    {
                        return;
                    }
                    if (dtFolder.Rows[0]["EsignImagePath"].ToString().Trim() == "")
                    {
                        return;
                    }
                    if (!Directory.Exists(dtFolder.Rows[0]["EsignImagePath"].ToString().Trim()))
                    {
                        return;
                    }

                    String BackupFolderPath = @"C:\AdvancedRx\RxImageBackup";
                    if (!Directory.Exists(BackupFolderPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(BackupFolderPath);
                        }
                        catch
                        {
                            return;
                        }
                    }
                    String EsignImageFolder = "";
                    String ScanRxImageFolder = "";
                    try
                    {
                        EsignImageFolder = BackupFolderPath + "\\EsignImage";
                        if (!Directory.Exists(EsignImageFolder))
                        {
                            System.IO.Directory.CreateDirectory(EsignImageFolder);
                        }
                        try
                        {
                            System.IO.DirectoryInfo di = new DirectoryInfo(EsignImageFolder);
                            // Clearing staging lets each run start empty, so the File.Exists
                            // checks below only skip names already copied in this run.
                            foreach (System.IO.FileInfo file in di.GetFiles())
                            {
                                file.Delete();
                            }
                        }
                        catch { }
                        ScanRxImageFolder = BackupFolderPath + "\\ScanRx";
                        if (!Directory.Exists(ScanRxImageFolder))
                        {
                            Directory.CreateDirectory(ScanRxImageFolder);
                        }
                        try
                        {
                            System.IO.DirectoryInfo di = new DirectoryInfo(ScanRxImageFolder);
                            foreach (System.IO.FileInfo file in di.GetFiles())
                            {
                                file.Delete();
                            }
                        }
                        catch { }
                    }
                    catch { }
                    // The staging paths come from fixed constants, so they hold no quotes to
                    // escape in this SQL text.
                    SharpGsDemo.DB.GetData("update Rx_CloudBackupSetting set ScanRxDailyBackupPath='" + ScanRxImageFolder + "',EsignDailyBackupPath = '" + EsignImageFolder + "'", GARLADORRx_Connection);
                    String FolderPath = "ftp://" + IP + "/ftp/PharmacyBackup/" + NCPDP;
                    int scanrxTotal = 0; int esignTotal = 0;
                    try
                    {
                        // Success is logged only when every upload of this folder succeeded.
                        Boolean Uploaded = true;
                        // On a folder, GetLastWriteTime gives the folder's own timestamp, which
                        // Windows updates when entries inside are created or deleted. After the
                        // clearing above it is usually today, so usually only files written today
                        // qualify.
                        DateTime ScanRxBackupWriteTime = System.IO.File.GetLastWriteTime(ScanRxImageFolder);
                        DirectoryInfo d = new DirectoryInfo(dtFolder.Rows[0]["ScanRxPath"].ToString().Trim());
                        // Only dates are compared, so a cutoff of 10:15 still admits a file
                        // written at 08:00 the same day.
                        var ScheduledFiles = d.GetFiles().Where(file => file.LastWriteTime.Date >= ScanRxBackupWriteTime.Date);
                        foreach (var file in ScheduledFiles)
                        {
                            try
                            {
                                // Copies first and uploads from the staged copy. A failed upload
                                // clears the flag; an exception in either step is swallowed and
                                // leaves the flag as it was.
                                if (!File.Exists(Path.Combine(ScanRxImageFolder, file.Name)))
                                {
                                    file.CopyTo(Path.Combine(ScanRxImageFolder, file.Name));
                                    if (IsUploadToFTP == true)
                                    {
                                        if (!UploadFileToFTP(Path.Combine(ScanRxImageFolder, file.Name), file.Name, FolderPath + "/ImageBackup/ScanRx")) Uploaded = false;
                                    }
                                }
                            }
                            catch { }
                        }
                        try {
                            // Counts every file in the source folder, not only those uploaded;
                            // this count goes into the history row.
                            scanrxTotal= d.GetFiles().Length;
                        } catch { }
                        if (Uploaded) SharpGsDemo.DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('Cloud Backup','Backup of ScanRx Image To Cloud Taken Successfully.')", GARLADORRx_Connection);
                    }
                    catch { }
                    try
                    {
                        // Same steps as the ScanRx block, with its own flag, cutoff and count for
                        // the Esign folder.
                        Boolean Uploaded = true;
                        DateTime EsignImageBackupWriteTime = System.IO.File.GetLastWriteTime(EsignImageFolder);
                        DirectoryInfo d = new DirectoryInfo(dtFolder.Rows[0]["EsignImagePath"].ToString().Trim());
                        var ScheduledFiles = d.GetFiles().Where(file => file.LastWriteTime.Date >= EsignImageBackupWriteTime.Date);
                        foreach (var file in ScheduledFiles)
                        {
                            try
                            {
                                if (!File.Exists(Path.Combine(EsignImageFolder, file.Name)))
                                {
                                    file.CopyTo(Path.Combine(EsignImageFolder, file.Name));
                                    if (IsUploadToFTP == true)
                                    {
                                        if (!UploadFileToFTP(Path.Combine(EsignImageFolder, file.Name), file.Name, FolderPath + "/ImageBackup/EsignImage")) Uploaded = false;
                                    }
                                }
                            }
                            catch { }
                        }
                        try
                        {
                            esignTotal = d.GetFiles().Length;
                        }
                        catch { }
                        if (Uploaded) SharpGsDemo.DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('Cloud Backup','Backup of Esign Image To Cloud Taken Successfully.')", GARLADORRx_Connection);
                    }
                    catch { }
                    // The FileName column carries a summary: 120 scans and 30 signatures give
                    // "Total Scan : 120  Total Esign : 30" with TotalLength "150". PharmacyName
                    // here is the static field set in Main.
                    SaveHistoryOnServer(NCPDP, PharmacyName, "Total Scan : " + scanrxTotal + "  Total Esign : " + esignTotal, (scanrxTotal+esignTotal).ToString(), "ImageBackup");
                }
            }
            catch (Exception ex)
            {
                SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "AdvancedRxImageBackup", ex.Message.ToString(), ex.ToString(), PharmacyName);
            }
        }


        /// <summary>
        /// Moves the staged images into ScanRx and EsignImage folders under the path from the
        /// ADVANCEDRXBACKUP config key, creating folders as needed. If that key is absent, the
        /// Hashtable lookup gives null, ToString throws, and the outer catch logs the error.
        /// </summary>
        private static void ImageBackupToExternalDrive()
        {
            try
            {
                String BackupLocalPath = ClsConfig.ConfigList["AdvancedRxBackup".ToUpper()].ToString();
                if (BackupLocalPath == "")
                {
                    return;
                }
                if (!Directory.Exists(BackupLocalPath))
                {
                    try
                    {
                        Directory.CreateDirectory(BackupLocalPath);
                    }
                    catch
                    {
                        return;
                    }
                }

                String localImageBackupPath = @"C:\AdvancedRx\RxImageBackup";
                if (!Directory.Exists(localImageBackupPath))
                {
                    try
                    {
                        Directory.CreateDirectory(localImageBackupPath);
                    }
                    catch
                    {
                        return;
                    }
                }
                String EsignImageFolder = "";
                String ScanRxImageFolder = "";
                try
                {
                    EsignImageFolder = localImageBackupPath + "\\EsignImage";
                    if (!Directory.Exists(EsignImageFolder))
                    {
                        System.IO.Directory.CreateDirectory(EsignImageFolder);
                    }
                    
                    ScanRxImageFolder = localImageBackupPath + "\\ScanRx";
                    if (!Directory.Exists(ScanRxImageFolder))
                    {
                        Directory.CreateDirectory(ScanRxImageFolder);
                    }
                }
                catch { }

                String ExternalScanRxImageFolder = "";
                String ExternalEsignImageFolder = "";
                try
                {
                    ExternalScanRxImageFolder = BackupLocalPath + "\\ScanRx";
                    if (!Directory.Exists(ExternalScanRxImageFolder))
                    {
                        Directory.CreateDirectory(ExternalScanRxImageFolder);
                    }
                    ExternalEsignImageFolder = BackupLocalPath + "\\EsignImage";
                    if (!Directory.Exists(ExternalEsignImageFolder))
                    {
                        Directory.CreateDirectory(ExternalEsignImageFolder);
                    }
                }
                catch { }
                //scan
                try
                {
                    System.IO.DirectoryInfo di = new DirectoryInfo(ScanRxImageFolder);
                    foreach (System.IO.FileInfo file in di.GetFiles("*"))
                    {
                        try
                        {
                            // CopyTo does not overwrite, so a name already present at the
                            // destination throws. The file is deleted only after a successful
                            // copy, so a failed one stays staged for a later run.
                            file.CopyTo(Path.Combine(ExternalScanRxImageFolder, file.Name));
                            file.Delete();
                        }
                        catch { }
                    }
                    // Logged after the loop whatever happened to single files; only a failure to
                    // list the folder skips it.
                    SharpGsDemo.DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('Cloud Backup','Backup of ScanRx Image To Local External Drive Taken Successfully.')", GARLADORRx_Connection);
                }
                catch { }
                //esign
                try
                {
                    System.IO.DirectoryInfo di = new DirectoryInfo(EsignImageFolder);
                    foreach (System.IO.FileInfo file in di.GetFiles("*"))
                    {
                        try
                        {
                            file.CopyTo(Path.Combine(ExternalEsignImageFolder, file.Name));
                            file.Delete();
                        }
                        catch { }
                    }
                    SharpGsDemo.DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('Cloud Backup','Backup of Esign Image To Local External Drive Taken Successfully.')", GARLADORRx_Connection);
                }
                catch { }
            }
            catch (Exception ex)
            {
                SharpGsDemo.Errorlog.WriteError("Cloud Backup exe ", "AdvancedRxImageBackup", ex.Message.ToString(), ex.ToString(), PharmacyName);
            }
        }

        /// <summary>
        /// Prunes backups kept under a local web-server FTP root, but only when it holds more than
        /// 25 pharmacy folders: 30 folders trigger pruning, 25 do not. In each folder's DBBackup
        /// subfolder it deletes files last accessed more than 10 days ago. A folder without
        /// DBBackup throws and is skipped by the inner catch.
        /// </summary>
        private static void ClearServerFile()
        {
            try
            {
                String FtpPath = @"C:\inetpub\wwwroot\SecureFTP\ftp\PharmacyBackup";
                if (Directory.Exists(FtpPath))
                {
                    if (Directory.GetDirectories(FtpPath).Length > 25)
                    {
                        foreach (String FolderPath in Directory.GetDirectories(FtpPath))
                        {
                            try
                            {
                                if (Directory.Exists(FolderPath))
                                {
                                    Console.WriteLine("----------------Checking Directory---------------: " + FtpPath);
                                    foreach (String file in Directory.GetFiles(FolderPath + "\\DBBackup"))
                                    {
                                        try
                                        {
                                            System.IO.FileInfo TextFileInfo = new System.IO.FileInfo(file);
                                            if (TextFileInfo.LastAccessTime < DateTime.Now.AddDays(-10))
                                            {
                                                Console.WriteLine("Deleting File : " + file);
                                                File.Delete(file);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

    }

    /// <summary>
    /// FlushMemory forces a full collection and waits for pending finalizers. On Windows NT it then
    /// calls SetProcessWorkingSetSize with -1 for both sizes, which asks Windows to trim the
    /// process's working set as far as possible.
    /// </summary>
    public class MemoryManagement
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);

        public static void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
    }
    /// <summary>
    /// Loads the config file into the shared ConfigList. Keys are upper-cased and trimmed and
    /// values trimmed, so every lookup elsewhere uses upper-case keys.
    /// </summary>
    public class ClsConfig
    {
        public static System.Collections.Hashtable ConfigList;

        /// <summary>
        /// Creates C:\AdvancedRx if needed and returns false when advrxconfig.txt is absent. Each
        /// line containing "|#|" is split on it: "ftpuser |#| backup" gives key "FTPUSER" and value
        /// "backup". Returns true only when at least one pair was loaded.
        /// </summary>
        public static bool ConfigReadFile()
        {
            string[] delim = { "|#|" };

            string Folder = @"C:\AdvancedRx";
            string File = "advrxconfig.txt";
            File = Folder + "\\" + File;
            if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
            if (!System.IO.File.Exists(File)) return false;

            System.IO.FileStream fs = null;
            System.IO.StreamReader oInput;
            string sInputLine = "";

            if (ConfigList == null) ConfigList = new System.Collections.Hashtable();

            // Clearing first means a second call replaces the earlier settings instead of adding
            // to them.
            ConfigList.Clear();
            try
            {
                // This stream is closed in finally; the lines themselves are read through the
                // second reader, opened on the path inside the using block.
                fs = new System.IO.FileStream(File, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read);
                oInput = new System.IO.StreamReader(fs);
                using (oInput = new System.IO.StreamReader(File))
                {
                    while (oInput.Peek() >= 0)
                    {
                        sInputLine = oInput.ReadLine();
                        if (sInputLine.ToUpper().Trim().Contains("|#|"))
                        {
                            if (sInputLine.Trim() == "") continue;

                            // With "a|#|b|#|c" the key is "A" and the value "b"; any parts after
                            // the second are ignored.
                            string[] ConfigVar = sInputLine.Split(delim, StringSplitOptions.None);
                            if (ConfigVar.Length < 2) continue;
                            if (ConfigVar[0].Trim() != "" && ConfigVar[1].Trim() != "")
                            {
                                // Hashtable.Add throws on a key already present, so a key repeated
                                // in the file ends the read with an ArgumentException that reaches
                                // the caller after finally runs.
                                ConfigList.Add(ConfigVar[0].ToUpper().Trim(), ConfigVar[1].Trim());
                            }
                        }
                    }
                }
            }
            finally
            {
                if (fs != null) fs.Close();
                fs = null;
                oInput = null;
            }
            if (ConfigList.Count > 0) return true;
            return false;
        }
    }
}
