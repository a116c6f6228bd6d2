#!/usr/bin/env python3
"""Runs Debian's pyftpdlib as the FTP server that the program uploads to here, with the explicit
TLS (FTPS) that the program asks for; pyftpdlib's own command line has no TLS option.

    ftps.py PORT ROOT USER PASSWORD

makes a certificate for 127.0.0.1 beside ROOT, adds it to this user's Mono trust store
(cert-sync --user, under XDG_CONFIG_HOME where that is set) and serves ROOT on 127.0.0.1 to USER,
with TLS required on the control and the data connections."""
import os, subprocess, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, root, user, password = sys.argv[1:5]
cert, key = (os.path.join(os.path.dirname(os.path.abspath(root)), name) for name in ("ftps.crt", "ftps.key"))
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=127.0.0.1",
                "-addext", "subjectAltName=IP:127.0.0.1", "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
TLS_FTPHandler.authorizer, TLS_FTPHandler.certfile, TLS_FTPHandler.keyfile = authorizer, cert, key
TLS_FTPHandler.tls_control_required = TLS_FTPHandler.tls_data_required = True
FTPServer(("127.0.0.1", int(port)), TLS_FTPHandler).serve_forever()
