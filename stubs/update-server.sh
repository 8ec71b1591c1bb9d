#!/usr/bin/env bash
# Stand-in for the update server (update-server.example), which can't be had: publishes the
# program's next version (1.0.1) as the single .exe that Updater downloads, writes the manifest
# /update/welnovio10.json with its real SHA-256 and serves both on 127.0.0.1:8097
# (welnovio.ini: update_url=http://127.0.0.1:8097).
set -e
cd "$(dirname "$0")/.."
dir=stubs/update-www
rid=win-x64; [ "$(uname -m)" = aarch64 ] && rid=win-arm64
dotnet publish src/WelnoVio.csproj -c Release -r $rid --self-contained -p:PublishSingleFile=true -p:Version=1.0.1 \
  -o $dir/update -v q -nologo -clp:ErrorsOnly
sha=$(sha256sum $dir/update/WelnoVio.exe | cut -d' ' -f1)
printf '{"version":"1.0.1","file":"WelnoVio.exe","sha256":"%s","notes":"Versión 1.0.1 (新版本)"}\n' "$sha" > $dir/update/welnovio10.json
exec python3 -m http.server 8097 --bind 127.0.0.1 --directory $dir
