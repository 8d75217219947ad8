#!/usr/bin/env python3
"""Stand-in for the GalreLix website (sign-in, Premium, downloads) and the VPN server's API, so the
client can run and be tested on this machine: one signed-in account, everything in memory, on
127.0.0.1. Premium is a billing answer: the account starts without it, and only a test's own call,
POST /test/premium, turns it on. Prints its port, then serves. Usage: portal.py [port]"""
import base64, hashlib, http.cookies, http.server, json, os, re, secrets, sys, time, urllib.parse

LEASE_SECONDS = int(os.environ.get('LEASE_SECONDS', 900))
RENEWABLE_SECONDS = int(os.environ.get('RENEWABLE_SECONDS', 3600))
VERSION = os.environ.get('UPDATE_VERSION', '1.1.0')
INSTALLER_NAME = f'GalreLixVpnSetup-{VERSION}.msi'
INSTALLER = f'GalreLix VPN {VERSION} installer\n'.encode() * 100
SHA256 = hashlib.sha256(INSTALLER).hexdigest()
if os.environ.get('UPDATE_TAMPERED'):
    INSTALLER += b'tampered'
SERVER_KEY = base64.b64encode(secrets.token_bytes(32)).decode()
premium = False
grants, sessions, leases = set(), {}, {}  # leases by revocation token


def log(*words):
    if os.environ.get('STUBS_LOG'):
        with open(os.environ['STUBS_LOG'], 'a') as f:
            f.write(' '.join(['portal', *words]) + '\n')


def now_ms():
    return int(time.time() * 1000)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # answers Expect: 100-continue and keeps connections open

    def answer(self, code, body=None, content_type='application/json', headers=()):
        data = json.dumps(body).encode() if isinstance(body, dict) else body or b''
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        if self.headers.get('Transfer-Encoding', '').lower() == 'chunked':
            data = b''
            while size := int(self.rfile.readline().split(b';')[0], 16):
                data += self.rfile.read(size)
                self.rfile.readline()
            while self.rfile.readline().strip():  # trailers
                pass
        else:
            data = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            body = json.loads(data)
            return body if isinstance(body, dict) else {}
        except ValueError:
            return {}

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if url.path == '/vpn/authorize':
            redirect = query.get('redirect_uri', '')
            if not re.fullmatch(r'http://127\.0\.0\.1:\d+/[^?#]*', redirect):
                return self.answer(400)
            if premium:
                grant = secrets.token_urlsafe(32)
                grants.add(grant)
                log('grant issued')
                result = {'grant': grant}
            else:
                log('grant refused')
                result = {'error': 'premium_required'}
            location = redirect + '?' + urllib.parse.urlencode({**result, 'state': query.get('state', '')})
            self.answer(302, headers=[('Location', location)])
        elif url.path == '/api/updates/windows':
            installer_url = f'http://{self.headers["Host"]}/downloads/{INSTALLER_NAME}'
            self.answer(200, {'version': VERSION, 'installerUrl': installer_url, 'sha256': SHA256})
        elif url.path == f'/downloads/{INSTALLER_NAME}':
            log('download', INSTALLER_NAME)
            self.answer(200, INSTALLER, 'application/octet-stream')
        else:
            self.answer(404)

    def do_POST(self):
        global premium
        body = self.read_json()
        if self.path == '/test/premium':
            premium = True
            self.answer(204)
        elif self.path == '/api/auth/grant':
            if body.get('grant') not in grants:
                return self.answer(403)
            grants.discard(body['grant'])
            session, csrf = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
            sessions[session] = csrf
            self.answer(200, {'authorized': True, 'csrfToken': csrf},
                        headers=[('Set-Cookie', f'session={session}; Path=/; HttpOnly')])
        elif self.path == '/api/vpn/lease':
            cookie = http.cookies.SimpleCookie(self.headers.get('Cookie', '')).get('session')
            csrf = sessions.get(cookie.value) if cookie else None
            if not csrf or self.headers.get('x-csrf-token') != csrf:
                return self.answer(403)
            try:
                valid_key = len(base64.b64decode(body.get('publicKey', ''), validate=True)) == 32
            except (ValueError, TypeError):
                valid_key = False
            if not valid_key:
                return self.answer(400)
            now = now_ms()
            lease = {'endpoint': '127.0.0.1:51820', 'serverPublicKey': SERVER_KEY,
                     'expiresAt': now + LEASE_SECONDS * 1000, 'renewableUntil': now + RENEWABLE_SECONDS * 1000,
                     'renewalToken': secrets.token_urlsafe(32), 'revocationToken': secrets.token_urlsafe(32),
                     'publicKey': body['publicKey']}
            leases[lease['revocationToken']] = lease
            log('lease issued', lease['publicKey'])
            self.answer(200, {'lease': {k: v for k, v in lease.items() if k != 'publicKey'}})
        elif self.path == '/api/vpn/lease/renew':
            lease = next((l for l in leases.values() if l['renewalToken'] == body.get('renewalToken')), None)
            now = now_ms()
            if not lease or now >= lease['renewableUntil']:
                return self.answer(403)
            lease['expiresAt'] = min(now + LEASE_SECONDS * 1000, lease['renewableUntil'])
            lease['renewalToken'] = secrets.token_urlsafe(32)
            log('lease renewed', lease['publicKey'])
            self.answer(200, {'renewal': {k: lease[k] for k in ('expiresAt', 'renewableUntil', 'renewalToken')}})
        elif self.path == '/api/vpn/lease/revoke':
            lease = leases.pop(body.get('revocationToken'), None)
            if not lease:
                return self.answer(404)
            log('lease revoked', lease['publicKey'])
            self.answer(204)
        else:
            self.answer(404)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
