#!/usr/bin/python3
"""Stand-in SMTP server for trying and testing the mail jobs: Debian's aiosmtpd with implicit TLS
(certs/ from make-cert.sh) and AUTH LOGIN for one user; each message accepted is saved as a file
in the mail folder.

Usage: smtp_server.py <port> <user> <password> <mail folder>
"""
import logging
import os
import ssl
import sys
import threading
import time
import warnings

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

here = os.path.dirname(os.path.abspath(__file__))
port, user, password, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.makedirs(folder, exist_ok=True)
warnings.simplefilter("ignore")
logging.getLogger("mail.log").setLevel(logging.ERROR)
count = 0
lock = threading.Lock()


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok, handled=False)


class SaveToFolder:
    async def handle_DATA(self, server, session, envelope):
        global count
        with lock:
            count += 1
            name = os.path.join(folder, "%s-%03d.eml" % (time.strftime("%Y%m%d-%H%M%S"), count))
        with open(name, "wb") as f:
            f.write(envelope.original_content or envelope.content)
        return "250 Message accepted for delivery"


context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(os.path.join(here, "certs", "cert.pem"), os.path.join(here, "certs", "key.pem"))
# The whole connection is TLS (implicit), which aiosmtpd's STARTTLS check for AUTH does not see.
controller = Controller(SaveToFolder(), hostname="127.0.0.1", port=port, ssl_context=context,
                        authenticator=authenticate, auth_required=True, auth_require_tls=False)
controller.start()
print("SMTP stand-in on 127.0.0.1:%d, mail to %s" % (port, folder), flush=True)
try:
    while True:
        time.sleep(3600)
except KeyboardInterrupt:
    controller.stop()
