#!/bin/bash
# On a clean checkout: installs what is missing, starts the local test servers, builds and runs the tests.
set -e
cd "$(dirname "$0")/.."
need=""
for p in mono-devel xvfb xauth openssh-server vsftpd inetutils-telnetd socat tinyproxy dante-server; do
  dpkg -s $p >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
tests/servers.sh
dotnet build Suite.slnx
xvfb-run -a dotnet test tests/Tests.csproj --no-build
