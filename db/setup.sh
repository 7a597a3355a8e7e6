#!/usr/bin/env bash
# Installs and starts Debian's MariaDB when needed, loads src/schema.sql and creates
# the account that the README's DRARATIA_CONNSTR uses. Running it twice does no harm.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mysqld_safe >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mysqladmin ping --silent 2>/dev/null; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    mysqld_safe >/dev/null 2>&1 &
    for i in $(seq 1 60); do
        mysqladmin ping --silent 2>/dev/null && break
        sleep 1
    done
    mysqladmin ping --silent
fi

mysql < src/schema.sql
mysql -e "CREATE USER IF NOT EXISTS 'draratia'@'localhost' IDENTIFIED BY 'draratia';
          CREATE USER IF NOT EXISTS 'draratia'@'127.0.0.1' IDENTIFIED BY 'draratia';
          GRANT ALL ON dalsaraproductlines.* TO 'draratia'@'localhost';
          GRANT ALL ON dalsaraproductlines.* TO 'draratia'@'127.0.0.1';"
