#!/usr/bin/env bash
# Runs the program once here, against the stand-ins, with the example data: builds it, brings up
# the SQL Server stand-in, the FTPS server, the SMTP server (on rx_emailsetting's port, 8025) and
# the web service stand-in on 127.0.0.1, takes one backup in run/, and shows what reached them.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
SQL_PORT=${SQL_PORT:-14330} FTP_PORT=${FTP_PORT:-2121} SOAP_PORT=${SOAP_PORT:-8089}
dotnet build -c Release "$root" > /dev/null
rm -rf "$root/run"
mkdir -p "$root/run/ftproot/ftp/PharmacyBackup" "$root/run/ScanRx" "$root/run/EsignImage"
cd "$root/run"
export XDG_CONFIG_HOME="$root/run/config"  # this run's Mono trust store, which takes the FTP server's certificate
echo "scanned Rx 1001" > ScanRx/rx1001.jpg
echo "signature for Rx 1001" > EsignImage/rx1001.png
/usr/bin/python3 "$root/stubs/sqlserver.py" "$SQL_PORT" data Pharmacy "$root/src/Schema.sql" Pharmacy "$root/example/data.sql" > sqlserver.log 2>&1 &
/usr/bin/python3 "$root/stubs/ftps.py" "$FTP_PORT" ftproot backupuser '<FTP_PASSWORD>' > ftp.log 2>&1 &
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:8025 > mail.log 2>&1 &
/usr/bin/python3 "$root/stubs/webservice.py" "$SOAP_PORT" webservice.txt > webservice.log 2>&1 &
trap 'kill $(jobs -p) 2> /dev/null' EXIT
sleep 3
encode() { printf %s "$1" | base64 -w0; }
printf 'DBCONFIG|#|%s\nHISTORYDBCONFIG|#|%s\nFTPIP|#|127.0.0.1:%s\nFTPUSER|#|backupuser\nFTPPASSWORD|#|%s\nWEBSERVICEURL|#|http://127.0.0.1:%s/GARLADORWebService.asmx\n' \
    "$(encode "Data Source=127.0.0.1,$SQL_PORT;Initial Catalog=Pharmacy;User ID=sa;Password=x;")" \
    "$(encode "Data Source=127.0.0.1,$SQL_PORT;Initial Catalog=MySecureAdminDB;User ID=sa;Password=x;")" \
    "$FTP_PORT" "$(encode '<FTP_PASSWORD>')" "$SOAP_PORT" > 'C:\AdvancedRx\advrxconfig.txt'
PATH="$root/stubs:$PATH" mono "$root/bin/Release/net48/AdvancedRxCloudBackupApp.exe" < /dev/null
echo; echo "== On the FTP server:"; find ftproot -type f
echo "== The web service recorded:"; cat webservice.txt
echo "== Mail:"; cat mail.log
