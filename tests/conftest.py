"""Runs the built program as a pharmacy does: mono in a fresh working folder that holds
C:\\AdvancedRx\\advrxconfig.txt, stdin closed, against the stand-ins on free ports."""
import base64, os, pathlib, socket, sqlite3, subprocess, sys, time
import pytest

ROOT = pathlib.Path(__file__).resolve().parent.parent
EXE = ROOT / "bin" / "Release" / "net48" / "AdvancedRxCloudBackupApp.exe"
CONFIG = "C:\\AdvancedRx\\advrxconfig.txt"
ERRORLOG = "C:\\AdvancedRx\\ErrorLog.txt"


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def encode(text):
    return base64.b64encode(text.encode()).decode()


class Pharmacy:
    def __init__(self, folder):
        self.dir, self.processes = folder, []
        self.env = dict(os.environ, PATH="%s:%s" % (ROOT / "stubs", os.environ["PATH"]), XDG_CONFIG_HOME=str(folder / "config"))
        self.sql_port = self.start(ROOT / "stubs" / "sqlserver.py", "{port}", folder / "data",
                                   "Pharmacy", ROOT / "src" / "Schema.sql")
        self.ftp_port = self.soap_port = free_port()  # closed until a test starts them
        with self.db() as db:
            db.execute("insert into rx_pharmacy(Name,NCPDP) values(?,?)", ("Main St Pharmacy", "1234567"))
            db.execute("insert into RX_PhrmRxProsessing(DataBaseBackupPath,ScanRxPath,EsignImagePath) values(?,?,?)",
                       ("bak", "scan", "esign"))
            db.execute("insert into rx_cloudbackupsetting(Recordid,DBBackupToFTP,RxImageBackupToFTP) values(1,'1','0')")
            db.execute("insert into rx_emailsetting(ToEmail,SystemRestart) values('','0')")

    def start(self, *command):
        port = free_port()
        with open(self.dir / ("%d.log" % port), "w") as log:
            self.processes.append(subprocess.Popen([sys.executable, "-u"] + [str(c).format(port=port) for c in command],
                                                   cwd=self.dir, env=self.env, stdout=log, stderr=subprocess.STDOUT))
        for _ in range(100):
            try:
                socket.create_connection(("127.0.0.1", port), 0.1).close()
                return port
            except OSError:
                time.sleep(0.1)
        raise RuntimeError("did not start: %s" % (command,))

    def ftp(self):
        root = self.dir / "ftproot"
        (root / "ftp" / "PharmacyBackup").mkdir(parents=True)
        self.ftp_port = self.start(ROOT / "stubs" / "ftps.py", "{port}", root, "pharmacy", "ftp secret")
        return root / "ftp" / "PharmacyBackup" / "1234567"

    def soap(self):
        self.soap_port = self.start(ROOT / "stubs" / "webservice.py", "{port}", self.dir / "soap.txt")
        return self.dir / "soap.txt"

    def smtp(self):
        port = self.start("-m", "aiosmtpd", "-n", "-l", "127.0.0.1:{port}")
        return port, self.dir / ("%d.log" % port)

    def db(self, catalog="Pharmacy"):
        return sqlite3.connect(self.dir / "data" / (catalog + ".db"), isolation_level=None)

    def rows(self, sql, catalog="Pharmacy"):
        with self.db(catalog) as db:
            return db.execute(sql).fetchall()

    def connection(self, catalog, port=None):
        return encode("Data Source=127.0.0.1,%d;Initial Catalog=%s;User ID=sa;Password=x;" % (port or self.sql_port, catalog))

    def run(self, config=None):
        if config is None:
            config = "DBCONFIG|#|%s\nHISTORYDBCONFIG|#|%s\nFTPIP|#|127.0.0.1:%d\nFTPUSER|#|pharmacy\nFTPPASSWORD|#|%s\nWEBSERVICEURL|#|http://127.0.0.1:%d/GARLADORWebService.asmx\n" % (
                self.connection("Pharmacy"), self.connection("MySecureAdminDB"), self.ftp_port, encode("ftp secret"), self.soap_port)
        if config != "":
            (self.dir / CONFIG).write_text(config)
        return subprocess.run(["mono", EXE], cwd=self.dir, env=self.env, stdin=subprocess.DEVNULL, capture_output=True,
                              text=True, timeout=120).stdout

    def errors(self):
        path = self.dir / ERRORLOG
        return path.read_text() if path.exists() else ""


@pytest.fixture
def pharmacy(tmp_path):
    p = Pharmacy(tmp_path)
    yield p
    for process in p.processes:
        process.kill()
        process.wait()
