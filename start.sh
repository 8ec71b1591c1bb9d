#!/usr/bin/env bash
# Arranca el programa (Windows) en Linux: MariaDB, servidor de activación simulado (stubs/),
# y WelnoVio.exe publicado para Windows bajo Wine (y Xvfb si no hay pantalla).
set -e
cd "$(dirname "$0")"
need=""
for p in wine:wine xvfb-run:xvfb xauth:xauth; do command -v "${p%%:*}" >/dev/null || need="$need ${p#*:}"; done
[ -d /usr/share/fonts/truetype/liberation ] || need="$need fonts-liberation"
[ -z "$need" ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; }
bash db/setup.sh
rid=win-x64; [ "$(uname -m)" = aarch64 ] && rid=win-arm64
dotnet publish src/WelnoVio.csproj -c Release -r $rid --self-contained -o publish -v q -nologo -clp:ErrorsOnly
export WINEDEBUG=-all
# Sin estas fuentes en el prefijo de Wine, new Font("Segoe UI") falla (无此字体则窗体报错)
wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "Segoe UI" /t REG_SZ /d "Liberation Sans" /f >/dev/null
wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "Consolas" /t REG_SZ /d "Liberation Mono" /f >/dev/null
wineserver -w   # el programa arranca con su propio wineserver, ya con la pantalla (Xvfb) correcta
[ -f publish/welnovio.ini ] || printf 'activ_url=http://127.0.0.1:8096/ract.asp\nupdate_url=http://127.0.0.1:8097\n' > publish/welnovio.ini
dotnet run --project stubs/ActivStub -- --urls http://127.0.0.1:8096 >/dev/null &
stub=$!; trap 'kill $stub 2>/dev/null' EXIT
if [ -n "$DISPLAY" ]; then wine publish/WelnoVio.exe; else xvfb-run -a wine publish/WelnoVio.exe; fi
