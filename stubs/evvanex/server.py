#!/usr/bin/env python3
"""Stand-in for the servers TalnoTec calls: the EvvaNex API (api.evvanex.it), its DNS-check page
(www.evvanex.it), the public-IP service (ifconfig.me) and the two DNS-over-HTTPS resolvers
(dns.google, cloudflare-dns.com). One HTTPS server answers for all five names by the Host header.
Accounts, hosts and the newest version are loaded from data.json at start, then kept in memory."""
import ipaddress
import json
import os
import re
import ssl
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DOMAIN_SUFFIX = ".evvanex.it"
LABEL = re.compile(r"^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$")

with open(os.path.join(HERE, "data.json"), encoding="utf-8") as f:
    DATA = json.load(f)
LOCK = threading.Lock()


def account_by_key(key):
    return next((a for a in DATA["accounts"] if key and a["api_key"] == key), None)


def host_by_fqdn(fqdn):
    fqdn = fqdn.rstrip(".").lower()
    if not fqdn.endswith(DOMAIN_SUFFIX):
        return None
    name = fqdn[:-len(DOMAIN_SUFFIX)]
    return next((h for a in DATA["accounts"] for h in a["hosts"] if h["name"] == name), None)


def summary(host):
    return {"name": host["name"], "is_premium": host["is_premium"], "expire_date": host["expire_date"]}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, content_type="application/json"):
        data = (body if isinstance(body, str) else json.dumps(body)).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length).decode("utf-8") or "{}")
            return body if isinstance(body, dict) else {}
        except ValueError:
            return {}

    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with LOCK:
            if host == "api.evvanex.it":
                return self.api(method, url.path)
            if method != "GET":
                return self.reply(405, {"Error": "Metodo non consentito"})
            if host == "ifconfig.me" and url.path == "/ip":
                return self.reply(200, self.client_address[0] + "\n", "text/plain")
            if host in ("dns.google", "cloudflare-dns.com") and url.path in ("/resolve", "/dns-query"):
                return self.doh(query.get("name", ""), query.get("type", "A"))
            if host == "www.evvanex.it" and url.path == "/dns-check-ns.php":
                record = host_by_fqdn(query.get("host", ""))
                if record is None:
                    return self.reply(200, {"error": "Host non trovato: " + query.get("host", "")})
                return self.reply(200, {"addresses": [record["ip"]] if record["ip"] else []})
        self.reply(404, {"Error": "Non trovato"})

    def doh(self, name, rtype):
        record = host_by_fqdn(name)
        answer = {"Status": 3 if record is None else 0, "Question": [{"name": name, "type": 1}]}
        if record is not None and record["ip"] and rtype.upper() in ("A", "1"):
            answer["Answer"] = [{"name": name.rstrip(".") + ".", "type": 1, "TTL": 60, "data": record["ip"]}]
        self.reply(200, answer)

    def api(self, method, path):
        if method == "GET" and path == "/desktop/version":
            return self.reply(200, DATA["version"])
        if method == "POST" and path == "/desktop/login":
            body = self.read_json()
            account = next((a for a in DATA["accounts"]
                            if a["email"].lower() == str(body.get("email", "")).lower()
                            and a["password"] == body.get("password")), None)
            if account is None:
                return self.reply(401, {"Error": "Email o password non corretti"})
            return self.reply(200, {"api_key": account["api_key"], "email": account["email"]})

        account = account_by_key(self.headers.get("X-Api-Key"))
        if account is None:
            return self.reply(401, {"Error": "Chiave API non valida"})
        if method == "GET" and path == "/desktop/account":
            return self.reply(200, {"email": account["email"], "hosts_count": len(account["hosts"])})
        if method == "GET" and path == "/desktop/hosts":
            return self.reply(200, [summary(h) for h in account["hosts"]])
        if method == "POST" and path == "/desktop/hosts":
            name = str(self.read_json().get("name", "")).strip().lower()
            if not LABEL.match(name):
                return self.reply(400, {"Error": "Nome non valido: usa lettere, cifre e trattini"})
            if host_by_fqdn(name + DOMAIN_SUFFIX) is not None:
                return self.reply(409, {"Error": "Il nome " + name + DOMAIN_SUFFIX + " e' gia' in uso"})
            host = {"name": name, "is_premium": 0, "expire_date": None, "ip": None}
            account["hosts"].append(host)
            return self.reply(201, summary(host))
        if method == "PUT" and path.startswith("/desktop/hosts/"):
            name = unquote(path[len("/desktop/hosts/"):])
            host = next((h for h in account["hosts"] if h["name"] == name.lower()), None)
            if host is None:
                return self.reply(404, {"Error": "Host non trovato"})
            try:
                ip = str(ipaddress.IPv4Address(str(self.read_json().get("ip_address", ""))))
            except ValueError:
                return self.reply(400, {"Error": "Indirizzo IP non valido"})
            host["ip"] = ip
            return self.reply(200, {"name": name, "ip_address": ip})
        self.reply(404, {"Error": "Non trovato"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")


def main():
    cert_dir = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "certs")
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(cert_dir, "server.pem"), os.path.join(cert_dir, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("EvvaNex stand-in on https://127.0.0.1:443", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
