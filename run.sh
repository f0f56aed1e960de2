#!/usr/bin/env bash
# Builds FennoRio TCP Tweaker, prepares the stand-in system folder (.system, git-ignored) and
# starts the program in it under Xvfb and Mono. Arguments pass through: --test, --ui-test.
# See ../shared/DESIGN.md for what Mono does with the program's Windows paths.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
sys="$root/.system"
exe="$root/bin/Debug/net48/FennoRio TCP Tweaker.exe"

dotnet build "$root/FennoRio TCP Tweaker.csproj" -nologo -v q -clp:ErrorsOnly >&2
if [[ ! -x "$root/.tools/powershell/pwsh" ]]; then
  dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools/powershell" >&2
fi

mkdir -p "$sys/state" "$sys/registry" "$sys/WindowsPowerShell/v1.0"
gcc -shared -fPIC -O2 -o "$sys/libkernel32.so" "$root/stubs/kernel32.c"
gcc -shared -fPIC -O2 -o "$sys/libwlanapi.so" "$root/stubs/wlanapi.c"
# Mono starts the relative path WindowsPowerShell\v1.0\powershell.exe only when both spellings exist.
ln -sf "$root/stubs/powershell.exe" "$sys/WindowsPowerShell/v1.0/powershell.exe"
ln -sf "$root/stubs/powershell.exe" "$sys/WindowsPowerShell\\v1.0\\powershell.exe"
hosts="$sys/drivers\\etc\\hosts"
if [[ ! -e "$hosts" ]]; then
  printf '%s\r\n' "# Copyright (c) 1993-2009 Microsoft Corp." "#" \
    "# This is a sample HOSTS file used by Microsoft TCP/IP for Windows." "#" \
    "# localhost name resolution is handled within DNS itself." \
    "#	127.0.0.1       localhost" "#	::1             localhost" > "$hosts"
fi

export PATH="$root/stubs:$PATH"
export STUB_STATE="$sys/state"
export MONO_REGISTRY_PATH="$sys/registry"
export PSModulePath="$root/stubs/modules"
export WLANAPI_DATA="${WLANAPI_DATA-$root/stubs/wlan-networks.txt}"
export LD_LIBRARY_PATH="$sys${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Every ping and TCP probe goes to this machine instead of the public hosts the code names.
export FENNORIO_PROBE_HOST="${FENNORIO_PROBE_HOST:-127.0.0.1}"

cd "$sys"
exec xvfb-run -a -s "-screen 0 1600x1000x24" env LD_PRELOAD="$sys/libkernel32.so" mono "$exe" "$@"
