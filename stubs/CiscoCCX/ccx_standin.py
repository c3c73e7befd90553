#!/usr/bin/env python3
"""Stands in for the CCX nodes' web service that the Cisco CCX connector asks which node holds the
master database (GET /uccx/isDBMaster). One listener per node on 127.0.0.1, ports and the master
node from the data file given (JSON: {"master": "ccx1", "nodes": {"ccx1": 5461, "ccx2": 5462}}),
which is read again on every request, so changing "master" there moves the master role.

Usage: python3 ccx_standin.py nodes.json
"""
import http.server
import json
import sys
import threading

data_file = sys.argv[1]


def handler(node):
    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path != "/uccx/isDBMaster":
                self.send_error(404)
                return
            with open(data_file) as f:
                master = json.load(f)["master"]
            body = f"<response><isMaster>{'true' if master == node else 'false'}</isMaster></response>".encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/xml")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, format, *args):
            print(f"[{node}] {format % args}", flush=True)

    return Handler


with open(data_file) as f:
    nodes = json.load(f)["nodes"]
servers = [http.server.ThreadingHTTPServer(("127.0.0.1", port), handler(node)) for node, port in nodes.items()]
for node, server in zip(nodes, servers):
    print(f"CCX node {node} on http://127.0.0.1:{server.server_address[1]}", flush=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
threading.Event().wait()
