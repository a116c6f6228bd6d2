#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, so that the program runs here; not the real server.

A TDS 7.4 server on 127.0.0.1 for the managed System.Data.SqlClient, with no TLS and no password
check. It takes SQL batches, turns the T-SQL that the program sends into SQLite and runs it on
DATA/<Initial Catalog>.db. It knows one stored procedure, RXP_BackupDatabase_Mannual.

    sqlserver.py PORT DATA [CATALOG FILE]...

loads each T-SQL FILE into CATALOG first (GO splits batches, USE switches the catalog).
"""
import datetime, os, re, socketserver, sqlite3, struct, sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def translate(sql):
    sql = re.sub(r"(?is)^\s*select\s+top\s+(\d+)\s+(.*?);?\s*$", r"select \2 limit \1", sql)
    sql = re.sub(r"(?i)\bisnull\s*\(", "ifnull(", sql)
    return re.sub(r"(?i)\bgetdate\s*\(\s*\)", "datetime('now','localtime')", sql)


def load(data, catalog, path):
    with open(path, encoding="utf-8") as f:
        batches = re.split(r"(?im)^\s*go\s*$", f.read())
    for batch in batches:
        use = re.match(r"(?is)\s*use\s+(\w+)\s*;?\s*$", batch)
        if use:
            catalog = use.group(1)
        elif batch.strip() and not re.match(r"(?is)\s*create\s+database\b", batch):
            with sqlite3.connect(os.path.join(data, catalog + ".db")) as db:
                db.executescript(translate(batch))


def backup_database(handler):
    """A full backup of the catalog, written at folder + "\\" + file name as the Windows server
    joins them; answers folder, file name and Iscopy."""
    folder = os.path.join(handler.server.data, "backup")
    os.makedirs(folder, exist_ok=True)
    name = "%s_%s.bak" % (handler.catalog, datetime.datetime.now().strftime("%Y%m%d%H%M%S%f"))
    target = sqlite3.connect(folder + "\\" + name)
    handler.db.backup(target)
    target.close()
    return ["BackupPath", "BackupFile", "Iscopy"], [(folder, name, "1")]


PROCEDURES = {"rxp_backupdatabase_mannual": backup_database}


def b_varchar(text):
    return struct.pack("<B", len(text)) + text.encode("utf-16-le")


def done(status, count=0, command=0):
    return struct.pack("<BHHQ", 0xFD, status, command, count)


def error(message, number=50000):
    body = struct.pack("<iBB", number, 1, 16) + struct.pack("<H", len(message)) + message.encode("utf-16-le")
    body += b_varchar("sqlserver-stub") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body + done(0x02)


def result(names, rows):
    out = struct.pack("<BH", 0x81, len(names))
    for name in names:
        out += struct.pack("<IHBH", 0, 0x0001, 0xE7, 8000) + COLLATION + b_varchar(name)
    for row in rows:
        out += b"\xD1"
        for value in row:
            if value is None:
                out += b"\xFF\xFF"
            else:
                text = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(text)) + text
    return out + done(0x10, len(rows), 0xC1)


def prelogin():
    options = [(0, struct.pack(">IH", 0x10000000, 0)), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
    offset, head, body = 5 * len(options) + 1, b"", b""
    for token, value in options:
        head += struct.pack(">BHH", token, offset + len(body), len(value))
        body += value
    return head + b"\xFF" + body


class Handler(socketserver.BaseRequestHandler):
    db = None

    def receive(self):
        kind, payload = None, b""
        while True:
            header = self.exactly(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            payload += self.exactly(length - 8) or b""
            if status & 0x01:
                return kind, payload

    def exactly(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            last = 0x01 if number == len(chunks) else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, last, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def login(self, payload):
        offset, length = struct.unpack("<HH", payload[68:72])
        self.catalog = payload[offset:offset + 2 * length].decode("utf-16-le") or "master"
        path = os.path.join(self.server.data, self.catalog + ".db")
        if not os.path.exists(path):
            return error('Cannot open database "%s" requested by the login.' % self.catalog, 4060)
        self.db = sqlite3.connect(path, isolation_level=None)
        body = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([16, 0, 0, 0])
        return struct.pack("<BH", 0xAD, len(body)) + body + done(0)

    def batch(self, payload):
        sql = payload[struct.unpack("<I", payload[:4])[0]:].decode("utf-16-le").strip()
        try:
            if re.fullmatch(r"\w+", sql):
                if sql.lower() not in PROCEDURES:
                    return error("Could not find stored procedure '%s'." % sql, 2812)
                return result(*PROCEDURES[sql.lower()](self))
            cursor = self.db.execute(translate(sql))
            if cursor.description:
                return result([column[0] for column in cursor.description], cursor.fetchall())
            return done(0x10, max(cursor.rowcount, 0))
        except Exception as failure:
            return error(str(failure))

    def handle(self):
        while True:
            kind, payload = self.receive()
            if kind == 0x12:
                self.send(prelogin())
            elif kind == 0x10:
                self.send(self.login(payload))
            elif kind == 0x01:
                self.send(self.batch(payload))
            elif kind == 0x06:
                self.send(done(0x20))
            else:
                break
        if self.db:
            self.db.close()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    port, data = int(sys.argv[1]), sys.argv[2]
    os.makedirs(data, exist_ok=True)
    for i in range(3, len(sys.argv) - 1, 2):
        load(data, sys.argv[i], sys.argv[i + 1])
    server = Server(("127.0.0.1", port), Handler)
    server.data = data
    print("SQL Server stand-in on 127.0.0.1:%d, data in %s" % (port, data), flush=True)
    server.serve_forever()
