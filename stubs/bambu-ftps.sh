#!/usr/bin/env bash
# Stand-in for a Bambu printer's LAN FTPS service (what BambuLanConnector talks to): vsftpd from
# Debian's packages, implicit TLS with a self-signed certificate, on loopback only. User "bblp",
# password = the LAN access code. Uploaded files land in $BAMBU_FTPS_ROOT.
# Usage (as root): bash stubs/bambu-ftps.sh — installs vsftpd if missing, then starts it unless
# it already runs. Idempotent. Settings (the tests read the same variables and defaults):
#   BAMBU_FTPS_PORT (9990), BAMBU_ACCESS_CODE (12345678), BAMBU_FTPS_ROOT (/var/lib/bambu-ftps)
set -euo pipefail
port="${BAMBU_FTPS_PORT:-9990}"
code="${BAMBU_ACCESS_CODE:-12345678}"
root="${BAMBU_FTPS_ROOT:-/var/lib/bambu-ftps}"
state=/run/bambu-ftps
mkdir -p "$state" "$root" /var/run/vsftpd/empty

if ! command -v vsftpd >/dev/null && [ ! -x /usr/sbin/vsftpd ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq vsftpd openssl >/dev/null
fi

if [ -f "$state/pid" ] && kill -0 "$(cat "$state/pid")" 2>/dev/null; then
	echo "bambu-ftps: already running on 127.0.0.1:$port"
	exit 0
fi

[ -f "$state/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=bambu-standin" \
	-keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
id bblp >/dev/null 2>&1 || useradd --system --home-dir "$root" --shell /bin/sh bblp
echo "bblp:$code" | chpasswd
chown bblp "$root"

cat > "$state/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$port
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
local_root=$root
chroot_local_user=YES
allow_writeable_chroot=YES
pasv_enable=YES
pasv_address=127.0.0.1
ssl_enable=YES
implicit_ssl=YES
rsa_cert_file=$state/cert.pem
rsa_private_key_file=$state/key.pem
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO
strict_ssl_read_eof=NO
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
CONF

setsid /usr/sbin/vsftpd "$state/vsftpd.conf" >"$state/log" 2>&1 </dev/null &
echo $! > "$state/pid"
for _ in $(seq 50); do
	if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
		echo "bambu-ftps: listening on 127.0.0.1:$port"
		exit 0
	fi
	sleep 0.1
done
echo "bambu-ftps: vsftpd did not start" >&2
cat "$state/log" >&2
exit 1
