#!/usr/bin/env bash
# Starts the client starter with the stand-ins of stubs/: builds everything into run/, installs
# the stand-in application 1.0.0 beside the starter (when none is installed yet), packs the
# stand-in application 2.0.0 as the update package of the release folder, starts the update
# service stand-in, then the starter with the arguments given. Needs mono and zip.
set -e
cd "$(dirname "$0")/.."
address=http://localhost:8731/ClientStarterService
build() { out=$(dotnet build "$@" -nologo -v q) || { echo "$out"; exit 1; }; }
build src -o run
build stubs/UpdateService -o run/service
build stubs/App -o run/app2 -p:Version=2.0.0
build stubs/App -o run/app1
[ -f run/DorbeRixApp.exe ] || cp run/app1/DorbeRixApp.exe run/
rm -rf run/releases && cp -r stubs/UpdateService/releases run/releases
if grep -qi "<IsZip>true" run/releases/dorberix-app/release.xml; then
    (cd run/app2 && zip -q ../releases/dorberix-app/package DorbeRixApp.exe && mv ../releases/dorberix-app/package.zip ../releases/dorberix-app/package)
else
    cp run/app2/DorbeRixApp.exe run/releases/dorberix-app/package
fi
mono run/service/UpdateService.exe run/releases "$address" &
service=$!
trap 'kill $service' EXIT
sleep 2
mono run/ClientStarter.exe "$@"
# After an update the starter restarts itself; the service stays up until that one ends too.
while pgrep -f "run/ClientStarter.exe" >/dev/null; do sleep 1; done
