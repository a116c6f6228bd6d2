import os, sqlite3, time, zipfile
import pytest
from conftest import free_port

DAILY = "C:\\AdvancedRx\\RxImageBackup\\"
REPORT = "Main St Pharmacy\tAdvancedRx\tCloud Backup\tAdvancedRx Cloud Backup App\tsuccess\n"


def activity(pharmacy):
    return [row[0] for row in pharmacy.rows("select Description from Rx_DailyActivityLog")]


def history(pharmacy):
    return pharmacy.rows("select PharmacyName,NCPDP,FileName,TotalLength,BackupType from CloudFtpBackupUpload",
                         "MySecureAdminDB")


def write_images(pharmacy, *names):
    for name in names:
        os.makedirs(pharmacy.dir / os.path.dirname(name), exist_ok=True)
        (pharmacy.dir / name).write_text(name)


def test_missing_config_stops_with_its_message(pharmacy):
    out = pharmacy.run(config="")
    assert "Missing config file : c:\\advancedrx\\advrxconfig.txt" in out
    assert "DB Backup Start" not in out and activity(pharmacy) == []


@pytest.mark.parametrize("fault", ["duplicate key", "closed port"])
def test_bad_config_ends_in_mains_error_message_and_log(pharmacy, fault):
    line = "DBCONFIG|#|%s\n" % pharmacy.connection("Pharmacy", free_port() if fault == "closed port" else None)
    out = pharmacy.run(line * (2 if fault == "duplicate key" else 1))
    assert "Cloud Backup Error Occured on" in out
    assert "| Cloud Backup exe  | Cloud Backup |" in pharmacy.errors()
    assert activity(pharmacy) == []


def test_local_backup_copies_the_database_and_records_it(pharmacy):
    pharmacy.run()
    [(name, folder)] = pharmacy.rows("select BackupFileName,DBBackupPath from rx_cloudbackupsetting")
    assert folder == "bak" and name.endswith(".bak")
    copy = sqlite3.connect(pharmacy.dir / ("bak\\" + name))
    assert copy.execute("select Name,NCPDP from rx_pharmacy").fetchall() == [("Main St Pharmacy", "1234567")]
    assert activity(pharmacy)[0] == "Local DB Backup Taken successfully."


def test_pruning_deletes_files_older_than_20_days_only_past_20_files(pharmacy):
    folder = pharmacy.dir / "bak"
    folder.mkdir()
    old = time.time() - 21 * 86400
    for i in range(20):
        (folder / ("%d.bak" % i)).write_text("x")
        if i % 2:
            os.utime(folder / ("%d.bak" % i), (old, old))
    pharmacy.run()
    assert len(os.listdir(folder)) == 20
    (folder / "new.bak").write_text("x")
    pharmacy.run()
    assert sorted(os.listdir(folder)) == sorted(["new.bak"] + ["%d.bak" % i for i in range(0, 20, 2)])


def test_folder_tree_and_database_upload(pharmacy):
    folder = pharmacy.ftp()
    pharmacy.run()
    for sub in ("DBBackup", "ImageBackup/ScanRx", "ImageBackup/EsignImage"):
        assert (folder / sub).is_dir()
    [(name,)] = pharmacy.rows("select BackupFileName from rx_cloudbackupsetting")
    with zipfile.ZipFile(folder / "DBBackup" / (name + ".rar")) as archive:
        archive.extract(name, pharmacy.dir / "unpacked")
    copy = sqlite3.connect(pharmacy.dir / "unpacked" / name)
    assert copy.execute("select Name from rx_pharmacy").fetchall() == [("Main St Pharmacy",)]
    assert "DB Backup To Cloud Taken Successfully." in activity(pharmacy)
    assert history(pharmacy) == [("Main St Pharmacy", "1234567", name, "", "DBBackup")]


def test_no_ncpdp_no_folders_and_no_upload(pharmacy):
    folder = pharmacy.ftp()
    pharmacy.db().execute("update rx_pharmacy set NCPDP=''")
    pharmacy.run()
    assert os.listdir(folder.parent) == [] and history(pharmacy) == []


@pytest.mark.parametrize("name", ["db.zip", "missing.bak"])
def test_upload_takes_a_recorded_zip_as_it_is_and_no_missing_file(pharmacy, name):
    folder = pharmacy.ftp()
    (pharmacy.dir / "data" / "backup").write_text("not a folder: the backup procedure fails")
    (pharmacy.dir / "bak\\db.zip").write_bytes(b"PK zipped backup")
    pharmacy.db().execute("update rx_cloudbackupsetting set BackupFileName=?,DBBackupPath='bak'", (name,))
    out = pharmacy.run()
    assert "| Database_Backup |" in pharmacy.errors()
    if name == "db.zip":
        assert (folder / "DBBackup" / "db.zip.rar").read_bytes() == b"PK zipped backup"
    else:
        assert "File not exist" in out and os.listdir(folder / "DBBackup") == []


def test_failed_uploads_are_logged_and_not_reported(pharmacy):
    soap = pharmacy.soap()
    pharmacy.db().execute("update rx_cloudbackupsetting set RxImageBackupToFTP='1'")
    write_images(pharmacy, "scan/today.jpg", "esign/sign.png")
    pharmacy.run()
    assert "| FTP Upload | Unable to connect to the remote server" in pharmacy.errors()
    assert not soap.exists() and history(pharmacy) == [
        ("Main St Pharmacy", "1234567", "Total Scan : 1  Total Esign : 1", "2", "ImageBackup")]
    assert activity(pharmacy) == ["Local DB Backup Taken successfully."]


def test_image_backup_uploads_todays_images(pharmacy):
    folder = pharmacy.ftp()
    pharmacy.db().execute("update rx_cloudbackupsetting set DBBackupToFTP='0',RxImageBackupToFTP='1'")
    write_images(pharmacy, "scan/today.jpg", "scan/old.jpg", "esign/sign.png")
    os.utime(pharmacy.dir / "scan/old.jpg", (time.time() - 3 * 86400,) * 2)
    pharmacy.run()
    assert os.listdir(folder / "ImageBackup/ScanRx") == ["today.jpg"]
    assert os.listdir(folder / "ImageBackup/EsignImage") == ["sign.png"]
    assert pharmacy.rows("select ScanRxDailyBackupPath,EsignDailyBackupPath from rx_cloudbackupsetting") == [
        (DAILY + "ScanRx", DAILY + "EsignImage")]
    assert activity(pharmacy)[1:] == ["Backup of ScanRx Image To Cloud Taken Successfully.",
                                      "Backup of Esign Image To Cloud Taken Successfully."]
    assert history(pharmacy) == [("Main St Pharmacy", "1234567", "Total Scan : 2  Total Esign : 1", "3", "ImageBackup")]


def test_report_after_a_successful_upload(pharmacy):
    pharmacy.ftp()
    soap = pharmacy.soap()
    pharmacy.run()
    assert soap.read_text() == REPORT


def test_mail_after_a_successful_upload_and_none_without_a_recipient(pharmacy):
    pharmacy.ftp()
    port, log = pharmacy.smtp()
    pharmacy.db().execute("update rx_emailsetting set ToEmail=?,EmailFrom=?,EmailFromPwd=?,SMTPServer=?,SMTPPort=?",
                          ("owner@example.com", "backup@example.com", "c2VjcmV0", "127.0.0.1", port))
    pharmacy.run()
    [(start, end, flag)] = pharmacy.rows("select CloudBackupStart,CloudBackupEnd,IsUploadBackup from rx_cloudbackupsetting")
    mail = log.read_text()
    assert flag == "1" and "From: backup@example.com\nTo: owner@example.com\n" in mail
    assert "Subject: BackUp of Main St Pharmacy At %s has been Uploaded..!!\n" % end in mail
    assert "Content-Type: text/html" in mail and " Started At %s <br/>" % start in mail
    pharmacy.db().execute("update rx_emailsetting set ToEmail=''")
    pharmacy.run()
    assert log.read_text() == mail


@pytest.mark.parametrize("restart", ["1", "0"])
def test_restart_only_when_asked(pharmacy, restart):
    pharmacy.db().execute("update rx_emailsetting set SystemRestart=?", (restart,))
    out = pharmacy.run()
    assert ("ShutDown stand-in: restart asked with arguments: -r" in out) == (restart == "1")
