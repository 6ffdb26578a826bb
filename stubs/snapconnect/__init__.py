"""Stand-in for Synapse's `snapconnect` package (stubs/): no SNAP Stick radio or WSS nodes exist
on the machines this project is built on, so `snap.Snap` simulates the stick and a small network
of WRX-R, WR and WTX-M nodes whose state lives in a JSON network file (see snap.py)."""
