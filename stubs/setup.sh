#!/usr/bin/env bash
# Sets up the stand-in for SQL Server: installs and starts MariaDB when needed, creates the console's login,
# recreates the databases dbo, config, dashboard and admin (one per T-SQL schema), and applies
# src/SelleRia.Console/SQL/*.sql through the SQL Server stand-in (stubs/ApplySql).
# Run as root on Debian; idempotent; needs no systemd and no input.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(dirname "$here")"
settings="$root/src/SelleRia.Console/appsettings.json"
sql_dir="$root/src/SelleRia.Console/SQL"

# --- MariaDB installed and running
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    echo "Installing mariadb-server..."
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    echo "Starting MariaDB..."
    if ! { command -v service >/dev/null && service mariadb start </dev/null >/dev/null 2>&1; }; then
        install -d -o mysql -g mysql /run/mysqld
        nohup mysqld_safe </dev/null >/dev/null 2>&1 &
    fi
    for _ in $(seq 1 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
    if ! mariadb-admin ping --silent >/dev/null 2>&1; then
        echo "MariaDB did not start." >&2
        exit 1
    fi
fi

# --- the console's connection string
connection="$(grep -o '"DefaultConnection"[[:space:]]*:[[:space:]]*"[^"]*"' "$settings" | head -n 1 | sed 's/^[^:]*:[[:space:]]*"//; s/"$//')"
if [ -z "$connection" ]; then
    echo "No ConnectionStrings:DefaultConnection in $settings." >&2
    exit 1
fi

user=""
password=""
IFS=';' read -ra pairs <<<"$connection"
for pair in "${pairs[@]}"; do
    key="$(printf '%s' "${pair%%=*}" | tr -d '[:space:]' | tr '[:upper:]' '[:lower:]')"
    value="$(printf '%s' "${pair#*=}" | sed 's/^[[:space:]]*//; s/[[:space:]]*$//')"
    case "$key" in
        userid | uid | user | username) user="$value" ;;
        password | pwd) password="$value" ;;
    esac
done
if [ -z "$user" ]; then
    echo "The connection string in $settings names no User Id." >&2
    exit 1
fi

# A MariaDB string literal (backslash and quote escaped).
quote() {
    local s="${1//\\/\\\\}"
    printf "'%s'" "${s//\'/\'\'}"
}

# --- login and fresh databases
echo "Creating login $user and fresh databases dbo, config, dashboard, admin..."
u="$(quote "$user")"
p="$(quote "$password")"
{
    for host in 127.0.0.1 localhost; do
        echo "CREATE USER IF NOT EXISTS $u@'$host' IDENTIFIED BY $p;"
        echo "ALTER USER $u@'$host' IDENTIFIED BY $p;"
        echo "GRANT ALL PRIVILEGES ON *.* TO $u@'$host';"
    done
    for db in dbo config dashboard admin tsql_standin; do
        echo "DROP DATABASE IF EXISTS $db;"
    done
    for db in dbo config dashboard admin; do
        echo "CREATE DATABASE $db CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;"
    done
} | mariadb -u root

# --- the schema, through the stand-in
echo "Applying $sql_dir/*.sql..."
dotnet run --project "$here/ApplySql/ApplySql.csproj" -- "$connection" "$sql_dir"

echo "SQL Server stand-in ready: MariaDB on 127.0.0.1, login $user."

# --- the host stand-ins (stubs/HostStandIns): a self-signed certificate for localhost, made when missing,
# for the SMTP stand-in's STARTTLS, and trusted by this machine so that MailKit accepts it.
cert_dir="$here/HostStandIns/certs"
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssl ca-certificates
fi
if [ ! -f "$cert_dir/localhost.pfx" ]; then
    echo "Making the localhost certificate of the SMTP stand-in..."
    mkdir -p "$cert_dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$cert_dir/localhost.key" -out "$cert_dir/localhost.crt" 2>/dev/null
    openssl pkcs12 -export -in "$cert_dir/localhost.crt" -inkey "$cert_dir/localhost.key" \
        -out "$cert_dir/localhost.pfx" -passout pass:
fi
if ! cmp -s "$cert_dir/localhost.crt" /usr/local/share/ca-certificates/selleria-localhost.crt; then
    echo "Trusting the localhost certificate of the SMTP stand-in..."
    cp "$cert_dir/localhost.crt" /usr/local/share/ca-certificates/selleria-localhost.crt
    update-ca-certificates >/dev/null 2>&1
fi
echo "Host stand-ins ready: certificate $cert_dir/localhost.pfx (start them with: dotnet run --project stubs/HostStandIns)."
