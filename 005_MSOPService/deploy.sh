#!/usr/bin/env bash
# Installs the built helper where the add-ins start it: %APPDATA%\HoGoAddIn.2.02\MSOPService.exe,
# which is $HOME/.config/HoGoAddIn.2.02 under Mono with MONO_IOMAP=all. The add-ins also look for
# a process named MSOPService, and a plain .exe runs as mono-sgen, so the helper is bundled with
# mkbundle into a native program whose process carries its own name. mkbundle does not apply an
# assembly's own .config, so the dllmap to the user32 stand-in (installed beside it) goes into the
# bundle's Mono config.
# Usage: deploy.sh [build output folder, default bin/Debug/net48]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$(cd "${1:-$here/bin/Debug/net48}" && pwd)"
dest="${XDG_CONFIG_HOME:-$HOME/.config}/HoGoAddIn.2.02"
mkdir -p "$out/bundle"
sed "s|</configuration>|\t<dllmap dll=\"i:user32.dll\" target=\"$dest/libuser32.so\" os=\"!windows\" />\n</configuration>|" \
  /etc/mono/config > "$out/bundle/mono.config"
# mkbundle looks for assemblies in the current folder first, so it runs beside the built ones.
cd "$out"
mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config "$out/bundle/mono.config" \
  -L "$out" -o "$out/bundle/MSOPService.exe" MSOPService.exe
# install replaces the files without writing into them, so a running helper does not block it.
install -D -m 644 libuser32.so "$dest/libuser32.so"
install -D -m 755 "$out/bundle/MSOPService.exe" "$dest/MSOPService.exe"
