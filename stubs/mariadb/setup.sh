#!/usr/bin/env bash
# Stand-in for the SQL Server / Oracle metabase server: starts the local MariaDB server and (re)creates
# the metabase `obnolia` and the sample target database `obnolia_sample` on 127.0.0.1:3306, user obnolia.
set -e
cd "$(dirname "$0")"
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql <<'SQL'
DROP DATABASE IF EXISTS obnolia;
DROP DATABASE IF EXISTS obnolia_sample;
CREATE DATABASE obnolia CHARACTER SET utf8mb4;
CREATE DATABASE obnolia_sample CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'obnolia'@'localhost' IDENTIFIED BY 'obnolia';
CREATE USER IF NOT EXISTS 'obnolia'@'127.0.0.1' IDENTIFIED BY 'obnolia';
GRANT ALL ON obnolia.* TO 'obnolia'@'localhost';
GRANT ALL ON obnolia.* TO 'obnolia'@'127.0.0.1';
GRANT ALL ON obnolia_sample.* TO 'obnolia'@'localhost';
GRANT ALL ON obnolia_sample.* TO 'obnolia'@'127.0.0.1';
SQL
for f in metabase.sql odbc.sql assembly.sql; do [ -f "$f" ] && mysql obnolia < "$f"; done
[ -f sample.sql ] && mysql obnolia_sample < sample.sql
echo "MariaDB ready: obnolia, obnolia_sample on 127.0.0.1:3306"
