#!/usr/bin/env bash
# Stand-in for the content server (BookEnd): starts it on https://127.0.0.1:PORT/BookEnd/.
# Usage: start.sh PORT [DATADIR]   (DATADIR defaults to stubs/BookendServer/data)
# Makes a self-signed certificate for 127.0.0.1 in stubs/BookendServer/cert if missing, has the
# machine (ca-certificates) and Mono (cert-sync) trust it, builds the server if it is not built,
# and runs it in the foreground (exec, so the caller's process id is the server's).
set -euo pipefail

PORT="${1:?usage: start.sh PORT [DATADIR]}"
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
DATADIR="${2:-$DIR/data}"
CERTDIR="$DIR/cert"
TRUSTED=/usr/local/share/ca-certificates/bookend-server-127.0.0.1.crt
SUDO=""
[ "$(id -u)" -eq 0 ] || SUDO=sudo

# Servers started at the same time make and trust one certificate, one after another.
mkdir -p "$CERTDIR"
exec 9>"$CERTDIR/.lock"
flock 9
if [ ! -f "$CERTDIR/server.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$CERTDIR/server.key" -out "$CERTDIR/server.crt" 2>/dev/null
    # Mono reads only the older PKCS#12 ciphers.
    openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
        -inkey "$CERTDIR/server.key" -in "$CERTDIR/server.crt" -out "$CERTDIR/server.pfx"
fi

if ! cmp -s "$CERTDIR/server.crt" "$TRUSTED"; then
    $SUDO cp "$CERTDIR/server.crt" "$TRUSTED"
    $SUDO update-ca-certificates >/dev/null
    $SUDO cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
flock -u 9
exec 9>&-

EXE="$DIR/bin/Debug/net48/BookendServer.exe"
[ -f "$EXE" ] || [ ! -f "$DIR/bin/Release/net48/BookendServer.exe" ] || EXE="$DIR/bin/Release/net48/BookendServer.exe"
[ -f "$EXE" ] || dotnet build "$DIR/BookendServer.csproj" -nologo -v q >&2

mkdir -p "$DATADIR"
exec mono "$EXE" "$PORT" "$DATADIR" "$CERTDIR/server.pfx"
