#!/usr/bin/env bash
# Shared by start.sh, test.sh and stop.sh: installs what is missing, builds, and starts PostgreSQL and the program
# (fastcgi-mono-server4 behind nginx, both on 127.0.0.1) for one instance named by $INSTANCE.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
APP_SOURCE="$ROOT/src/MIROVIA.Services.LY.WebApi"
SCHEMA="$ROOT/src/MIROVIA.Services.LY.DAL/Sql/schema.sql"
RUN="$ROOT/.run/$INSTANCE"
DB_USER=mirovia

install_missing() {
  local need=()
  command -v mono >/dev/null 2>&1 && command -v mcs >/dev/null 2>&1 || need+=(mono-complete)
  command -v fastcgi-mono-server4 >/dev/null 2>&1 || need+=(mono-fastcgi-server4)
  command -v nginx >/dev/null 2>&1 || need+=(nginx-light)
  [ -x /usr/lib/postgresql/15/bin/postgres ] || need+=(postgresql)
  command -v curl >/dev/null 2>&1 || need+=(curl)
  [ -f /usr/share/fonts/truetype/arphic-gbsn00lp/gbsn00lp.ttf ] || need+=(fonts-arphic-gbsn00lp)  # a font with Chinese and Latin glyphs for the PDFs
  command -v tesseract >/dev/null 2>&1 && [ -f /usr/share/tesseract-ocr/5/tessdata/chi_sim.traineddata ] || need+=(tesseract-ocr tesseract-ocr-chi-sim)  # the OCR stand-in reads images with it
  if [ ${#need[@]} -gt 0 ]; then
    echo "installing: ${need[*]}"
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
  fi
}

build() {
  dotnet build "$ROOT/MIROVIA.Services.LY.slnx" -nologo -v q -clp:ErrorsOnly
}

psql_admin() {
  su postgres -c "psql -q -v ON_ERROR_STOP=1 $*"
}

start_postgres() {
  [ -n "$(pg_lsclusters -h | awk '$1==15 && $2=="main"')" ] || pg_createcluster 15 main
  pg_lsclusters -h | awk '$1==15 && $2=="main" {print $4}' | grep -q online || pg_ctlcluster 15 main start
  for _ in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
  psql_admin -tAc "\"select 1 from pg_roles where rolname='$DB_USER'\"" | grep -q 1 \
    || psql_admin -c "\"create role $DB_USER login password '$DB_USER'\""
}

# create_database NAME [fresh]: creates NAME with the schema when it is new (always when fresh).
create_database() {
  local name=$1
  if [ "${2:-}" = fresh ]; then psql_admin -c "\"drop database if exists $name with (force)\""; fi
  if ! psql_admin -tAc "\"select 1 from pg_database where datname='$name'\"" | grep -q 1; then
    psql_admin -c "\"create database $name owner $DB_USER encoding 'UTF8' template template0\""
    PGPASSWORD=$DB_USER psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U $DB_USER -d "$name" -f "$SCHEMA" >/dev/null
  fi
}

# start_program APPROOT HTTP_PORT FASTCGI_PORT: serves APPROOT and waits until it answers.
start_program() {
  local approot=$1 http=$2 fcgi=$3
  mkdir -p "$RUN/nginx-temp"
  cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/nginx-temp/body;
  fastcgi_temp_path $RUN/nginx-temp/fastcgi;
  proxy_temp_path $RUN/nginx-temp/proxy;
  uwsgi_temp_path $RUN/nginx-temp/uwsgi;
  scgi_temp_path $RUN/nginx-temp/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$http;
    root $approot;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
CONF
  echo "$approot" > "$RUN/approot"
  # The server writes its own pid; setsid -f detaches it, so that nothing waits for it.
  (cd "$approot" && setsid -f sh -c 'echo $$ > "$0"; exec fastcgi-mono-server4 "$@"' "$RUN/fastcgi.pid" \
    /applications=/:"$approot" /socket=tcp:127.0.0.1:$fcgi < /dev/null > "$RUN/fastcgi.log" 2>&1)
  nginx -c "$RUN/nginx.conf" < /dev/null > "$RUN/nginx.out" 2>&1
  for _ in $(seq 1 120); do
    if curl -sf -o /dev/null -m 60 -X POST -H 'Content-Type: application/json' -d '{}' "http://127.0.0.1:$http/api/PortInfo/SelectPortInfo"; then
      return 0
    fi
    sleep 1
  done
  echo "the program did not answer on port $http; see $RUN/fastcgi.log" >&2
  return 1
}

stop_program() {
  [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s quit 2>/dev/null || true
  if [ -f "$RUN/fastcgi.pid" ]; then
    # A changed Web.config unloads the application, which runs Application_End; then the server stops.
    touch "$(cat "$RUN/approot")/Web.config" && sleep 2
    kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
    rm -f "$RUN/fastcgi.pid"
  fi
}

# start_stubs PORT: starts the stand-ins for outside services (stubs/OutsideServices) on 127.0.0.1:PORT.
start_stubs() {
  local port=$1
  mkdir -p "$RUN"
  setsid -f sh -c 'echo $$ > "$0"; exec mono "$@"' "$RUN/stubs.pid" "$ROOT/stubs/OutsideServices/bin/OutsideServices.exe" "$port" \
    < /dev/null > "$RUN/stubs.log" 2>&1
  for _ in $(seq 1 30); do
    curl -s -o /dev/null "http://127.0.0.1:$port/" && return 0
    sleep 1
  done
  echo "the stand-ins did not answer on port $port; see $RUN/stubs.log" >&2
  return 1
}

stop_stubs() {
  if [ -f "$RUN/stubs.pid" ]; then
    kill "$(cat "$RUN/stubs.pid")" 2>/dev/null || true
    rm -f "$RUN/stubs.pid"
  fi
}
