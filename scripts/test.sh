#!/usr/bin/env bash
# Builds, installs what is missing, starts PostgreSQL, the stand-ins for outside services and the program on test ports with a new test database,
# runs the tests, and stops what it started (KEEP_RUNNING=1 leaves the program running for tries by hand).
INSTANCE=test
source "$(dirname "$0")/lib.sh"
HTTP_PORT=${TEST_HTTP_PORT:-18080}
FASTCGI_PORT=${TEST_FASTCGI_PORT:-19000}
TEST_DB=${TEST_DB:-mirovia_ly_test}
STUBS_PORT=${TEST_STUBS_PORT:-18090}
install_missing
build
start_postgres
create_database $TEST_DB fresh
# The test application root: a copy of the real one, pointed at the test database.
rm -rf "$RUN/app" && mkdir -p "$RUN/app"
cp -r "$APP_SOURCE/bin" "$APP_SOURCE/Global.asax" "$RUN/app/"
mkdir -p "$RUN/app/Image"  # uploads are saved here before going to object storage
sed -e "s/Database=mirovia_ly;/Database=$TEST_DB;/" -e "s#127.0.0.1:8090#127.0.0.1:$STUBS_PORT#g" -e "s#127.0.0.1:8091#127.0.0.1:$((STUBS_PORT + 1))#g" "$APP_SOURCE/Web.config" > "$RUN/app/Web.config"
stop_program
stop_stubs
[ -n "${KEEP_RUNNING:-}" ] || trap 'stop_program; stop_stubs' EXIT
start_stubs $STUBS_PORT
start_program "$RUN/app" $HTTP_PORT $FASTCGI_PORT
export LY_TEST_URL="http://127.0.0.1:$HTTP_PORT" LY_TEST_APPROOT="$RUN/app" \
  LY_TEST_DB="Host=127.0.0.1;Port=5432;Database=$TEST_DB;Username=$DB_USER;Password=$DB_USER"
set -o pipefail
dotnet test "$ROOT/tests/MIROVIA.Services.LY.Tests/MIROVIA.Services.LY.Tests.csproj" -nologo -v q --logger "console;verbosity=normal" "$@" | tee "$RUN/test.log"
# The closing line in the plain form: "N passed, N failed".
echo "$(sed -n 's/^ *Passed: *\([0-9]*\)$/\1/p' "$RUN/test.log" | tail -n 1 | grep . || echo 0) passed, $(sed -n 's/^ *Failed: *\([0-9]*\)$/\1/p' "$RUN/test.log" | tail -n 1 | grep . || echo 0) failed"
