#!/bin/sh
# Post-install step: prints nothing on success; any output fails the install.
echo "installed" > installed.txt || echo "cannot write installed.txt"
