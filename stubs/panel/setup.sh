#!/usr/bin/env bash
# Stand-in for the hosting panel's machine: installs what the build, the tests and the start need,
# starts MariaDB with the panel's database and writes the registry values the agent reads.
set -e
here=$(cd "$(dirname "$0")" && pwd)
missing=""
for package in mono-complete xvfb xauth mariadb-server; do
	dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mysql < "$here/schema.sql"
chmod +x "$here/root/bin/branding_theme"
PANEL_ROOT="$here/root" csharp -e '
using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config")) {
	key.SetValue("PRODUCT_ROOT_D", Environment.GetEnvironmentVariable("PANEL_ROOT"));
	key.SetValue("DB_CONNECTION", "Server=localhost;Database=psa;User ID=psa;Password=psa");
}'
