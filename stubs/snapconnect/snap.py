"""Stand-in for `snapconnect.snap` (stubs/): only the members that snapCom.py and SpyUploader.py
call. The SNAP Stick and the WSS nodes are simulated from a JSON network file, named by the
environment variable SNAPCONNECT_NETWORK (default: network.json beside this file). Every state
change of a node is written back to that file, so it survives a restart of the script. Only nodes
on the stick's channel and network id hear a packet or are heard; a node's reply is sent after the
node has run the function. Deleting the file while the port is open unplugs the stick. The
stand-in can't verify a licence, so it refuses every licence file it is given."""
from __future__ import division
import json
import os
import random
import time

SERIAL_TYPE_RS232 = 1
LATENCY = 0.02
EMPTY = "00.00.00"


class hooks(object):
    HOOK_SERIAL_OPEN = "serial_open"
    HOOK_SERIAL_CLOSE = "serial_close"


def _fmt(addr):
    return ".".join("%02X" % b for b in bytearray(addr))


def _addr(text):
    return bytes(bytearray(int(p, 16) for p in text.split(".")))


def _text(value):
    return value if isinstance(value, type(u"")) else value.decode("latin-1")


class Node(object):
    """A WSS node: its functions are the RPCs it answers, computed from its entry in the file."""

    def __init__(self, network, state):
        self.network = network
        self.s = state

    def hears(self):
        stick = self.network.state["stick"]
        return self.s["channel"] == stick["channel"] and self.s["network_id"] == stick["network_id"]

    def readModel(self):
        return self.s["model"]

    def loadNvParam(self, param):
        return self.s["nv"].get(str(param))

    def saveNvParam(self, param, value):
        self.s["nv"][str(param)] = value if isinstance(value, int) else _text(value)
        return 0

    def setChannel(self, channel, network_id):
        self.s["channel"], self.s["network_id"] = channel, network_id

    def getPercentLq(self):
        return self.s["link_quality"]

    def readSoftwareRev(self):
        return self.s["software_rev"]

    def readUnlockCode(self):
        return self.s["unlock_code"]

    def unlockdevice(self, pin):
        if pin != 8246 - self.s["unlock_code"] * 2:
            return "Incorrect Password"
        self.s["locked"] = False
        return "Device Unlocked"

    def forceOTAlock(self):
        self.s["locked"] = True

    def eraseImage(self):
        if self.s["locked"]:
            return "Device Locked"
        self.s["image_bytes"] = 0
        return True

    def writeChunk(self, offset, data):
        if self.s["locked"]:
            return "Device Locked"
        if offset == self.s["image_bytes"]:
            self.s["image_bytes"] += len(data)
        return self.s["image_bytes"]

    def ClearUserDefNV(self):
        if isinstance(self.s.get("battery"), int):
            self.s["battery"] = 100
        self.s["receiver"] = EMPTY

    def reboot(self):
        self.s["channel"], self.s["network_id"] = self.s["nv"]["4"], self.s["nv"]["3"]
        self.s["locked"] = True

    def readWRXRMAC(self):
        return self.s["receiver"]

    def setWRXRMAC(self, addr):
        self.s["receiver"] = _fmt(addr)


class Receiver(Node):
    """A WRX-R: slots WR1-WR3 and WTX-M, events, setup (maintenance) mode and the signal test."""
    SLOTS = {"WR1": 0, "WR2": 1, "WR3": 2, "WTXM": 3}

    def __getattr__(self, name):
        # readWR1MAC, setWR2MAC, clearWR3MAC, readWTXMbattpercentage, readWR1MaintStatus ...
        for slot, index in self.SLOTS.items():
            for prefix, suffix, func in (("read", "MAC", self._read_mac), ("set", "MAC", self._set_mac),
                                         ("clear", "MAC", self._clear_mac),
                                         ("read", "battpercentage", self._battery),
                                         ("read", "MaintStatus", self._maint_status)):
                if name == prefix + slot + suffix:
                    return lambda *args: func(index, *args)
        raise AttributeError(name)

    def _paired(self, index):
        addr = self.s["slots"][index]
        return None if addr == EMPTY else self.network.node(addr)

    def _read_mac(self, index):
        return self.s["slots"][index]

    def _set_mac(self, index, addr):
        self.s["slots"][index] = _fmt(addr)

    def _clear_mac(self, index):
        self.s["slots"][index] = EMPTY

    def _battery(self, index):
        if self.s["slots"][index] == EMPTY:
            return "Not Paired"
        node = self._paired(index)
        return "999" if node is None or node.s.get("battery") is None else str(node.s["battery"])

    def _maint_status(self, index):
        if not self.s["maintenance"]:
            return "Maintenance Mode Disabled"
        node = self._paired(index)
        return "Ready" if node is not None and node.s["channel"] == self.s["channel"] else "Not Ready"

    def _path(self):
        return [n for n in (self._paired(i) for i in range(4)) if n is not None]

    def readErrors(self):
        return ", ".join(self.s["events"] + (["WSS System - Setup Mode"] if self.s["maintenance"] else []))

    def readMaintEnabledStatus(self):
        return "Maintenance Mode Enabled" if self.s["maintenance"] else "Maintenance Mode Disabled"

    def enableMaintenanceMode(self):
        self.s["maintenance"] = True

    def disableMaintenanceMode(self):
        self.s["maintenance"] = False

    def clearMaintReadyFlags(self):
        pass

    def ClearSWRevFlags(self):
        pass

    def ClearUserDefNV(self):
        self.s["slots"] = [EMPTY] * 4

    def reboot(self):
        Node.reboot(self)
        self.s["maintenance"] = self.s["setup_mode"] = False

    def enableSetupMode(self):
        self.s["setup_mode"] = True

    def disableSetupMode(self):
        self.s["setup_mode"] = False

    def readSetupReadyStatus(self):
        ready = self.s["setup_mode"] and all(n.s["channel"] == self.s["channel"] for n in self._path())
        return "Setup Mode Ready" if ready else "Setup Mode Not Ready"

    def readsystemNodenumber(self):
        return 1 + len(self._path())

    def readSignalStrengths(self):
        # Inbound quality of hop i at index i (the WTX-M always at 3), outbound at 7 - i.
        values = [255] * 8
        upstream = self
        path = self._path()
        for i, node in enumerate(path):
            values[3 if node.s["model"] == "WTX-M" else i] = node.s["link_quality"]
            values[7 - i] = upstream.s["link_quality"]
            upstream = node
        return ",".join(str(v) for v in values)


class Stick(object):
    """The SNAP Stick (bridge node): it answers setChannel and scanEnergy over the serial link."""

    def __init__(self, network, state):
        self.network = network
        self.s = state

    def hears(self):
        return True

    def setChannel(self, channel, network_id):
        self.s["channel"], self.s["network_id"] = channel, network_id

    def scanEnergy(self):
        # One energy byte per channel, under the 80 that the analyzer stores: the channel's noise,
        # raised by half the link quality of the strongest node on it, and some jitter.
        noise = self.s["noise"]
        energy = list(noise)
        for node in self.network.nodes:
            channel = node.s["channel"]
            energy[channel] = max(energy[channel], noise[channel] + node.s["link_quality"] // 2)
        return bytes(bytearray(min(79, e + random.randint(0, 3)) for e in energy))


class Network(object):
    def __init__(self, path):
        self.path = path
        with open(path) as f:
            self.state = json.load(f)
        self.stick = Stick(self, self.state["stick"])
        self.nodes = [(Receiver if n["model"] == "WRX-R" else Node)(self, n) for n in self.state["nodes"]]

    def node(self, addr):
        if addr == self.state["stick"]["address"]:
            return self.stick
        for node in self.nodes:
            if node.s["address"] == addr:
                return node
        return None

    def run(self, node, func, args):
        """Runs one RPC on the node; returns (answered, value). An unknown function is dropped."""
        try:
            handler = getattr(node, func)
        except AttributeError:
            return False, None
        before = json.dumps(self.state, sort_keys=True)
        value = handler(*args)
        if json.dumps(self.state, sort_keys=True) != before and os.path.exists(self.path):
            with open(self.path, "w") as f:
                json.dump(self.state, f, indent=2, sort_keys=True)
        return True, value


class Snap(object):
    def __init__(self, license_file=None, funcs=None):
        if license_file is not None:
            raise IOError("license refused (the stand-in radio can't verify one): %s" % license_file)
        self._funcs = dict(funcs or {})
        self._hooks = {}
        self._due = []
        self._source = None
        self._network = None
        self._serial = None
        self._checked = 0

    def set_hook(self, hook, callback):
        self._hooks[hook] = callback

    def add_rpc_func(self, name, func):
        self._funcs[name] = func

    def rpc_source_addr(self):
        return self._source

    def open_serial(self, serial_type, port):
        path = os.environ.get("SNAPCONNECT_NETWORK") or os.path.join(os.path.dirname(__file__), "network.json")
        network = Network(path)
        if network.state["stick"]["port"] != port:
            raise IOError("could not open port %s" % port)
        self._network, self._serial = network, (serial_type, port)
        bridge = _addr(network.state["stick"]["address"])
        self._schedule(lambda: self._hook(hooks.HOOK_SERIAL_OPEN, serial_type, port, bridge))

    def rpc(self, dst, name, *args):
        self._send([_fmt(dst)], name, args)
        return True

    def mcast_rpc(self, group, ttl, name, *args):
        self._send([n.s["address"] for n in self._network.nodes] + [self._network.stick.s["address"]], name, args)
        return True

    def poll(self):
        if self._serial is not None and time.time() - self._checked > 1:
            self._checked = time.time()
            if not os.path.exists(self._network.path):
                serial, self._serial, self._due = self._serial, None, []
                self._hook(hooks.HOOK_SERIAL_CLOSE, *serial)
        now = time.time()
        due = [d for d in self._due if d[0] <= now]
        self._due = [d for d in self._due if d[0] > now]
        for _, action in sorted(due, key=lambda d: d[0]):
            action()

    def _hook(self, hook, *args):
        if hook in self._hooks:
            self._hooks[hook](*args)

    def _schedule(self, action):
        self._due.append((time.time() + LATENCY, action))

    def _send(self, addresses, name, args):
        if self._serial is None:
            return
        for addr in addresses:
            self._schedule(lambda addr=addr: self._deliver(addr, name, args))

    def _deliver(self, addr, name, args):
        node = self._network.node(addr)
        if node is None or not node.hears():
            return
        # callback(reply, func, *args): run func, then send its value back to reply() here.
        reply, func, args = (args[0], args[1], args[2:]) if name == "callback" else (None, name, args)
        answered, value = self._network.run(node, _text(func), args)
        if answered and reply is not None and node.hears():
            self._schedule(lambda: self._receive(addr, _text(reply), value))

    def _receive(self, addr, name, value):
        if name in self._funcs:
            self._source = _addr(addr)
            self._funcs[name](value)
            self._source = None
