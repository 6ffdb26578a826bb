"""Bridge between the WSS Setup Tool (PythonCommunicator) and the SNAP Stick, through snapconnect.

Usage: snapCom.py <port> [<licence file>]
Requests arrive on stdin and events leave on stdout, one JSON object a line. Requests:
  {"op": "rpc", "addr": "12.34.56", "func": "loadNvParam", "args": "i8"}   one node
  {"op": "mcast", "func": "readModel", "args": null}                       every node
  {"op": "upload", "id": 1, "addr": "12.34.56", "path": "image.bin"}       SpyUploader
Args are typed words: i = int, s = string, a = SNAP address ("i8 s<text>", "a12.34.56").
Events: open (addr = bridge), error (message), reply and mcast (func, addr, data), progress
(id, value from 0 to 1) and result (id, code). The script ends when stdin closes, when the licence
is refused or the port can't be opened (after error) and when the stick's link is lost.
"""
from __future__ import print_function
import json
import sys
import threading

try:
    import queue
except ImportError:
    import Queue as queue

from snapconnect import snap

import SpyUploader


def fmt_addr(addr):
    return ".".join("%02X" % b for b in bytearray(addr))


def to_addr(text):
    return bytes(bytearray(int(p, 16) for p in text.split(".")))


def native(text):
    return text if isinstance(text, str) else text.encode("latin-1")


def to_text(value):
    """Node values as text; byte strings keep one char per byte."""
    if value is None or isinstance(value, type(u"")):
        return value
    if isinstance(value, bytes):
        return value.decode("latin-1")
    return str(value)


def parse_args(text):
    args = []
    for word in (text or "").split(" "):
        if word:
            kind, value = word[0], native(word[1:])
            args.append(int(value) if kind == "i" else to_addr(value) if kind == "a" else value)
    return args


def emit(**event):
    sys.stdout.write(json.dumps(event) + "\n")
    sys.stdout.flush()


def handle(comm, request, uploads, reply_name):
    if request["op"] == "upload":
        ident = request["id"]
        uploads.append(SpyUploader.SpyUploader(
            comm, to_addr(request["addr"]), request["path"],
            lambda value: emit(event="progress", id=ident, value=value),
            lambda code: emit(event="result", id=ident, code=code)))
        return
    func = request["func"]
    args = parse_args(request.get("args"))
    if request["op"] == "rpc":
        comm.rpc(to_addr(request["addr"]), "callback", reply_name("reply", func), native(func), *args)
    else:
        comm.mcast_rpc(1, 5, "callback", reply_name("mcast", func), native(func), *args)


def main(argv):
    registered = set()
    closed = []

    def reply_name(kind, func):
        """Replies come back to kind_func(value), so a late reply can't pass for another one."""
        name = native(kind + "_" + func)
        if name not in registered:
            registered.add(name)
            comm.add_rpc_func(name, lambda value: emit(event=kind, func=func, data=to_text(value),
                                                       addr=fmt_addr(comm.rpc_source_addr())))
        return name

    try:
        # A licence that snapconnect refuses ends the script here, as a port that can't be opened.
        comm = snap.Snap(license_file=argv[2] if len(argv) > 2 else None, funcs={})
        comm.set_hook(snap.hooks.HOOK_SERIAL_OPEN, lambda serial_type, port, addr: emit(event="open", addr=fmt_addr(addr)))
        comm.set_hook(snap.hooks.HOOK_SERIAL_CLOSE, lambda serial_type, port: closed.append(port))
        comm.open_serial(snap.SERIAL_TYPE_RS232, native(argv[1]))
    except Exception as e:
        emit(event="error", message=str(e))
        return 1

    requests = queue.Queue()

    def read_requests():
        for line in iter(sys.stdin.readline, ""):
            requests.put(json.loads(line))
        requests.put(None)

    reader = threading.Thread(target=read_requests)
    reader.daemon = True
    reader.start()
    uploads = []
    while not closed:
        comm.poll()
        uploads = [u for u in uploads if not u.poll()]
        try:
            request = requests.get(timeout=0.005)
        except queue.Empty:
            continue
        if request is None:
            return 0
        try:
            handle(comm, request, uploads, reply_name)
        except Exception as e:
            # A request the radio can't take (a bad address, say) goes unanswered.
            sys.stderr.write("%s: %s\n" % (request, e))
    return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv))
