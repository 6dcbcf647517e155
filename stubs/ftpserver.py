#!/usr/bin/python3
"""Stand-in for the update FTP server: serves a folder read-only on 127.0.0.1 with pyftpdlib.

Usage: /usr/bin/python3 stubs/ftpserver.py FOLDER USER PASSWORD PORT
Each session starts in binary mode, so that Mono's FtpWebRequest gets an answer to SIZE.
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class BinaryHandler(FTPHandler):
    def on_connect(self):
        self._current_type = 'i'


folder, user, password, port = sys.argv[1:5]
BinaryHandler.authorizer = DummyAuthorizer()
BinaryHandler.authorizer.add_user(user, password, folder, perm='elr')
FTPServer(('127.0.0.1', int(port)), BinaryHandler).serve_forever()
