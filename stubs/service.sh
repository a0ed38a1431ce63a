#!/usr/bin/env bash
# Stand-in for the Windows service control manager: starts one service exe under Mono's
# mono-service, in the foreground. Usage: service.sh <service exe> [service arguments...]
# SIGTERM to the pid in <service exe>.lock stops the service through OnStop.
set -e
exe=$(readlink -f "$1")
shift
dir=$(dirname "$exe")
# Application.ExecutablePath names mono-service.exe here, so the service reads its settings and
# writes its log beside a link to it in the service's own folder.
ln -sf /usr/lib/mono/4.5/mono-service.exe "$dir/mono-service.exe"
ln -sf GarroVik.exe.config "$dir/mono-service.exe.config"
export MONO_IOMAP=all
exec mono "$dir/mono-service.exe" -l:"$exe.lock" -d:"$dir" "$exe" "$@"
