#!/usr/bin/env python3
"""Stand-in for the ranking servlet that SimpleRankingServerClient posts to; not the real server.

Written from what the client sends and reads: a form-encoded POST in, a Shift_JIS answer of
"key=value&key=value&key=value" out, of which the client reads the third field. Entries are kept in
memory only. Usage: python3 stubs/ranking_server.py PORT (listens on 127.0.0.1; any host and path).
"""
import datetime
import re
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

ENCODING = "cp932"
ranking = []


class RankingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("ascii")
        form = {k: v[0] for k, v in urllib.parse.parse_qs(body, keep_blank_values=True, encoding=ENCODING).items()}
        code = form.get("request_status_code", "")
        if code == "3001":
            name, score = form.get("name", ""), form.get("score", "")
            result = "failure"
            if name and re.fullmatch(r"-?[0-9]+", score):
                ranking.append((name, int(score), datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S")))
                result = "success"
            third = "result=" + result
        elif code == "5001":
            entries = sorted(ranking, key=lambda entry: -entry[1])
            third = "ranking=" + ",".join([str(len(entries))] + [f"{n},{s},{d}" for n, s, d in entries])
        elif code == "1001":
            third = "word=" + form.get("word", "")
        else:
            third = "result=failure"
        answer = ("inlang=ja&request_status_code=" + code + "&" + third).encode(ENCODING)
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=Shift_JIS")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), RankingHandler).serve_forever()
