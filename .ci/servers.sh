#!/usr/bin/env bash
# Local servers for the remote-store tests, on 127.0.0.1 only, user torvizo / password torvizo-test:
# SFTP 24022 (sshd), FTP and FTPS 24021 (vsftpd, explicit TLS), WebDAV 24080 (rclone),
# S3 24090 (moto, bucket torvizo, any keys).
# Installs what is missing and starts only what is not already listening.
set -euo pipefail
D=/tmp/torvizo-servers U=torvizo P=torvizo-test
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
miss=""
for c in /usr/sbin/sshd:openssh-server /usr/sbin/vsftpd:vsftpd /usr/bin/rclone:rclone; do
    [ -x "${c%%:*}" ] || miss+=" ${c#*:}"
done
apt_install() { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null; }
[ -z "$miss" ] || apt_install $miss
mkdir -p $D/home $D/dav /run/sshd /var/run/vsftpd/empty
id $U &>/dev/null || useradd -d $D/home -s /bin/sh $U
echo "$U:$P" | chpasswd
chown $U $D/home
if ! up 24022; then
    [ -f $D/hostkey ] || ssh-keygen -q -t ed25519 -N '' -f $D/hostkey
    printf '%s\n' "Port 24022" "ListenAddress 127.0.0.1" "HostKey $D/hostkey" "PidFile $D/sshd.pid" \
        "UsePAM no" "PasswordAuthentication yes" "AllowUsers $U" "Subsystem sftp internal-sftp" > $D/sshd_config
    # -D: daemon() fails where /dev/null is not a device; run in the background instead.
    setsid nohup /usr/sbin/sshd -D -f $D/sshd_config -E $D/sshd.log >/dev/null 2>&1 &
fi
if ! up 24021; then
    [ -f $D/ftp.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
        -keyout $D/ftp.key -out $D/ftp.pem 2>/dev/null
    printf '%s\n' listen=YES listen_address=127.0.0.1 listen_port=24021 background=YES anonymous_enable=NO \
        local_enable=YES write_enable=YES local_umask=022 pasv_min_port=24100 pasv_max_port=24139 \
        seccomp_sandbox=NO isolate=NO isolate_network=NO ssl_enable=YES require_ssl_reuse=NO \
        force_local_logins_ssl=NO force_local_data_ssl=NO rsa_cert_file=$D/ftp.pem rsa_private_key_file=$D/ftp.key \
        pam_service_name=vsftpd secure_chroot_dir=/var/run/vsftpd/empty > $D/vsftpd.conf
    /usr/sbin/vsftpd $D/vsftpd.conf
fi
if ! up 24080; then
    setsid nohup rclone serve webdav $D/dav --addr 127.0.0.1:24080 --user $U --pass $P >$D/dav.log 2>&1 &
fi
if ! up 24090; then
    # moto (pip, on these machines) needs flask_cors: Debian's copy, put on its path alone.
    [ -d /usr/lib/python3/dist-packages/flask_cors ] || apt_install python3-flask-cors
    mkdir -p $D/py && ln -sfn /usr/lib/python3/dist-packages/flask_cors $D/py/
    PYTHONPATH=$D/py setsid nohup moto_server -H 127.0.0.1 -p 24090 >$D/s3.log 2>&1 &
    for _ in $(seq 100); do up 24090 && break; sleep 0.2; done
    curl -sf -X PUT http://127.0.0.1:24090/torvizo >/dev/null
fi
for p in 24022 24021 24080 24090; do
    for _ in $(seq 50); do up $p && break; sleep 0.2; done
    up $p || { echo "server on port $p did not start (logs in $D)" >&2; exit 1; }
done
