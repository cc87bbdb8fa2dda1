#!/usr/bin/env bash
# Stand-in for the host's environment: starts PostgreSQL, creates the databases evralia (examples) and
# evralia_test (tests) with both schema files, makes the client certificates under run/cert/BZ (the
# working folder of the example) and starts the stand-in server (stubs/Server) on 127.0.0.1:8090.
# It can run twice.
set -euo pipefail
cd "$(dirname "$0")/.."
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
sql() { su postgres -c "psql -qtAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'evralia'")" = 1 ] || sql "CREATE ROLE evralia LOGIN PASSWORD 'evralia'"
for db in evralia evralia_test; do
    [ "$(sql "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] || su postgres -c "createdb -O evralia $db"
    PGPASSWORD=evralia PGOPTIONS="-c client_min_messages=warning" psql -q -h 127.0.0.1 -U evralia -d "$db" -f src/schema.sql -f stubs/schema.sql
done

mkdir -p run/cert/BZ
if [ ! -f run/cert/BZ/mdb-siavr_2024.pfx ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=evralia-client \
        -keyout run/cert/client.key -out run/cert/client.crt 2>/dev/null
    # The password of the first is the setting client_certificate_password; that of the second, which the
    # vaccination calls load, is the setting EVRALIA_VacciniAVR_certificate_password.
    openssl pkcs12 -export -legacy -in run/cert/client.crt -inkey run/cert/client.key \
        -passout pass:evralia -out run/cert/BZ/client.pfx
    openssl pkcs12 -export -legacy -in run/cert/client.crt -inkey run/cert/client.key \
        -passout 'pass:<certificate-password>' -out run/cert/BZ/mdb-siavr_2024.pfx
fi

dotnet build stubs/Server -c Release -v q -nologo >/dev/null
pkill -f 'Server.dll --port 8090 ' || true
nohup dotnet stubs/Server/bin/Release/net10.0/Server.dll --port 8090 --data stubs/data > run/server.log 2>&1 &
for _ in $(seq 50); do
    curl -s -o /dev/null http://127.0.0.1:8090/vaccini.json && exit 0
    sleep 0.2
done
echo "the stand-in server did not start: see run/server.log" >&2
exit 1
