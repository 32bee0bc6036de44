#!/usr/bin/env python3
"""Stand-in for the ESS web application behind EDLSemaphorStateUrl: answers 200 to each semaphore call
(GET ?actionCode=..&semaphorState=..&objectId=..) and logs it, one line a call, to stdout.
Usage: semaphore_receiver.py [port]  (default 8089, on 127.0.0.1)"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse


class Receiver(BaseHTTPRequestHandler):
    def do_GET(self):
        q = parse_qs(urlparse(self.path).query)
        print('semaphore actionCode=%s semaphorState=%s objectId=%s' % tuple(
            q.get(k, [''])[0] for k in ('actionCode', 'semaphorState', 'objectId')), flush=True)
        self.send_response(200)
        self.send_header('Content-Length', '0')
        self.end_headers()

    def log_message(self, *args):
        pass


HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Receiver).serve_forever()
