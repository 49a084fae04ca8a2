# Stand-in for the website's service (minelia.example and downloads.example, which setup.sh maps to
# this machine): one HTTPS server on port 443 that serves the files under ROOT by their path, for
# both hosts, with single byte ranges ("Range: bytes=N-" or "bytes=N-M") as the content cache asks
# for them. It writes ROOT/software/minelia/library/state.json in LibraryService's schema at start;
# --maintenance puts the service under maintenance; --rate sends the archives (.zip) at most N bytes a second, in
# 64-byte pieces, so a download can be cancelled midway. Usage: serve.py ROOT [--maintenance] [--port N] [--rate N]
import http.server, json, os, re, ssl, sys, time

root = os.path.abspath(sys.argv[1])
option = lambda name, default: int(sys.argv[sys.argv.index(name) + 1]) if name in sys.argv else default
port, rate = option('--port', 443), option('--rate', 0)
state = os.path.join(root, 'software/minelia/library/state.json')
os.makedirs(os.path.dirname(state), exist_ok=True)
json.dump({'schema': 'minelia-client-state-v1', 'maintenance': '--maintenance' in sys.argv, 'version': '0.5.0', 'downloadPage': 'https://minelia.example/installer/'}, open(state, 'w'))

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.normpath(os.path.join(root, self.path.split('?')[0].lstrip('/')))
        if not path.startswith(root + os.sep) or not os.path.isfile(path):
            return self.send_error(404)
        data = open(path, 'rb').read()
        start, end, status = 0, len(data) - 1, 200
        match = re.fullmatch(r'bytes=(\d+)-(\d*)', self.headers.get('Range', ''))
        if match:
            start, status = int(match.group(1)), 206
            end = min(end, int(match.group(2))) if match.group(2) else end
            if start > end:
                return self.send_error(416)
        self.send_response(status)
        self.send_header('Content-Length', str(end - start + 1))
        if status == 206:
            self.send_header('Content-Range', 'bytes %d-%d/%d' % (start, end, len(data)))
        self.end_headers()
        for piece in range(start, end + 1, 64):
            self.wfile.write(data[piece:min(piece + 64, end + 1)])
            self.wfile.flush()
            time.sleep(64 / rate if rate and path.endswith('.zip') else 0)

server = http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain('/etc/minelia-stand-in/server.pem', '/etc/minelia-stand-in/server.key')
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
