#!/usr/bin/env bash
# Base de datos local (MariaDB) con el esquema y el usuario por defecto de Database.ConnStr.
# Se puede correr varias veces.
set -e
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null && ! command -v mysqld >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null 2>&1 || { mkdir -p /run/mysqld; chown mysql:mysql /run/mysqld; (mysqld_safe >/dev/null 2>&1 &); }
  for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS dornetra CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'price_user'@'127.0.0.1' IDENTIFIED BY 'CHANGE_ME';
GRANT ALL ON dornetra.* TO 'price_user'@'127.0.0.1';
-- bases dornetra_* que crean las pruebas (测试用的旧库等)
GRANT ALL ON `dornetra\_%`.* TO 'price_user'@'127.0.0.1';
SQL
mariadb dornetra < schema.sql
echo "MariaDB listo: dornetra / price_user"
