#!/usr/bin/env bash
# The README's test command: installs what is missing (Debian packages), starts the stand-ins
# (stubs/start.sh) and Xvfb when no display is set, builds and runs the tests.
set -e
cd "$(dirname "$0")/.."
faltan=$(for p in mono-complete ca-certificates-mono xvfb xdotool openssl python3-aiosmtpd; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$faltan" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $faltan
fi
bash stubs/start.sh
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 &
    export DISPLAY=:99
fi
export MONO_IOMAP=all
dotnet test tests/BrivoNia.Tests
