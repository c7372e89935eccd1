# Stand-in for the Dota 2 game console: a TCP listener on this machine that prints each command
# line it receives. Usage: python3 console.py <port>
import socketserver, sys

class Console(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            print(line.decode("utf-8").rstrip("\n"), flush=True)

socketserver.TCPServer.allow_reuse_address = True
server = socketserver.TCPServer(("127.0.0.1", int(sys.argv[1])), Console)
print("listening", flush=True)
server.serve_forever()
