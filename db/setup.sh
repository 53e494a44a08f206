#!/usr/bin/env bash
# Installs Debian's mariadb-server where it is missing, starts it, creates the databases userdirectory (for runs)
# and userdirectory_test (for the tests) with their user, and loads the schema. Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin"

if ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent &>/dev/null; then
    service mariadb start >/dev/null
    for i in $(seq 30); do
        mariadb-admin ping --silent &>/dev/null && break
        sleep 1
    done
fi

for database in userdirectory userdirectory_test; do
    mariadb -u root <<SQL
CREATE DATABASE IF NOT EXISTS $database;
CREATE USER IF NOT EXISTS 'userdirectory'@'localhost' IDENTIFIED BY 'userdirectory';
GRANT ALL ON $database.* TO 'userdirectory'@'localhost';
SQL
    mariadb -u root "$database" < Schema.sql
done
