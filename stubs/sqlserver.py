#!/usr/bin/env python3
"""Stand-in for SQL Server, for tests and the example only (not part of the library).

A small TDS server on 127.0.0.1:11433 that lets System.Data.SqlClient connect without
encryption and answers RPC calls of the three stored procedures the library calls, from
in-memory tables: usp_SearchKey_Add and usp_AudioBooksLog_Add store the row they are sent and
return 1; usp_SoundSource_List returns the SoundSource rows (read from ../schema.sql) whose
Status equals @Status, ordered by DisplayOrder. Any other call gets a SQL error.
"""
import datetime
import os
import re
import socketserver
import struct
import threading

PORT = 11433
SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "schema.sql")
# Chinese_PRC_CI_AS: LCID 0x0804 (code page 936), ignore case, kana and width.
COLLATION = bytes([0x04, 0x08, 0xD0, 0x00, 0x00])
PACKET_SIZE = 4096
LOCK = threading.Lock()
TABLES = {"SearchKey": [], "AudioBooksLog": []}


def load_sound_sources():
    """The SoundSource rows of the schema's INSERT statements, numbered as IDENTITY would."""
    rows = []
    text = open(SCHEMA, encoding="utf-8").read()
    for cols, vals in re.findall(r"INSERT INTO SoundSource \(([^)]*)\) VALUES \((.*)\);", text):
        values = [int(v) if v.isdigit() else s.replace("''", "'")
                  for s, v in re.findall(r"N?'((?:[^']|'')*)'|(\d+)", vals)]
        row = dict(zip([c.strip() for c in cols.split(",")], values))
        row.update(ID=len(rows) + 1, AddTime=datetime.datetime.now())
        rows.append(row)
    return rows


SOUND_SOURCES = load_sound_sources()
SOURCE_COLUMNS = [("ID", "int"), ("DisplayName", "str"), ("InternalName", "str"), ("Status", "int"),
                  ("Remark", "str"), ("DisplayOrder", "int"), ("AddTime", "datetime"),
                  ("assemblyName", "str"), ("nameSpace", "str"), ("className", "str")]


def b_varchar(s):
    data = s.encode("utf-16-le")
    return bytes([len(s)]) + data


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count=0):
    return bytes([kind]) + struct.pack("<HHQ", status, 0, count)


def error(message, proc=""):
    body = struct.pack("<iBB", 2812, 1, 16) + us_varchar(message) + b_varchar("stubs") + b_varchar(proc) + struct.pack("<i", 1)
    return token(0xAA, body)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")

    def value(self):
        """One parameter value after its TYPE_INFO."""
        kind = self.unpack("B")
        if kind in (0x26, 0x68, 0x6D, 0x6E, 0x6F):  # INTN, BITN, FLTN, MONEYN, DATETIMN
            self.unpack("B")
            size = self.unpack("B")
            raw = self.take(size)
            if size == 0:
                return None
            if kind == 0x26:
                return int.from_bytes(raw, "little", signed=True)
            if kind == 0x68:
                return raw != b"\0"
            return raw
        if kind in (0xE7, 0xA7, 0xEF, 0xAF, 0xA5, 0xAD):  # (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
            maxlen = self.unpack("H")
            if kind not in (0xA5, 0xAD):
                self.take(5)
            if maxlen == 0xFFFF:
                total = self.unpack("Q")
                if total == 0xFFFFFFFFFFFFFFFF:
                    return None
                raw = b""
                while True:
                    size = self.unpack("I")
                    if size == 0:
                        break
                    raw += self.take(size)
            else:
                size = self.unpack("H")
                if size == 0xFFFF:
                    return None
                raw = self.take(size)
            if kind in (0xE7, 0xEF):
                return raw.decode("utf-16-le")
            if kind in (0xA7, 0xAF):
                return raw.decode("gbk")
            return raw
        raise ValueError("parameter type 0x%02X is not supported" % kind)


def parse_rpc(data):
    r = Reader(data)
    r.take(r.unpack("I") - 4)  # ALL_HEADERS
    name_len = r.unpack("H")
    if name_len == 0xFFFF:
        name = "proc#%d" % r.unpack("H")
    else:
        name = r.text(name_len)
    r.unpack("H")  # option flags
    params = {}
    while r.pos < len(data):
        pname = r.text(r.unpack("B"))
        r.unpack("B")  # status flags
        params[pname.lstrip("@")] = r.value()
    return name, params


def store(table, row):
    with LOCK:
        TABLES[table].append(row)
    print("stored in %s: %s" % (table, ", ".join("%s=%r" % kv for kv in row.items())), flush=True)
    return token_return(1) + done(0xFE, 0x10, 1)


def token_return(value):
    return bytes([0x79]) + struct.pack("<i", value)


def column_meta(name, kind):
    if kind == "int":
        info = bytes([0x26, 4])
    elif kind == "datetime":
        info = bytes([0x6F, 8])
    else:
        info = bytes([0xE7]) + struct.pack("<H", 8000) + COLLATION
    return struct.pack("<IH", 0, 0x0001) + info + b_varchar(name)


def column_value(value, kind):
    if value is None:
        return b"\x00" if kind != "str" else b"\xFF\xFF"
    if kind == "int":
        return bytes([4]) + struct.pack("<i", value)
    if kind == "datetime":
        delta = value - datetime.datetime(1900, 1, 1)
        ticks = (delta.seconds * 1000 + delta.microseconds // 1000) * 300 // 1000
        return bytes([8]) + struct.pack("<iI", delta.days, ticks)
    data = value.encode("utf-16-le")
    return struct.pack("<H", len(data)) + data


def list_sources(status):
    rows = sorted((r for r in SOUND_SOURCES if r["Status"] == status), key=lambda r: r["DisplayOrder"])
    out = bytes([0x81]) + struct.pack("<H", len(SOURCE_COLUMNS))
    out += b"".join(column_meta(n, k) for n, k in SOURCE_COLUMNS)
    for row in rows:
        out += bytes([0xD1]) + b"".join(column_value(row.get(n), k) for n, k in SOURCE_COLUMNS)
    print("usp_SoundSource_List: Status=%r, %d rows" % (status, len(rows)), flush=True)
    return out + done(0xFF, 0x11, len(rows)) + token_return(0) + done(0xFE, 0x00)


def answer_rpc(data):
    try:
        name, p = parse_rpc(data)
    except Exception as e:  # an RPC this stand-in cannot read
        return error("stand-in could not read the call: %s" % e) + done(0xFE, 0x02)
    now = datetime.datetime.now()
    if name == "usp_SearchKey_Add":
        return store("SearchKey", dict(Keyword=p.get("Keyword"), SearchOrder=p.get("SearchOrder"), IP=p.get("IP"), AddTime=now.isoformat(" ", "seconds")))
    if name == "usp_AudioBooksLog_Add":
        fields = ["ID", "Title", "CoverUrl", "DetailUrl", "PlayUrl", "Author", "Announcer", "Status", "Categroy", "Summary", "DataSource", "Type", "IP"]
        row = {f: p.get(f) for f in fields}
        row["AddTime"] = now.isoformat(" ", "seconds")
        return store("AudioBooksLog", row)
    if name == "usp_SoundSource_List":
        return list_sources(p.get("Status"))
    return error("Could not find stored procedure '%s'." % name, name) + done(0xFE, 0x02)


def login_answer():
    env_db = token(0xE3, bytes([1]) + b_varchar("Ting") + b_varchar("master"))
    env_collation = token(0xE3, bytes([7, 5]) + COLLATION + bytes([0]))
    env_packet = token(0xE3, bytes([4]) + b_varchar(str(PACKET_SIZE)) + b_varchar(str(PACKET_SIZE)))
    ack = token(0xAD, bytes([1]) + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("stubs") + bytes([11, 0, 0, 0]))
    return env_db + env_collation + env_packet + ack + done(0xFD, 0x00)


def prelogin_answer():
    options = [(0x00, bytes([11, 0, 0, 0, 0, 0])), (0x01, bytes([2])), (0x02, bytes([0])), (0x03, b""), (0x04, bytes([0]))]
    offset = len(options) * 5 + 1
    head, body = b"", b""
    for kind, value in options:
        head += struct.pack(">BHH", kind, offset + len(body), len(value))
        body += value
    return head + b"\xFF" + body


class Handler(socketserver.BaseRequestHandler):
    def read_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def read_message(self):
        kind, payload = None, b""
        while True:
            header = self.read_exact(8)
            kind = kind if kind is not None else header[0]
            length = struct.unpack(">H", header[2:4])[0]
            payload += self.read_exact(length - 8)
            if header[1] & 0x01:
                return kind, payload

    def send(self, data):
        size = PACKET_SIZE - 8
        chunks = [data[i:i + size] for i in range(0, len(data), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            header = struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 0, (i + 1) % 256, 0)
            self.request.sendall(header + chunk)

    def handle(self):
        try:
            while True:
                kind, payload = self.read_message()
                if kind == 0x12:
                    self.send(prelogin_answer())
                elif kind == 0x10:
                    self.send(login_answer())
                elif kind == 0x03:
                    self.send(answer_rpc(payload))
                elif kind == 0x06:
                    self.send(done(0xFD, 0x20))
                else:
                    self.send(error("This stand-in answers only the three stored procedures.") + done(0xFD, 0x02))
        except (EOFError, ConnectionError):
            pass


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with Server(("127.0.0.1", PORT), Handler) as server:
        print("SQL Server stand-in on 127.0.0.1:%d, %d sound sources" % (PORT, len(SOUND_SOURCES)), flush=True)
        server.serve_forever()
