#!/usr/bin/env python3
"""Stand-in browser, part 2: opens one URL the way a browser would for the sign-in flow.

It loads the page through the https proxy of the environment (https_proxy, the cloud stand-in),
trusting the cloud stand-in's CA, follows http(s) redirects, and hands a redirect to any other
scheme to the command registered for that scheme under HKCU\\Software\\Classes\\<scheme>\\shell\\
open\\command (Mono keeps it in ~/.mono/registry), running it as Windows would: "%1" becomes the
URL, and a .exe runs with mono. Usage: browser.py URL
"""
import http.client, os, shlex, ssl, subprocess, sys
import xml.etree.ElementTree as ET
from urllib.parse import urljoin, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CA = os.environ.get("CLOUD_STAND_IN_CA", os.path.join(HERE, "..", "cloud", "run", "ca.pem"))


def fetch(url):
    """(status, headers, body) of one GET, tunnelled through https_proxy when it is set."""
    u = urlsplit(url)
    proxy = urlsplit(os.environ.get("https_proxy") or os.environ.get("HTTPS_PROXY") or "")
    port = u.port or (443 if u.scheme == "https" else 80)
    if u.scheme == "https":
        ctx = ssl.create_default_context(cafile=CA if os.path.exists(CA) else None)
        if proxy.hostname:
            conn = http.client.HTTPSConnection(proxy.hostname, proxy.port or 80, context=ctx, timeout=10)
            conn.set_tunnel(u.hostname, port)
        else:
            conn = http.client.HTTPSConnection(u.hostname, port, context=ctx, timeout=10)
    else:
        conn = http.client.HTTPConnection(u.hostname, port, timeout=10)
    conn.request("GET", (u.path or "/") + ("?" + u.query if u.query else ""), headers={"User-Agent": "stand-in browser"})
    r = conn.getresponse()
    return r.status, r.headers, r.read()


def registered_command(scheme):
    path = os.path.join(os.path.expanduser("~"), ".mono", "registry", "CurrentUser", "software", "classes",
                        scheme.lower(), "shell", "open", "command", "values.xml")
    if not os.path.exists(path):
        return None
    for value in ET.parse(path).getroot():
        if value.get("name") == "":
            return value.text
    return None


def open_scheme_url(url):
    scheme = urlsplit(url).scheme
    command = registered_command(scheme)
    if not command:
        print("browser: no handler registered for %s:" % scheme, file=sys.stderr)
        return 1
    argv = [a.replace("%1", url) for a in shlex.split(command)]
    if argv[0].lower().endswith(".exe"):
        argv.insert(0, "mono")
    print("browser: handing %s: link to %s" % (scheme, " ".join(argv)))
    subprocess.Popen(argv, start_new_session=True)
    return 0


def main(url):
    for _ in range(10):
        scheme = urlsplit(url).scheme.lower()
        if scheme not in ("http", "https"):
            return open_scheme_url(url)
        status, headers, body = fetch(url)
        print("browser: GET %s -> %d" % (url, status))
        if status in (301, 302, 303, 307, 308) and headers.get("Location"):
            url = urljoin(url, headers["Location"])
            continue
        sys.stdout.write(body.decode("utf-8", "replace") + "\n")
        return 0 if status < 400 else 1
    print("browser: too many redirects", file=sys.stderr)
    return 1


if __name__ == "__main__":
    sys.exit(main(sys.argv[1]))
