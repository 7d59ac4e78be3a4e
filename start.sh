#!/usr/bin/env bash
# Starts the service at http://127.0.0.1:${PORT:-8080}/DataService.asmx: builds it, makes
# web/App_Data/GlobalService.db from web/App_Data/schema.sql when it is missing, then runs
# fastcgi-mono-server4 (on 127.0.0.1:${FASTCGI_PORT:-9000}) behind nginx, in the foreground.
# Ctrl-C stops both.
set -eu
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
dotnet build GlobalService.csproj -nologo -v quiet -clp:ErrorsOnly
[ -f web/App_Data/GlobalService.db ] || sqlite3 web/App_Data/GlobalService.db < web/App_Data/schema.sql
run=$(mktemp -d)
sed -e "s|@RUN@|$run|g; s|@WEB@|$PWD/web|g; s|@PORT@|$PORT|g; s|@FASTCGI_PORT@|$FASTCGI_PORT|g" nginx.conf > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" &
fastcgi=$!
nginx -e "$run/error.log" -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $fastcgi $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$PORT/DataService.asmx (Ctrl-C stops)"
wait -n $fastcgi $web
