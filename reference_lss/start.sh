#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:8080 (nginx in front of Mono's FastCGI host)
# until it is stopped; then it stops both.
set -e
cd "$(dirname "$0")"
dotnet build reference_lss.csproj -nologo -v q
cd src
mkdir -p keys
fastcgi-mono-server4 --applications=/:. --socket=tcp:127.0.0.1:9000 & fastcgi=$!
nginx -p "$PWD/" -c "$PWD/../nginx.conf" -e stderr & web=$!
trap 'kill $fastcgi $web 2>/dev/null' EXIT
trap 'exit 143' TERM INT
wait -n
