#!/usr/bin/env bash
# Installs and starts what the program needs on this machine: Mono, MariaDB (in place of
# dbmysql4.example) and pyftpdlib (in place of the SARV FTP servers). Safe to run twice; run as root.
set -e
cd "$(dirname "$0")"

export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete mariadb-server python3-pyftpdlib

/etc/init.d/mariadb start
mysql < db/schema.sql
mysql <<'SQL'
CREATE USER IF NOT EXISTS 'sa'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
CREATE USER IF NOT EXISTS 'sa'@'%' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL PRIVILEGES ON db_sarv_radio.* TO 'sa'@'localhost';
GRANT ALL PRIVILEGES ON db_sarv_radio.* TO 'sa'@'%';
FLUSH PRIVILEGES;
SQL

grep -q 'dbmysql4.example' /etc/hosts || echo '127.0.0.1 dbmysql4.example' >> /etc/hosts
