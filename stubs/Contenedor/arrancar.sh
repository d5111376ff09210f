#!/usr/bin/env bash
# Starts the program as its users run it: the intercom stand-ins for the sample's addresses in the background
# (PORTEROS, by default 127.0.0.2 127.0.0.3; their output in stubs/Contenedor/bin/portero2n-<IP>.log), then the
# container in the foreground (under xvfb-run when there is no DISPLAY). The stand-ins end when it ends.
set -e
cd "$(dirname "$0")/../.."
bash stubs/certificado.sh
dotnet build stubs/Contenedor/Contenedor.csproj -nologo -v q >/dev/null
dotnet build stubs/Portero2N/Portero2N.csproj -nologo -v q >/dev/null
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
for ip in ${PORTEROS-127.0.0.2 127.0.0.3}; do
  mono stubs/Portero2N/bin/Debug/net48/Portero2N.exe "$ip" < /dev/null > "stubs/Contenedor/bin/portero2n-$ip.log" 2>&1 &
  pids+=($!)
done
if [ -n "${DISPLAY:-}" ]; then
  mono stubs/Contenedor/bin/Debug/net48/Contenedor.exe
else
  xvfb-run -a -s -noreset mono stubs/Contenedor/bin/Debug/net48/Contenedor.exe
fi
