#!/usr/bin/env bash
# Testler ve denemeler için yerel sunucular (root olarak; iki kez çalıştırmak güvenli):
# iki vsftpd FTP (FXP için), bir vsftpd FTPS (explicit, kendinden imzalı; sertifikası sistemin güvendiği
# sertifikalara eklenir) ve SFTP için sshd, yalnız 127.0.0.1'de.
set -euo pipefail

HOST=127.0.0.1
KULLANICI="${HFTP_KULLANICI:-hftptest}"
SIFRE="${HFTP_SIFRE:-hftp123}"
FTP_PORT="${HFTP_FTP_PORT:-2121}"
FTP2_PORT="${HFTP_FTP2_PORT:-2122}"
FTPS_PORT="${HFTP_FTPS_PORT:-2990}"
SFTP_PORT="${HFTP_SFTP_PORT:-2222}"
DIZIN="${HFTP_SUNUCU_DIZINI:-/etc/hizliftp-test}"

if ! command -v vsftpd >/dev/null || [ ! -x /usr/sbin/sshd ] || ! command -v openssl >/dev/null \
  || ! command -v update-ca-certificates >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq vsftpd openssh-server openssl ca-certificates >/dev/null
fi

id "$KULLANICI" >/dev/null 2>&1 || useradd -m -s /bin/bash "$KULLANICI"
echo "$KULLANICI:$SIFRE" | chpasswd

mkdir -p "$DIZIN" /var/run/vsftpd/empty /run/sshd
# İstemci sertifikayı doğrular: sunucu adı (IP) sertifikada yazılı olmalı ve sertifika sistemce güvenilmeli.
openssl x509 -in "$DIZIN/sertifika.pem" -noout -ext subjectAltName 2>/dev/null | grep -q "IP Address:$HOST" \
  || openssl req -x509 -nodes -newkey rsa:2048 -days 3650 -subj "/CN=$HOST" -addext "subjectAltName=IP:$HOST" \
  -keyout "$DIZIN/anahtar.pem" -out "$DIZIN/sertifika.pem" 2>/dev/null
install -m 644 "$DIZIN/sertifika.pem" /usr/local/share/ca-certificates/hizliftp-test.crt
update-ca-certificates >/dev/null 2>&1
[ -f "$DIZIN/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$DIZIN/ssh_host_ed25519_key"
[ -f "$DIZIN/istemci_ed25519" ] || ssh-keygen -q -t ed25519 -N "" -f "$DIZIN/istemci_ed25519"
EV="$(getent passwd "$KULLANICI" | cut -d: -f6)"
install -d -m 700 -o "$KULLANICI" "$EV/.ssh"
install -m 600 -o "$KULLANICI" "$DIZIN/istemci_ed25519.pub" "$EV/.ssh/authorized_keys"

dinliyor() { (exec 3<>"/dev/tcp/$HOST/$1") 2>/dev/null; }

vsftpd_baslat() { # ad port [ek satırlar]
  local conf="$DIZIN/$1.conf"
  printf '%s\n' listen=YES listen_ipv6=NO "listen_address=$HOST" "listen_port=$2" background=YES \
    anonymous_enable=NO local_enable=YES write_enable=YES local_umask=022 seccomp_sandbox=NO \
    pasv_promiscuous=YES port_promiscuous=YES secure_chroot_dir=/var/run/vsftpd/empty \
    pam_service_name=vsftpd "${@:3}" > "$conf"
  dinliyor "$2" || vsftpd "$conf"
}

vsftpd_baslat ftp1 "$FTP_PORT"
vsftpd_baslat ftp2 "$FTP2_PORT"
vsftpd_baslat ftps "$FTPS_PORT" ssl_enable=YES "rsa_cert_file=$DIZIN/sertifika.pem" \
  "rsa_private_key_file=$DIZIN/anahtar.pem" require_ssl_reuse=NO

printf '%s\n' "Port $SFTP_PORT" "ListenAddress $HOST" "HostKey $DIZIN/ssh_host_ed25519_key" \
  "PasswordAuthentication yes" "PubkeyAuthentication yes" "UsePAM no" \
  "Subsystem sftp internal-sftp" "PidFile $DIZIN/sshd.pid" > "$DIZIN/sshd_config"
dinliyor "$SFTP_PORT" || /usr/sbin/sshd -f "$DIZIN/sshd_config"

for p in "$FTP_PORT" "$FTP2_PORT" "$FTPS_PORT" "$SFTP_PORT"; do
  for _ in $(seq 50); do dinliyor "$p" && break; sleep 0.1; done
  dinliyor "$p" || { echo "sunucular: $HOST:$p açılmadı" >&2; exit 1; }
done
echo "sunucular: FTP $HOST:$FTP_PORT ve $FTP2_PORT, FTPS $FTPS_PORT, SFTP $SFTP_PORT; kullanıcı $KULLANICI, anahtar $DIZIN/istemci_ed25519"
