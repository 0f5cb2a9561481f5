"""Stand-in for the update server, which cannot be had here; not the real server.

Answers GET /updates_check3.php?serial_no=&hardware=&windows_version=&licensing_method= with an
<updates_check> document holding the Product entries of catalog.xml whose hardware and
licensing_method attributes match the query (none: an empty updates_check).

Usage: python3 stubs/update_server.py PORT   (listens on 127.0.0.1)
"""
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlparse

CATALOG = Path(__file__).with_name("catalog.xml")


class UpdatesCheckHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/updates_check3.php":
            self.send_error(404)
            return
        query = parse_qs(url.query)
        answer = ET.Element("updates_check")
        for product in ET.parse(CATALOG).getroot().iter("Product"):
            if [product.get("hardware")] == query.get("hardware") and [product.get("licensing_method")] == query.get("licensing_method"):
                answer.append(product)
        body = ET.tostring(answer, encoding="utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), UpdatesCheckHandler).serve_forever()
