#!/usr/bin/env bash
# Installs what is missing (Debian packages), builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel xvfb xauth libgdiplus gcc make libc6-dev libx11-dev libxres-dev openssl ca-certificates ca-certificates-mono cups-daemon cups-client"
missing=""
for p in $packages; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
export MONO_IOMAP=all
# The tests run several WinForms threads in one process; Mono's X input method support creates
# its input contexts without the lock its event loop holds, which now and then crashes the run.
export MONO_WINFORMS_XIM_STYLE=disabled
dotnet build Security.sln
# Printers come from CUPS; the help and network buttons reach the programs of stubs/Shell.
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
bash stubs/Shell/register.sh
# Xvfb resets when its last client leaves and refuses the clients that connect meanwhile; the
# tests' programs come and go, so it runs with -noreset (the screen is xvfb-run's own default).
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test Security.sln --no-build
