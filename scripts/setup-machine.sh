#!/usr/bin/env bash
# Installs what this machine lacks to build, run and test the product (Debian packages). Safe to run twice.
set -euo pipefail
packages=(mono-complete mono-4.0-service mono-fastcgi-server4 nginx-light dovecot-imapd openssl sqlite3 curl python3-aiosmtpd slapd)
missing=()
for p in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q
  apt-get install -y -q "${missing[@]}"
fi
command -v dotnet >/dev/null || { echo "the dotnet SDK is needed to build" >&2; exit 1; }
echo "machine set up"
