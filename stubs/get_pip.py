"""Stand-in (stubs/) for the get-pip script, which can't be had here: installs pip with this
Python's own ensurepip."""
import ensurepip

ensurepip.bootstrap(upgrade=True, default_pip=True)
