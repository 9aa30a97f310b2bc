#!/usr/bin/env python3
"""Stand-in for the update website https://updates.example/downloads/, which this machine cannot
reach: an HTTPS static server on 127.0.0.1:443 serving the site folder that stubs/sitetool.py
writes (default stubs/site) under /downloads/.

It makes a test CA and a certificate for updates.example in stubs/generated/ with the openssl
command line when they are missing; the program trusts that CA through
SSL_CERT_DIR=/etc/ssl/certs:stubs/generated/ca (stubs/run sets it). While it runs,
"127.0.0.1 updates.example" stands in /etc/hosts; the line goes when it stops.

  server.py [--site DIR]
"""
import argparse, functools, http.server, os, signal, ssl, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))
GENERATED = os.path.join(HERE, "generated")
HOST = "updates.example"
HOSTS_LINE = "127.0.0.1 " + HOST + "  # BetterRTNW stand-in update website\n"


def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


def make_certificates():
    ca_folder = os.path.join(GENERATED, "ca")
    ca, ca_key = os.path.join(ca_folder, "ca.pem"), os.path.join(GENERATED, "ca.key")
    cert, key = os.path.join(GENERATED, "server.pem"), os.path.join(GENERATED, "server.key")
    if os.path.exists(cert) and os.path.exists(ca):
        return cert, key
    os.makedirs(ca_folder, exist_ok=True)
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca, "-days", "3650",
            "-subj", "/CN=BetterRTNW stand-in test CA",
            "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    request = os.path.join(GENERATED, "server.csr")
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", request, "-subj", "/CN=" + HOST)
    extensions = os.path.join(GENERATED, "server.ext")
    with open(extensions, "w") as stream:
        stream.write(f"subjectAltName=DNS:{HOST}\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n")
    openssl("x509", "-req", "-in", request, "-CA", ca, "-CAkey", ca_key, "-CAcreateserial",
            "-CAserial", os.path.join(GENERATED, "ca.srl"), "-out", cert,
            "-days", "825", "-sha256", "-extfile", extensions)
    # OpenSSL looks certificates up in a folder by their subject hash.
    subject = subprocess.run(["openssl", "x509", "-hash", "-noout", "-in", ca],
                             check=True, capture_output=True, text=True).stdout.strip()
    link = os.path.join(ca_folder, subject + ".0")
    if not os.path.exists(link):
        os.symlink("ca.pem", link)
    return cert, key


def edit_hosts(add):
    with open("/etc/hosts") as stream:
        lines = [line for line in stream if line != HOSTS_LINE]
    if add:
        lines.append(HOSTS_LINE)
    with open("/etc/hosts", "w") as stream:
        stream.writelines(lines)


class Handler(http.server.SimpleHTTPRequestHandler):
    def send_head(self):
        # Only /downloads/ is served; the query (a cache buster) is ignored.
        if not self.path.startswith("/downloads/"):
            self.send_error(404)
            return None
        self.path = self.path[len("/downloads"):]
        return super().send_head()

    def list_directory(self, path):
        self.send_error(404)
        return None


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # The TLS handshake runs in the connection's own worker thread, so one stalled client
        # never blocks the others.
        try:
            request = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError):
            return
        super().finish_request(request, client_address)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--site", default=os.path.join(HERE, "site"))
    args = parser.parse_args()
    cert, key = make_certificates()
    server = Server(("127.0.0.1", 443), functools.partial(Handler, directory=os.path.abspath(args.site)))
    server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.context.load_cert_chain(cert, key)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    edit_hosts(True)
    print(f"Serving {args.site} at https://{HOST}/downloads/ on 127.0.0.1:443", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        edit_hosts(False)


if __name__ == "__main__":
    main()
