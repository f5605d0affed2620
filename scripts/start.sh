#!/usr/bin/env bash
# Starts the program: installs what is missing, builds, starts PostgreSQL (creating the database when new)
# and serves the application root src/MIROVIA.Services.LY.WebApi. Stop it with scripts/stop.sh.
INSTANCE=start
source "$(dirname "$0")/lib.sh"
HTTP_PORT=${HTTP_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
STUBS_PORT=${STUBS_PORT:-8090}
install_missing
build
start_postgres
create_database mirovia_ly
stop_program
stop_stubs
start_stubs "$STUBS_PORT"
start_program "$APP_SOURCE" "$HTTP_PORT" "$FASTCGI_PORT"
echo "Back end is running at http://127.0.0.1:$HTTP_PORT/api/{controller}/{action} (logs: $APP_SOURCE/Logs)"
