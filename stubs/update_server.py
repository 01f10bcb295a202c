#!/usr/bin/env python3
# Stand-in for the program's update server (updates.example), which can't be had here.
# It serves the /files/... paths that Update and Updater download, reached through the proxy
# setting http_proxy=http://127.0.0.1:PORT. Both version files give VERSION (default 1.01);
# TakoCore.dll is the file given, read at start; the other files are placeholders.
# Usage: update_server.py TAKOCORE_DLL [PORT [VERSION]]; prints the port it listens on.
import io, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

def placeholder(name):
    return ('placeholder for ' + name + '\n').encode()

def zipped(*names):
    data = io.BytesIO()
    with zipfile.ZipFile(data, 'w') as archive:
        for name in names:
            archive.writestr(name, placeholder(name))
    return data.getvalue()

version = ('{"Version":%s}' % (sys.argv[3] if len(sys.argv) > 3 else '1.01')).encode()
files = {'data/version.json': version, 'maps/version.json': version,
         'TakoCore.dll': open(sys.argv[1], 'rb').read(),
         'AddMaps.zip': zipped('AddMaps.exe'), 'maps.zip': zipped('maps/1.gif', 'maps/2.gif')}
for name in ('FFXIMemory.dll', 'WindowerInput.dll', 'data/pointer.gif', 'data/zones.xml',
             'data/coords.txt', 'data/maps.ini'):
    files[name] = placeholder(name)

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(urlsplit(self.path).path.removeprefix('/files/'))
        if body is None:
            return self.send_error(404)
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
