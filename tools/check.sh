#!/usr/bin/env bash
# Builds everything into out/ and runs the tests. Run as root on Debian 12: installs what is missing.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
cd "$repo"

packages=(gcc libspandsp-dev libtiff-dev libmagickwand-6.q16-6 ghostscript libasound2 pkexec dbus polkitd procps
  iproute2 sip-tester busybox isc-dhcp-client ndisc6 dnsutils curl chromium xdg-utils)
missing=()
for p in "${packages[@]}"; do dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

# Native helpers (fax and network) and the MagickWand 7 name pointing at Debian's ImageMagick 6.
mkdir -p out/cli
gcc -shared -fPIC -O2 -Wall -o out/libfaxsend.so native/faxsend.c -lspandsp -ltiff
gcc -shared -fPIC -O2 -Wall -o out/libhikari_tiff.so native/hikari_tiff.c -ltiff
gcc -shared -fPIC -O2 -Wall -o out/libhikari_net.so native/hikari_net.c
wand=$(ls /usr/lib/x86_64-linux-gnu/libMagickWand-6.Q16.so.6 /usr/lib/*/libMagickWand-6.Q16.so.6 2>/dev/null | head -n 1)
ln -sf "$wand" out/libMagickWand-7.Q16.so.10
cp -P out/lib*.so* out/cli/

dotnet publish src/Desktop/HikariDenwaSimulator.Desktop.csproj -c Release -o out --nologo -v q
dotnet publish src/Cli/HikariDenwaSimulator.Linux.csproj -c Release -o out/cli --nologo -v q

# What the tests need running: the system bus and polkit for pkexec.
# A pid file left by a bus that no longer runs keeps dbus-daemon from starting.
if ! pgrep -x dbus-daemon >/dev/null; then mkdir -p /run/dbus; rm -f /run/dbus/pid; dbus-daemon --system --fork; fi
pgrep -x polkitd >/dev/null || (/usr/lib/polkit-1/polkitd --no-debug >/dev/null 2>&1 &)

export XDG_CONFIG_HOME="$repo/stubs"
results="$repo/out/test-results"
rm -rf "$results"
status=0
dotnet test tests/HikariDenwaSimulator.Tests -c Release --nologo --logger "trx;LogFileName=results.trx" \
  --results-directory "$results" || status=$?
counters=$(grep -o '<Counters [^>]*>' "$results/results.trx" 2>/dev/null || true)
passed=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<<"$counters"); failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<<"$counters")
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
