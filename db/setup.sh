#!/bin/bash
# Installs Debian's mariadb-server when missing, starts it, and creates the databases hrdd (the
# service's) and hrdd_test (the tests'), their user hrdd and the schema. Safe to run again: rows stay.
set -e
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for db in hrdd hrdd_test; do
  mariadb -e "CREATE DATABASE IF NOT EXISTS $db CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS 'hrdd'@'localhost' IDENTIFIED BY 'hrdd';
    GRANT ALL ON $db.* TO 'hrdd'@'localhost';"
  mariadb $db < schema.sql
done
