#!/usr/bin/env bash
# Builds the site, starts MariaDB with the database, its user and the schema,
# and serves the page with fastcgi-mono-server4 behind nginx on http://127.0.0.1:8080/.
set -e
cd "$(dirname "$0")"
dotnet build src/UploadStockFile.csproj -nologo -v q
mkdir -p run
service mariadb start
mysql -e "create database if not exists stockcount default charset utf8mb4;
  create user if not exists 'stockcount'@'localhost' identified by 'stockcount';
  grant all on stockcount.* to 'stockcount'@'localhost';"
mysql stockcount < db/schema.sql
[ -f run/nginx.pid ] && nginx -p "$PWD/" -c deploy/nginx.conf -s stop 2>/dev/null || true
pkill -f fastcgi-mono-server4 || true
sleep 1
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 &
nginx -p "$PWD/" -c deploy/nginx.conf
echo "Serving http://127.0.0.1:8080/UploadStockFile.aspx?ShopID=1&StaffID=1&StockType=1"
