"""Stand-in for the update server that UpdateFeed reads (not the real one).

Serves, on 127.0.0.1 and the port given, latest.json built from a releases folder
and the files in it under releases/. The manifest names the highest version that
has hw-action-group-<v>-setup.exe, with its address, SHA-256 and size, and an
updatePackage entry when hw-action-group-<v>-update.zip is there too. Addresses
are built from the Host the request came to, so HW_UPDATE_BASE_URL must be
http://127.0.0.1:<port>/.

    python3 stubs/update-server/server.py <port> <releases folder>
"""
import hashlib
import http.server
import json
import os
import re
import sys

SETUP = re.compile(r"\Ahw-action-group-((?:0|[1-9][0-9]{0,8})\.[0-9]{2})-setup\.exe\Z")


def describe(path, url):
    with open(path, "rb") as f:
        data = f.read()
    return {"url": url, "sha256": hashlib.sha256(data).hexdigest(), "sizeBytes": len(data)}


def manifest(releases, base):
    versions = [m.group(1) for m in map(SETUP.match, os.listdir(releases)) if m]
    if not versions:
        return None
    version = max(versions, key=lambda v: tuple(int(part) for part in v.split(".")))
    name = "hw-action-group-" + version
    setup = describe(os.path.join(releases, name + "-setup.exe"), base + "releases/" + name + "-setup.exe")
    result = {"version": version, "downloadUrl": setup["url"], "sha256": setup["sha256"], "sizeBytes": setup["sizeBytes"]}
    package = os.path.join(releases, name + "-update.zip")
    if os.path.isfile(package):
        result["updatePackage"] = describe(package, base + "releases/" + name + "-update.zip")
    return result


class Handler(http.server.BaseHTTPRequestHandler):
    releases = "."

    def do_GET(self):
        body, kind = None, "application/octet-stream"
        if self.path == "/latest.json":
            found = manifest(self.releases, "http://" + self.headers["Host"] + "/")
            if found is not None:
                body, kind = json.dumps(found).encode("utf-8"), "application/json"
        elif self.path.startswith("/releases/"):
            path = os.path.join(self.releases, self.path[len("/releases/"):])
            if "/" not in self.path[len("/releases/"):] and os.path.isfile(path):
                with open(path, "rb") as f:
                    body = f.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    Handler.releases = sys.argv[2]
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
