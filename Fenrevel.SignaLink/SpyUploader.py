"""Uploads a firmware image to one node through snapconnect: eraseImage, then writeChunk(offset,
data) until the node holds every byte. Each call is resent on silence; progress is reported as the
fraction the node has taken, then one result code."""
import time

RESULT_NO_ANSWER = 1
RESULT_LOCKED = 2
RESULT_DONE = 3
RESULT_BAD_FILE = 4
CHUNK = 64
TIMEOUT = 2.0
RETRIES = 3

_active = {}


def _reply(comm, value):
    upload = _active.get(comm.rpc_source_addr())
    if upload is not None:
        upload.reply(value)


class SpyUploader(object):
    def __init__(self, comm, addr, path, on_progress, on_complete):
        self.comm, self.addr = comm, addr
        self.on_progress, self.on_complete = on_progress, on_complete
        self.done = False
        comm.add_rpc_func("spyReply", lambda value: _reply(comm, value))
        try:
            with open(path, "rb") as f:
                self.image = f.read()
        except (IOError, OSError):
            self.finish(RESULT_BAD_FILE)
            return
        _active[addr] = self
        self.send("eraseImage")

    def send(self, func, *args):
        self.call, self.retries = (func,) + args, RETRIES
        self.resend()

    def resend(self):
        self.deadline = time.time() + TIMEOUT
        self.comm.rpc(self.addr, "callback", "spyReply", *self.call)

    def poll(self):
        """Returns True once the upload has ended."""
        if not self.done and time.time() > self.deadline:
            if self.retries == 0:
                self.finish(RESULT_NO_ANSWER)
            else:
                self.retries -= 1
                self.resend()
        return self.done

    def reply(self, value):
        if value == "Device Locked":
            return self.finish(RESULT_LOCKED)
        taken = 0 if value is True else value
        if taken >= len(self.image):
            self.on_progress(1.0)
            return self.finish(RESULT_DONE)
        if value is not True:
            self.on_progress(float(taken) / len(self.image))
        self.send("writeChunk", taken, self.image[taken:taken + CHUNK])

    def finish(self, code):
        self.done = True
        if _active.get(self.addr) is self:
            del _active[self.addr]
        self.on_complete(code)
