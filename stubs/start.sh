#!/usr/bin/env bash
# Starts what the jobs and tests need, and can be run again at any time:
# - the Debian packages the project needs, when missing, and the en_GB.UTF-8 locale of env.sh;
# - a throwaway PostgreSQL cluster (data under /tmp) on 127.0.0.1:55432 with the database
#   `enterprise` made afresh from database/*.sql, then tests/data/*.sql;
# - a test CA and a certificate for the outside host names (stubs/out/), trusted by Mono;
# - stubs/services.py, the stand-in for SUNAT, the DNI API, SBS and SMTP (127.0.0.1:8881, :2525).
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
out="$root/stubs/out"
mkdir -p "$out/mail"

missing=""
for package in mono-complete libgdiplus fonts-dejavu-core openssl postgresql-15 locales xmlsec1; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
if ! locale -a | grep -qx en_GB.utf8; then
    sed -i 's/^# *en_GB.UTF-8 UTF-8/en_GB.UTF-8 UTF-8/' /etc/locale.gen
    grep -qx 'en_GB.UTF-8 UTF-8' /etc/locale.gen || echo 'en_GB.UTF-8 UTF-8' >> /etc/locale.gen
    locale-gen >/dev/null
fi

# PostgreSQL
bin=/usr/lib/postgresql/15/bin
data=/tmp/enterprise-pgdata
if [ ! -f "$data/PG_VERSION" ]; then
    rm -rf "$data"
    install -d -o postgres -g postgres "$data"
    runuser -u postgres -- "$bin/initdb" -D "$data" -A trust -U postgres -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! runuser -u postgres -- "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
    runuser -u postgres -- "$bin/pg_ctl" -D "$data" -w -l "$data/server.log" \
        -o "-p 55432 -c listen_addresses=127.0.0.1 -k /tmp" start >/dev/null
fi
export PGHOST=127.0.0.1 PGPORT=55432 PGUSER=postgres PGCLIENTENCODING=UTF8 PGOPTIONS=--client-min-messages=warning
shopt -s nullglob
psql -q -d postgres -c "DROP DATABASE IF EXISTS enterprise WITH (FORCE)" -c "CREATE DATABASE enterprise"
for file in database/*.sql tests/data/*.sql; do
    psql -q -v ON_ERROR_STOP=1 -d enterprise -f "$file" >/dev/null
done

# Certificates for the https host names that the stand-in answers, trusted by Mono
if [ ! -f "$out/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Enterprise test CA $(date +%s)" \
        -keyout "$out/ca.key" -out "$out/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=stand-in" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:api-seguridad.sunat.gob.pe,DNS:api.sunat.gob.pe,DNS:dniruc.apisperu.com,DNS:www.sbs.gob.pe,DNS:www2.sunat.gob.pe\n' > "$out/san.ext"
    openssl x509 -req -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial \
        -days 3650 -extfile "$out/san.ext" -out "$out/server.crt" 2>/dev/null
fi
# cert-sync replaces Mono's machine store with the bundle given: the system's CAs and this one.
cat /etc/ssl/certs/ca-certificates.crt "$out/ca.crt" > "$out/bundle.crt"
cert-sync --quiet "$out/bundle.crt" >/dev/null

# The stand-in services
if ! (exec 3<>/dev/tcp/127.0.0.1/8881) 2>/dev/null; then
    nohup python3 "$root/stubs/services.py" >"$out/services.log" 2>&1 &
fi
for port in 8881 2525; do
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "stand-in not answering on $port" >&2; cat "$out/services.log" >&2; exit 1; }
done
echo "stubs started: PostgreSQL 127.0.0.1:55432 (database enterprise), services 127.0.0.1:8881 and :2525"
