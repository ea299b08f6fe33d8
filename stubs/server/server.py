#!/usr/bin/env python3
# Stand-in for the update, notice and feedback servers (HTTPS on 127.0.0.1): serves update.json made
# from the setup file, the setup itself, the current notice from the data folder, and stores
# feedback reports PUT to /api/feedback/<id>.json in the data folder.
import hashlib, json, os, re, ssl, struct, sys, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.realpath(__file__))))
RUN = os.path.join(ROOT, '.run')
PORT = int(os.environ.get('ALROZO_SERVER_PORT') or 8443)
DATA = os.environ.get('ALROZO_SERVER_DATA') or os.path.join(RUN, 'server')
SETUP = os.environ.get('ALROZO_SETUP_FILE') or os.path.join(ROOT, 'AlroZoSetup/bin/Debug/net48/AlroZoSetup.exe')


def pe_version(b):
    """FileVersion (a.b.c) from the VS_FIXEDFILEINFO in the .rsrc section of a PE file, else None."""
    try:
        pe = struct.unpack_from('<I', b, 0x3c)[0]
        if b[pe:pe + 4] != b'PE\0\0':
            return None
        n, opt = struct.unpack_from('<H12xH', b, pe + 6)
        for i in range(n):
            s = pe + 24 + opt + 40 * i
            if b[s:s + 8].rstrip(b'\0') == b'.rsrc':
                size, ptr = struct.unpack_from('<II', b, s + 16)
                at = b.find(b'\xbd\x04\xef\xfe', ptr, ptr + size)
                if at >= 0:
                    ms, ls = struct.unpack_from('<II', b, at + 8)
                    return '%d.%d.%d' % (ms >> 16, ms & 0xffff, ls >> 16)
    except struct.error:
        pass
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def reply(self, code, body=b'', ctype='application/json; charset=utf-8'):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split('?')[0]
        if path == '/update.json':
            if not os.path.isfile(SETUP):
                return self.reply(404)
            with open(SETUP, 'rb') as f:
                b = f.read()
            version = os.environ.get('ALROZO_OFFER_VERSION') or pe_version(b)
            if not version:
                return self.reply(500, b'"setup file has no version"')
            notes = os.path.join(DATA, 'update-notes.txt')
            m = {'version': version,
                 'url': 'https://%s/files/AlroZoSetup.exe' % (self.headers.get('Host') or '127.0.0.1:%d' % PORT),
                 'sha256': hashlib.sha256(b).hexdigest(), 'size': len(b),
                 'date': time.strftime('%Y-%m-%d', time.localtime(os.path.getmtime(SETUP))),
                 'notes': open(notes, encoding='utf-8').read() if os.path.isfile(notes) else ''}
            return self.reply(200, json.dumps(m, ensure_ascii=False).encode('utf-8'))
        if path == '/files/AlroZoSetup.exe' and os.path.isfile(SETUP):
            with open(SETUP, 'rb') as f:
                return self.reply(200, f.read(), 'application/octet-stream')
        if path == '/notice.json':
            # 没有公告时回 null
            f = os.path.join(DATA, 'notice.json')
            return self.reply(200, open(f, 'rb').read() if os.path.isfile(f) else b'null')
        self.reply(404)

    def do_PUT(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        m = re.fullmatch(r'/api/feedback/([A-Za-z0-9_-]+)\.json', self.path)
        if not m:
            return self.reply(404)
        folder = os.path.join(DATA, 'feedback')
        os.makedirs(folder, exist_ok=True)
        f = os.path.join(folder, m.group(1) + '.json')
        code = 200 if os.path.exists(f) else 201
        with open(f, 'wb') as out:
            out.write(body)
        self.reply(code)


if __name__ == '__main__':
    os.makedirs(DATA, exist_ok=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(RUN, 'stub-cert.pem'), os.path.join(RUN, 'stub-key.pem'))
    httpd = ThreadingHTTPServer(('127.0.0.1', PORT), Handler)
    # 握手放到各自的请求线程里做，慢客户端不会挡住 accept
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True, do_handshake_on_connect=False)
    print('serving https://127.0.0.1:%d/' % PORT, flush=True)
    httpd.serve_forever()
