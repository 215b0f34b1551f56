#!/usr/bin/env bash
# Builds the program and the stand-ins, puts the sample GalraVia.ini beside the exe (unless one is
# there), starts the e-Fatura service and SQL Server stand-ins, then the program on $DISPLAY (a new
# Xvfb :99 when none is set). The SQL Server stand-in writes its table to stubs/data/.
set -e
cd "$(dirname "$0")"
dotnet build src -v q
dotnet build stubs -v q
cp -n stubs/GalraVia.ini src/bin/Debug/net48/
mono stubs/bin/Debug/net48/ZalraRix.Stubs.exe --api-port 18080 --api-kod ADMIN --api-sifre EFatura.2026 \
  --users stubs/users.json --page-cap 2 --sql-port 14330 --sql-user sa --sql-password Galra.2026 --store stubs/data &
trap 'kill $(jobs -p)' EXIT
if [ -z "$DISPLAY" ]; then
  Xvfb :99 -screen 0 1024x768x24 & export DISPLAY=:99
fi
MONO_REGISTRY_PATH=stubs/registry mono src/bin/Debug/net48/ZalraRix.exe
