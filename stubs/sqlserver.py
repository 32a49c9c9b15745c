#!/usr/bin/env python3
"""Stand-in for SQL Server, for MainForm's System.Data.SqlClient connection: answers only the parts of
its protocol (TDS) that this code uses (prelogin without encryption, login, begin / commit / rollback
and SQL batches) and runs the batches against the SQLite file named by STUB_SQL_DB, inside the
transaction. Credentials are not checked.  Start: STUB_SQL_DB=FILE python3 stubs/sqlserver.py PORT"""
import socketserver
import struct
import sys

import sqlrun


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def after_headers(body):
    """A batch's or transaction request's body without its ALL_HEADERS."""
    return body[struct.unpack('<I', body[:4])[0]:]


def done(status=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0, 0)


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        """One message: its type and its body, joined from its packets; None when the client is gone."""
        body = b''
        while True:
            header = self.read(8)
            if header is None:
                return None
            kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            body += self.read(length - 8) or b''
            if status & 0x01:
                return kind, body

    def read(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, body):
        self.request.sendall(struct.pack('>BBHHBB', 0x04, 0x01, len(body) + 8, 0, 1, 0) + body)

    def handle(self):
        conn = sqlrun.connect()
        descriptor = b'\x08' + struct.pack('<Q', 1)
        while True:
            message = self.receive()
            if message is None:
                return
            kind, body = message
            if kind == 0x12:  # prelogin: version, encryption not supported, instance, thread id, MARS
                options = [(0, b'\x0f\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
                offset, heads, data = len(options) * 5 + 1, b'', b''
                for option, value in options:
                    heads += struct.pack('>BHH', option, offset + len(data), len(value))
                    data += value
                self.send(heads + b'\xff' + data)
            elif kind == 0x10:  # login
                self.send(token(0xad, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x00\x00\x00\x01') + done())
            elif kind == 0x0e:  # transaction manager request
                request = struct.unpack('<H', after_headers(body)[:2])[0]
                if request == 5:
                    conn.execute('BEGIN')
                    change = b'\x08' + descriptor + b'\x00'
                else:
                    conn.execute('COMMIT' if request == 7 else 'ROLLBACK')
                    change = (b'\x09' if request == 7 else b'\x0a') + b'\x00' + descriptor
                self.send(token(0xe3, change) + done())
            elif kind == 0x01:  # SQL batch
                text = after_headers(body).decode('utf-16-le')
                try:
                    sqlrun.run(conn, text)
                    self.send(done())
                except Exception as error:
                    message = str(error)
                    self.send(token(0xaa, struct.pack('<IBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le')
                                    + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<I', 1)) + done(0x0002))


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Session).serve_forever()
