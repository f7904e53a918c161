"""Stand-in for the seller's online checkout (billing) server, for trying Capture on this machine.

It plays the server plainly and always answers unpaid: v1/start records the order's token with
its device and answers a payment link; v1/status answers "pending" for a token it started for
that device and "expired" for any other. It never answers "paid" and never returns an
activation code, since it holds no signing key. Orders live in memory only.

Usage: python3 stubs/checkout/server.py [PORT]   (listens on 127.0.0.1, port 8787 by default)
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

orders = {}


class Checkout(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        fields = parse_qs(self.rfile.read(length).decode("utf-8"))
        device, token = fields.get("device", [""])[0], fields.get("token", [""])[0]
        if self.path not in ("/v1/start", "/v1/status"):
            return self.answer(404, "not found")
        if not device or not token:
            return self.answer(400, "device and token are required")
        if self.path == "/v1/start":
            orders[token] = device
            return self.answer(200, "https://checkout.stripe.com/c/pay/" + token)
        return self.answer(200, "pending" if orders.get(token) == device else "expired")

    def answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    ThreadingHTTPServer(("127.0.0.1", port), Checkout).serve_forever()
