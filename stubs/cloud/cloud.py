#!/usr/bin/env python3
"""Cloud stand-in: replaces the backend API, the sign-in server, the login page, the feedback
upload target and the internet probe that 005_Backend and 004_NativeCode reach.

It listens on 127.0.0.1 as an https proxy (set https_proxy=http://127.0.0.1:PORT): it answers
CONNECT and serves the tunnelled host itself over TLS, with a certificate for that host signed by
its own CA (run/ca.pem; trust it for Mono with `cert-sync --user run/ca.pem`). It issues no
licence: registerWithToken and every licence request are refused.
"""
import argparse, base64, datetime, hashlib, json, os, re, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from cryptography import x509
from cryptography.x509.oid import NameOID, ExtendedKeyUsageOID
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa, padding

ID_CLAIM = "https://www.melvodex.com/claims/id"


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def new_key():
    return rsa.generate_private_key(public_exponent=65537, key_size=2048)


def pem(key):
    return key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.TraditionalOpenSSL,
                             serialization.NoEncryption())


class State:
    def __init__(self, opts):
        self.opts, self.lock = opts, threading.Lock()
        self.dir = opts.dir
        os.makedirs(os.path.join(self.dir, "uploads"), exist_ok=True)
        self._load_ca()
        self.leaf_key, self.token_key = new_key(), new_key()
        self.leaf_key_path = os.path.join(self.dir, "leaf.key")
        with open(self.leaf_key_path, "wb") as f:
            f.write(pem(self.leaf_key))
        self.contexts, self.codes, self.refresh, self.email_asks, self.feedback = {}, {}, {}, {}, {}

    def _load_ca(self):
        key_path, cert_path = os.path.join(self.dir, "ca.key"), os.path.join(self.dir, "ca.pem")
        if os.path.exists(key_path) and os.path.exists(cert_path):
            self.ca_key = serialization.load_pem_private_key(open(key_path, "rb").read(), None)
            self.ca_cert = x509.load_pem_x509_certificate(open(cert_path, "rb").read())
            return
        self.ca_key = new_key()
        name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Cloud stand-in CA")])
        now = datetime.datetime.now(datetime.timezone.utc)
        self.ca_cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name)
                        .public_key(self.ca_key.public_key()).serial_number(x509.random_serial_number())
                        .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=3650))
                        .add_extension(x509.BasicConstraints(ca=True, path_length=0), critical=True)
                        .add_extension(x509.KeyUsage(False, False, False, False, False, True, True, False, False), critical=True)
                        .sign(self.ca_key, hashes.SHA256()))
        with open(key_path, "wb") as f:
            f.write(pem(self.ca_key))
        with open(cert_path, "wb") as f:
            f.write(self.ca_cert.public_bytes(serialization.Encoding.PEM))

    def tls_context(self, host):
        """A server context whose certificate names `host`, signed by the CA (made once per host)."""
        with self.lock:
            if host in self.contexts:
                return self.contexts[host]
            now = datetime.datetime.now(datetime.timezone.utc)
            cert = (x509.CertificateBuilder().subject_name(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, host)]))
                    .issuer_name(self.ca_cert.subject).public_key(self.leaf_key.public_key())
                    .serial_number(x509.random_serial_number())
                    .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=365))
                    .add_extension(x509.SubjectAlternativeName([x509.DNSName(host)]), critical=False)
                    .add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.SERVER_AUTH]), critical=False)
                    .sign(self.ca_key, hashes.SHA256()))
            cert_path = os.path.join(self.dir, "leaf-%s.pem" % re.sub(r"[^A-Za-z0-9.-]", "_", host))
            with open(cert_path, "wb") as f:
                f.write(cert.public_bytes(serialization.Encoding.PEM) + self.ca_cert.public_bytes(serialization.Encoding.PEM))
            ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            ctx.load_cert_chain(cert_path, self.leaf_key_path)
            self.contexts[host] = ctx
            return ctx

    def jwt(self, claims):
        head = b64url(json.dumps({"alg": "RS256", "typ": "JWT", "kid": "stand-in"}).encode())
        body = b64url(json.dumps(claims).encode())
        sig = self.token_key.sign(("%s.%s" % (head, body)).encode(), padding.PKCS1v15(), hashes.SHA256())
        return "%s.%s.%s" % (head, body, b64url(sig))

    def verify_jwt(self, token):
        """The claims of a token this stand-in signed and that has not expired, else None."""
        try:
            head, body, sig = token.split(".")
            self.token_key.public_key().verify(base64.urlsafe_b64decode(sig + "=" * (-len(sig) % 4)),
                                               ("%s.%s" % (head, body)).encode(), padding.PKCS1v15(), hashes.SHA256())
            claims = json.loads(base64.urlsafe_b64decode(body + "=" * (-len(body) % 4)))
            return claims if claims.get("exp", 0) > time.time() else None
        except Exception:
            return None

    def tokens(self, client_id, issuer):
        o, now = self.opts, int(time.time())
        first, _, last = o.user_name.partition(" ")
        user_id = "user-" + hashlib.sha256(o.user_email.lower().encode()).hexdigest()[:12]
        common = {"iss": issuer, "sub": user_id, "aud": client_id, "iat": now, "exp": now + o.token_lifetime}
        access = self.jwt(dict(common, scope="openid profile email"))
        id_token = self.jwt(dict(common, name=o.user_name, given_name=first, family_name=last,
                                 email=o.user_email, **{ID_CLAIM: user_id}))
        refresh = secrets.token_urlsafe(32)
        self.refresh[refresh] = client_id
        return {"access_token": access, "id_token": id_token, "refresh_token": refresh,
                "token_type": "Bearer", "expires_in": o.token_lifetime, "scope": "openid profile email"}


def version_tuple(v):
    return tuple(int(p) for p in re.findall(r"\d+", v or "")) or (0,)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    state = None
    tunnel_host = None

    def log_message(self, fmt, *args):
        sys.stdout.write("[cloud] %s %s\n" % (self.tunnel_host or "-", fmt % args))
        sys.stdout.flush()

    def reply(self, status, body=b"", ctype="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.data

    def json_body(self):
        try:
            return json.loads(self.body() or b"{}")
        except ValueError:
            return None

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        return self.state.verify_jwt(auth[7:]) if auth.startswith("Bearer ") else None

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            tls = self.state.tls_context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS handshake for %s failed: %s", host, e)
            self.close_connection = True
            return
        type("Tunnel", (Handler,), {"tunnel_host": host})(tls, self.client_address, self.server)
        self.close_connection = True

    def route(self, method):
        if not self.tunnel_host:
            self.close_connection = True
            return self.reply(400, {"error": "use this stand-in as an https proxy (CONNECT)"})
        # The whole body is read first, so that the next request on a kept-alive tunnel starts clean.
        self.data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        path, query = url.path, parse_qs(url.query)
        for m, pattern, fn in ROUTES:
            match = re.fullmatch(pattern, path)
            if m == method and match:
                return fn(self, query, *match.groups())
        self.reply(404, {"error": "not found"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    # --- endpoints ---
    def probe(self, query):
        self.reply(200, "<html>ok</html>", "text/html")

    def register_with_email(self, query):
        data = self.json_body() or {}
        email = str(data.get("email", "")).strip().lower()
        if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
            return self.reply(400, {"error": "invalid email"})
        with self.state.lock:
            now = time.time()
            asks = [t for t in self.state.email_asks.get(email, []) if now - t < 600] + [now]
            self.state.email_asks[email] = asks
        if len(asks) > self.state.opts.email_limit:
            return self.reply(429, {"error": "too many requests"}, headers=[("Retry-After", "600")])
        link = "jalrira://register?token=" + secrets.token_urlsafe(24)
        print("[cloud] magic link for %s: %s" % (email, link), flush=True)
        self.reply(200, {"status": "sent"})

    def refused(self, query, *groups):
        self.reply(403, {"error": "this stand-in issues no licence"})

    def login_page(self, query):
        challenge, source = query.get("challenge", [""])[0], query.get("source", [""])[0]
        if not re.fullmatch(r"[A-Za-z0-9_-]{43}", challenge) or not re.fullmatch(r"[a-z][a-z0-9+.-]*", source):
            return self.reply(400, "<html>missing or malformed challenge or source</html>", "text/html")
        code = secrets.token_urlsafe(24)
        with self.state.lock:
            self.state.codes[code] = (challenge, time.time() + 300)
        self.reply(302, "", "text/html", [("Location", "%s://login?code=%s" % (source, code))])

    def token(self, query):
        form = {k: v[0] for k, v in parse_qs(self.body().decode()).items()}
        client_id, grant = form.get("client_id", ""), form.get("grant_type")
        issuer = "https://%s/" % self.tunnel_host
        with self.state.lock:
            if grant == "authorization_code":
                challenge, expires = self.state.codes.pop(form.get("code", ""), (None, 0))
                verifier = form.get("code_verifier", "")
                ok = challenge and expires > time.time() and client_id and \
                    b64url(hashlib.sha256(verifier.encode()).digest()) == challenge
            elif grant == "refresh_token":
                ok = client_id and self.state.refresh.pop(form.get("refresh_token", ""), None) == client_id
            else:
                ok = False
            if not ok:
                return self.reply(400, {"error": "invalid_grant"})
            tokens = self.state.tokens(client_id, issuer)
        self.reply(200, tokens)

    def update_check(self, query):
        if not self.bearer():
            return self.reply(401, {"error": "unauthorized"})
        data = self.json_body() or {}
        latest = self.state.opts.latest_version
        need = version_tuple(data.get("version")) < version_tuple(latest)
        answer = {"latestVersion": latest, "needUpdate": need}
        if need:
            answer["downloadUrl"] = "https://%s/downloads/Jalrira-%s.exe" % (self.tunnel_host, latest)
        self.reply(200, answer)

    def feedback(self, query):
        claims, data = self.bearer(), self.json_body()
        if not claims:
            return self.reply(401, {"error": "unauthorized"})
        if not isinstance(data, dict):
            return self.reply(400, {"error": "bad json"})
        fid = secrets.token_hex(8)
        with open(os.path.join(self.state.dir, "uploads", fid + ".json"), "w") as f:
            json.dump(dict(data, userId=claims.get("sub")), f, indent=1)
        answer = {"id": fid}
        if data.get("numOfParts") and data.get("attachmentFileName"):
            name = re.sub(r"[^A-Za-z0-9._-]", "_", data["attachmentFileName"])
            self.state.feedback[fid] = name
            answer["attachmentUrl"] = "https://%s/uploads/%s/%s" % (self.tunnel_host, fid, name)
        self.reply(200, answer)

    def upload(self, query, fid, name):
        data = self.body()
        if self.state.feedback.get(fid) != name:
            return self.reply(404, {"error": "no such upload"})
        with open(os.path.join(self.state.dir, "uploads", "%s-%s" % (fid, name)), "wb") as f:
            f.write(data)
        self.reply(200, "", headers=[("ETag", '"%s"' % hashlib.md5(data).hexdigest())])


ROUTES = [
    ("GET", r"/", Handler.probe),
    ("POST", r"/api/v3/users/registerWithEmail", Handler.register_with_email),
    ("POST", r"/api/v3/users/registerWithToken", Handler.refused),
    ("GET", r"/api/v3/users/([^/]+)/license", Handler.refused),
    ("GET", r"/v1/login", Handler.login_page),
    ("POST", r"/oauth2/token", Handler.token),
    ("POST", r"/api/v3/sw/updates/check", Handler.update_check),
    ("POST", r"/api/v3/reports/feedback", Handler.feedback),
    ("PUT", r"/uploads/([0-9a-f]+)/([A-Za-z0-9._-]+)", Handler.upload),
]


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    p = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    p.add_argument("--port", type=int, default=8443)
    p.add_argument("--dir", default=os.path.join(here, "run"), help="CA, certificates and received feedback")
    p.add_argument("--latest-version", default="1.0.0", help="version the update check compares against")
    p.add_argument("--user-name", default="Ada Lovelace", help="who signs in on the login page")
    p.add_argument("--user-email", default="ada@example.com")
    p.add_argument("--token-lifetime", type=int, default=3600, help="seconds")
    p.add_argument("--email-limit", type=int, default=3, help="registerWithEmail asks per address per 10 min")
    opts = p.parse_args()
    Handler.state = State(opts)
    server = ThreadingHTTPServer(("127.0.0.1", opts.port), Handler)
    print("[cloud] proxy on 127.0.0.1:%d, CA %s" % (opts.port, os.path.join(opts.dir, "ca.pem")), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
