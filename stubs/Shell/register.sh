#!/usr/bin/env bash
# Registers the shell stand-ins of this folder on this machine (as root):
# - browser as the program for HTML files, HKEY_CLASSES_ROOT\htmlfile\shell\open\command in Mono's
#   registry (${MONO_REGISTRY_PATH:-/etc/mono/registry}), where the help button looks it up;
# - InetCpl.Cpl on the PATH (/usr/local/bin), where Mono's shell execute finds the Internet
#   settings panel the network button opens.
set -euo pipefail
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
KEY="${MONO_REGISTRY_PATH:-/etc/mono/registry}/ClassesRoot/htmlfile/shell/open/command"
chmod +x "$DIR/browser" "$DIR/InetCpl.Cpl"
mkdir -p "$KEY"
printf '<values>\n<value name=""\ntype="string">&quot;%s/browser&quot; &quot;%%1&quot;</value>\n</values>\n' "$DIR" > "$KEY/values.xml"
ln -sf "$DIR/InetCpl.Cpl" /usr/local/bin/InetCpl.Cpl
