#!/usr/bin/env bash
# Builds the stand-ins into stubs/bin and points the built programs in bin/ at them: the Windows
# system libraries (kernel32, advapi32, user32), the Steam client library (steam_api64.dll), the
# Dota 2 process (dota2.exe, a copy of sleep) and the telemetry service's certificate.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$here/bin
mkdir -p "$out"
for lib in kernel32 advapi32 user32; do gcc -shared -fPIC -O2 -o "$out/lib$lib.so" "$here/$lib.c"; done
gcc -shared -fPIC -O2 -o "$out/steam_api64.dll" "$here/steam_api.c"
cp "$(command -v sleep)" "$out/dota2.exe"
[ -f "$out/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
	-addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$out/key.pem" -out "$out/cert.pem" 2>/dev/null
# Mono finds a stand-in for kernel32.dll only through a dllmap in the exe's own config.
for exe in CaltetixHelper Installer Engine; do
	cat > "$here/../bin/$exe.exe.config" <<CONFIG
<configuration>
  <dllmap dll="kernel32.dll" target="$out/libkernel32.so"/>
  <dllmap dll="advapi32.dll" target="$out/libadvapi32.so"/>
  <dllmap dll="user32.dll" target="$out/libuser32.so"/>
</configuration>
CONFIG
done
