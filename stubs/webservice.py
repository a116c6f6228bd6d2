#!/usr/bin/env python3
"""Stand-in for the GARLADOR web service, so that the program runs here; not the real service.

    webservice.py PORT RECORDFILE

A SOAP 1.1 server on 127.0.0.1 that takes ApplicationBackupEntry, appends its five values to
RECORDFILE as one tab-separated line, and answers with the SOAP response."""
import http.server, sys
import xml.etree.ElementTree as ET

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
SERVICE = "http://tempuri.org/"
RESPONSE = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>'
            '<ApplicationBackupEntryResponse xmlns="%s" /></soap:Body></soap:Envelope>' % (SOAP, SERVICE))


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        envelope = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        call = envelope.find("{%s}Body/{%s}ApplicationBackupEntry" % (SOAP, SERVICE))
        if call is None:
            self.send_error(500, "unknown call")
            return
        with open(sys.argv[2], "a", encoding="utf-8") as record:
            record.write("\t".join(value.text or "" for value in call) + "\n")
        body = RESPONSE.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
