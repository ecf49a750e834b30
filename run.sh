#!/usr/bin/env bash
# bash run.sh test         installs what is missing, builds, and runs the tests
# bash run.sh start [URL]  installs what is missing, builds, and serves at URL (default http://localhost:8080/)
#                          on the stand-in company database ./sage100.db (made from stubs/sage100.sql if missing)
set -euo pipefail
cd "$(dirname "$0")"
missing=$(for p in mono-complete unixodbc libsqliteodbc sqlite3; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq $missing
fi
case "${1:-}" in
  test)
    dotnet test tests/Telsanex.Tests ;;
  start)
    dotnet build src -c Release --nologo -v quiet -clp:ErrorsOnly
    [ -f sage100.db ] || sqlite3 sage100.db < stubs/sage100.sql
    ODBCINI="$PWD/stubs/odbc.ini" exec mono src/bin/Release/net48/Telsanex.exe "${@:2}" ;;
  *)
    echo "usage: bash run.sh test | start [URL]" >&2; exit 2 ;;
esac
