# Stand-in for the update file server: serves sample builds from a folder, also to requests sent to it as an HTTP proxy.
# Usage: python3 stubs/update_server.py PORT [FOLDER]   (FOLDER defaults to stubs/files)
import os
import sys
import urllib.parse
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        # A proxy request names an absolute URI: serve its path, whatever the host
        return super().translate_path(urllib.parse.urlsplit(path).path or '/')


if __name__ == '__main__':
    port = int(sys.argv[1])
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'files')
    ThreadingHTTPServer(('127.0.0.1', port), partial(Handler, directory=folder)).serve_forever()
