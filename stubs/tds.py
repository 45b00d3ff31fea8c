#!/usr/bin/env python3
# Stand-in for SQL Server: speaks TDS 7.4 to System.Data.SqlClient (login without encryption,
# SQL batches, sp_executesql RPCs with int, datetime and nvarchar parameters) and runs the
# statements on SQLite, rewriting the T-SQL forms that the plug-in's SQL and reports use.
# Usage: tds.py PORT DBFILE   (a new DBFILE is filled from host.sql beside this file)
import datetime, os, re, socketserver, sqlite3, struct, sys

EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = b'\x09\x04\xd0\x00\x34'
sqlite3.register_converter('datetime', lambda b: datetime.datetime.fromisoformat(b.decode()))


def ucs(s):
    return s.encode('utf-16-le')


def bvarchar(s):
    return bytes([len(s)]) + ucs(s)


def closing(sql, i):
    """Index of the parenthesis that closes the one opened before position i."""
    depth = 1
    while depth:
        depth += {'(': 1, ')': -1}.get(sql[i], 0)
        i += 1
    return i - 1


def sqldate(text):
    for f in ('%Y-%m-%d %H:%M:%S', '%Y-%m-%d', '%m/%d/%Y %H:%M:%S', '%m/%d/%Y', '%d-%m-%Y'):
        try:
            return str(datetime.datetime.strptime(text, f))
        except ValueError:
            pass
    return text


def rewrite(sql):
    sql = sql.strip().rstrip(';')
    m = re.search(r'(?i)\bdatediff\(\s*dd\s*,', sql)
    while m:
        end = closing(sql, m.end())
        a, b = sql[m.end():end].split(',', 1)
        sql = '%s(julianday(date(%s)) - julianday(date(%s)))%s' % (sql[:m.start()], b, a, sql[end + 1:])
        m = re.search(r'(?i)\bdatediff\(\s*dd\s*,', sql)
    sql = re.sub(r'(?i)\bgetdate\(\)', "datetime('now','localtime')", sql)
    sql = re.sub(r"(?i)\bbetween\s+'([^']*)'\s+and\s+'([^']*)'",
                 lambda m: "between '%s' and '%s'" % (sqldate(m.group(1)), sqldate(m.group(2))), sql)
    sql = re.sub(r"(?<=')\s*\+|\+\s*(?=')", '||', sql)
    m = re.match(r'(?is)select\s+top\s+(\d+)\s', sql)
    if m:
        sql = 'select ' + sql[m.end():] + ' limit ' + m.group(1)
    return sql


def scoped(db, sql):
    """T-SQL resolves a bare column in a join's ON clause against the tables joined so far; SQLite against all."""
    pieces = re.split(r'(?i)(?=\bjoin\s|\bwhere\s|\bgroup\s+by\b|\border\s+by\b)', sql)
    tables = re.findall(r'(?i)\b(?:from|join)\s+(\w+)', sql)
    cols = {t: {r[1].lower() for r in db.execute('pragma table_info(%s)' % t)} for t in tables}
    seen = re.findall(r'(?i)\bfrom\s+(\w+)', pieces[0])

    def qualify(m):
        owners = [t for t in seen if m.group(1).lower() in cols[t]]
        many = len([t for t in tables if m.group(1).lower() in cols[t]]) > 1
        return owners[0] + '.' + m.group(1) if many and len(owners) == 1 else m.group(1)
    for k, piece in enumerate(pieces):
        m = re.match(r'(?is)join\s+(\w+)\s+on\b', piece)
        if m:
            seen.append(m.group(1))
            pieces[k] = piece[:m.end()] + re.sub(r'(?<![.\w])(\w+)(?![\w.(])', qualify, piece[m.end():])
    return ''.join(pieces)


def execute(db, sql, params):
    """Runs one statement; returns (description, rows), or (None, rows changed) for one without rows."""
    sql = sql.strip()
    m = re.match(r'(?is)if\s+not\s+exists\s*\(', sql)
    if m:
        end = closing(sql, m.end())
        if execute(db, sql[m.end():end], params)[1]:
            return None, 0
        sql = sql[end + 1:]
    cur = db.execute(scoped(db, rewrite(sql)), params)
    return (cur.description, cur.fetchall()) if cur.description else (None, max(cur.rowcount, 0))


def column(values):
    """TYPE_INFO of a result column and an encoder for its values, from the first non-null value."""
    v = next((v for v in values if v is not None), '')
    if isinstance(v, int):
        return b'\x26\x04', lambda x: b'\x04' + struct.pack('<i', x)
    if isinstance(v, float):
        return b'\x6d\x08', lambda x: b'\x08' + struct.pack('<d', x)
    if isinstance(v, datetime.datetime):
        def enc(x):
            d = x - EPOCH
            return b'\x08' + struct.pack('<iI', d.days, round((d.seconds + d.microseconds / 1e6) * 300))
        return b'\x6f\x08', enc
    return b'\xe7\x40\x1f' + COLLATION, lambda x: struct.pack('<H', len(ucs(str(x)))) + ucs(str(x))


def results(desc, rows):
    cols = [column([r[i] for r in rows]) for i in range(len(desc))]
    out = b'\x81' + struct.pack('<H', len(desc))
    for (ti, _), d in zip(cols, desc):
        out += struct.pack('<IH', 0, 0x09) + ti + bvarchar(d[0] or '')
    for r in rows:
        out += b'\xd1'
        for (ti, enc), v in zip(cols, r):
            out += (b'\x00' if ti[0] != 0xe7 else b'\xff\xff') if v is None else enc(v)
    return out + done(0x10, len(rows))


def done(status, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0xc1, count)


def error(message):
    text = struct.pack('<iBB', 50000, 1, 16)
    text += struct.pack('<H', len(message)) + ucs(message) + bvarchar('tds') + bvarchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(text)) + text + done(0x02)


def value(data, i):
    """Reads one RPC parameter's TYPE_INFO and value at i; returns (value, next index)."""
    t = data[i]
    if t in (0x26, 0x6d, 0x6f, 0x68):
        n = data[i + 2]
        raw, i = data[i + 3:i + 3 + n], i + 3 + n
        if not n:
            return None, i
        if t == 0x6f:
            days, ticks = struct.unpack('<iI', raw)
            return str(EPOCH + datetime.timedelta(days=days, seconds=ticks / 300)), i
        return (struct.unpack('<d', raw)[0] if t == 0x6d else int.from_bytes(raw, 'little', signed=True)), i
    if t in (0xe7, 0xef):
        n = struct.unpack('<H', data[i + 8:i + 10])[0]
        return (None if n == 0xffff else data[i + 10:i + 10 + n].decode('utf-16-le')), i + 10 + (n % 0xffff)
    raise ValueError('parameter type 0x%02x is not supported' % t)


def rpc(data):
    i = struct.unpack('<I', data[:4])[0]
    if struct.unpack('<H', data[i:i + 2])[0] != 0xffff:
        raise ValueError('only sp_executesql is supported')
    i += 6
    args = []
    while i < len(data):
        name = data[i + 1:i + 1 + 2 * data[i]].decode('utf-16-le')
        v, i = value(data, i + 2 + 2 * data[i])
        args.append((name[1:], v))
    return args[0][1], dict(args[2:])


class Handler(socketserver.BaseRequestHandler):
    def read(self):
        data, last = b'', False
        while not last:
            head = self.recv(8)
            if len(head) < 8:
                return None, None
            body = self.recv(struct.unpack('>H', head[2:4])[0] - 8)
            data, last = data + body, head[1] & 1
        return head[0], data

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return buf
            buf += chunk
        return buf

    def send(self, payload, kind=4):
        for k in range(0, max(len(payload), 1), 4088):
            part = payload[k:k + 4088]
            last = 1 if k + 4088 >= len(payload) else 0
            self.request.sendall(struct.pack('>BBHHBB', kind, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        db = sqlite3.connect(self.server.dbfile, detect_types=sqlite3.PARSE_DECLTYPES, isolation_level=None)
        while True:
            kind, data = self.read()
            if kind is None:
                break
            if kind == 0x12:
                opts = [(0, b'\x0f\x00\x07\xd0\x00\x00'), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
                head, body, off = b'', b'', 5 * len(opts) + 1
                for token, v in opts:
                    head += struct.pack('>BHH', token, off + len(body), len(v))
                    body += v
                self.send(head + b'\xff' + body)
            elif kind == 0x10:
                ack = b'\x01\x74\x00\x00\x04' + bvarchar('tds') + b'\x0f\x00\x07\xd0'
                env = [b'\x01' + bvarchar('umbraco') + bvarchar('master'), b'\x07\x05' + COLLATION + b'\x00',
                       b'\x04' + bvarchar('4096') + bvarchar('4096')]
                env = b''.join(b'\xe3' + struct.pack('<H', len(e)) + e for e in env)
                self.send(b'\xad' + struct.pack('<H', len(ack)) + ack + env + done(0))
            elif kind == 0x06:
                self.send(done(0x20))
            elif kind in (0x01, 0x03):
                try:
                    if kind == 0x01:
                        sql, params = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le'), {}
                    else:
                        sql, params = rpc(data)
                    desc, rows = execute(db, sql, params)
                    self.send(results(desc, rows) if desc else done(0x10, rows))
                except Exception as e:
                    self.send(error(str(e)))
        db.close()


def main():
    port, dbfile = int(sys.argv[1]), sys.argv[2]
    if not os.path.exists(dbfile):
        db = sqlite3.connect(dbfile)
        db.executescript(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'host.sql')).read())
        db.commit()
        db.close()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler)
    server.daemon_threads = True
    server.dbfile = dbfile
    print('SQL Server stand-in on 127.0.0.1,%d, database %s' % (port, dbfile), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
