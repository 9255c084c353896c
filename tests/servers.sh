#!/usr/bin/env bash
# Starts the SFTP, FTP and SOCKS5 servers on loopback with the settings of tests/servers.env:
# OpenSSH's sshd (internal-sftp, the login chrooted to /srv/sftpftp-test/root), pyftpdlib (the
# same folder) and microsocks. Installs them when missing. The remote tree is laid anew, with one
# folder, /data, that both logins may write in. `servers.sh stop` stops them.
set -euo pipefail
. "$(dirname "$0")/servers.env"
# sshd refuses a chroot folder that is not root's or that sits under a world-writable one.
state=/srv/sftpftp-test
for pid in "$state"/*.pid; do
  if [ -f "$pid" ]; then kill "$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; fi
done
if [ "${1:-}" = stop ]; then exit 0; fi

missing=""
for p in openssh-server python3-pyftpdlib microsocks; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

id "$LOGIN_USER" >/dev/null 2>&1 || useradd -M -d / -s /usr/sbin/nologin "$LOGIN_USER"
echo "$LOGIN_USER:$LOGIN_PASSWORD" | chpasswd
rm -rf "$state/root"
mkdir -p "$state/root/data" /run/sshd
chown "$LOGIN_USER" "$state/root/data"
[ -f "$state/host_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$state/host_key"
cat > "$state/sshd_config" <<END
ListenAddress $SERVER_HOST:$SFTP_PORT
HostKey $state/host_key
PidFile $state/sshd.pid
AllowUsers $LOGIN_USER
PasswordAuthentication yes
UsePAM no
Subsystem sftp internal-sftp
ChrootDirectory $state/root
ForceCommand internal-sftp
END
/usr/sbin/sshd -f "$state/sshd_config"
# pyftpdlib runs as the login, so that both servers' files are the login's.
nohup setpriv --reuid "$LOGIN_USER" --regid "$LOGIN_USER" --clear-groups /usr/bin/python3 -m pyftpdlib -i "$SERVER_HOST" -p "$FTP_PORT" -w -d "$state/root" \
  -u "$LOGIN_USER" -P "$LOGIN_PASSWORD" >"$state/ftp.log" 2>&1 &
echo $! > "$state/ftp.pid"
nohup microsocks -i "$PROXY_HOST" -p "$PROXY_PORT" -u "$PROXY_USER" -P "$PROXY_PASSWORD" >"$state/socks.log" 2>&1 &
echo $! > "$state/socks.pid"
for address in "$SERVER_HOST/$SFTP_PORT" "$SERVER_HOST/$FTP_PORT" "$PROXY_HOST/$PROXY_PORT"; do
  for i in $(seq 50); do
    if (exec 3<>"/dev/tcp/$address") 2>/dev/null; then break; fi
    sleep 0.2
  done
done
