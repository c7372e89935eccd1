# Stand-in for the installer telemetry service: HTTPS on this machine. POST installer/ticket
# {installAttemptId, targetVersion} answers {token}; POST installer/logs with "Authorization: Bearer
# <token>" and {events} answers {accepted: [eventId...]}. Every request is logged as one JSON line.
# Usage: python3 telemetry.py <port> <cert.pem> <key.pem> [log file]
import http.server, json, secrets, ssl, sys

tokens = set()
log = open(sys.argv[4], "a") if len(sys.argv) > 4 else sys.stdout

class Service(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        log.write(json.dumps({"path": self.path, "body": body}) + "\n")
        log.flush()
        if self.path.endswith("/installer/ticket") and body.get("installAttemptId") and body.get("targetVersion"):
            token = secrets.token_hex(16)
            tokens.add(token)
            return self.answer(200, {"token": token})
        if self.path.endswith("/installer/logs"):
            if self.headers.get("Authorization", "").removeprefix("Bearer ") not in tokens:
                return self.answer(401, {"error": "unauthorized"})
            events = body.get("events") or []
            return self.answer(200, {"accepted": [e["eventId"] for e in events if isinstance(e, dict) and e.get("eventId")]})
        self.answer(404, {"error": "not_found"})

    def answer(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass

server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Service)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = context.wrap_socket(server.socket, server_side=True)
print("listening", flush=True)
server.serve_forever()
