#!/usr/bin/env python3
# Stand-in for the two HTTPS servers the program calls, which can't be had here:
#  - https://candidaturas.example/participantes.xml, the party list (GET): serves the file given
#    as first argument, read anew on every request;
#  - https://tsa.example/tsa/, the RFC 3161 timestamp authority (POST application/timestamp-query):
#    each query is answered by `openssl ts -reply` with the stand-in TSA certificate; Basic
#    credentials are ignored. While STATE_DIR/tsa-caida exists it answers 503 after two seconds,
#    as an unavailable authority behind a network would.
# Usage: server.py LIST_FILE STATE_DIR   (STATE_DIR holds server.pem/server.key and tsa.cnf)
import http.server, os, ssl, subprocess, sys, tempfile, time

lista, state = sys.argv[1], sys.argv[2]

class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, ctype, body):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path != "/participantes.xml":
            return self.answer(404, "text/plain", b"not found")
        with open(lista, "rb") as f:
            self.answer(200, "text/xml", f.read())

    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path != "/tsa/" or self.headers.get("Content-Type") != "application/timestamp-query":
            return self.answer(400, "text/plain", b"bad request")
        if os.path.exists(os.path.join(state, "tsa-caida")):
            time.sleep(2)
            return self.answer(503, "text/plain", b"unavailable")
        with tempfile.NamedTemporaryFile(suffix=".tsq") as q:
            q.write(query)
            q.flush()
            reply = subprocess.run(["openssl", "ts", "-reply", "-config", os.path.join(state, "tsa.cnf"),
                                    "-queryfile", q.name], capture_output=True)
        if reply.returncode != 0:
            return self.answer(500, "text/plain", reply.stderr)
        self.answer(200, "application/timestamp-reply", reply.stdout)

httpd = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(state, "server.pem"), os.path.join(state, "server.key"))
httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
httpd.serve_forever()
