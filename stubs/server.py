#!/usr/bin/env python3
"""Stand-in for the two web servers that the program talks to, on this machine only.

- GET serves the files of SERVE_DIR, such as version.json for the update check (IZ_UPDATE_URL).
- POST takes the error report (multipart/form-data) and saves it into REPORT_DIR/N/: fields.txt
  with one name=value line a field, and the attached file under its own name.

Usage: python3 stubs/server.py PORT SERVE_DIR REPORT_DIR   (PORT 0 picks a free port)
It prints "listening on PORT" once it is ready.
"""
import email.parser
import email.policy
import functools
import http.server
import os
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    reports = "."

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = "Content-Type: " + self.headers.get("Content-Type", "") + "\r\n\r\n"
        msg = email.parser.BytesParser(policy=email.policy.default).parsebytes(head.encode() + body)
        if not msg.is_multipart():
            self.send_error(400, "multipart/form-data expected")
            return
        os.makedirs(self.reports, exist_ok=True)
        n = 1
        while os.path.exists(os.path.join(self.reports, str(n))):
            n += 1
        folder = os.path.join(self.reports, str(n))
        os.makedirs(folder)
        fields = []
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            data = part.get_payload(decode=True) or b""
            filename = part.get_filename()
            if filename:
                with open(os.path.join(folder, os.path.basename(filename)), "wb") as f:
                    f.write(data)
            else:
                fields.append("%s=%s" % (name, data.decode("utf-8").replace("\n", "\\n")))
        with open(os.path.join(folder, "fields.txt"), "w", encoding="utf-8") as f:
            f.write("\n".join(fields) + "\n")
        self.send_response(200)
        self.send_header("Content-Length", "2")
        self.end_headers()
        self.wfile.write(b"ok")


def main():
    if len(sys.argv) != 4:
        sys.exit(__doc__)
    port, serve, Handler.reports = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=serve))
    print("listening on %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
