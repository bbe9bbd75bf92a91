#!/bin/bash
# Starts the local test servers on 127.0.0.1: sshd (22, 991), vsftpd (21 explicit TLS, 990 implicit TLS,
# 2121 plain), telnetd (23, through socat), tinyproxy (8888) and danted (1080). Servers already running
# are left as they are.
set -e
dir=$(cd "$(dirname "$0")" && pwd)/run
mkdir -p "$dir" /run/sshd /var/run/vsftpd/empty
cd "$dir"

id tester >/dev/null 2>&1 || useradd -m -s /bin/bash tester
echo 'tester:tester-pass' | chpasswd

[ -f id_rsa ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N key-pass -C tester -f id_rsa
mkdir -p ~tester/.ssh
cp id_rsa.pub ~tester/.ssh/authorized_keys
chown -R tester: ~tester/.ssh
chmod 700 ~tester/.ssh

[ -f ssh_host_rsa_key ] || ssh-keygen -q -t rsa -b 2048 -N '' -f ssh_host_rsa_key
cat > sshd_config <<CONF
Port 22
Port 991
ListenAddress 127.0.0.1
HostKey $dir/ssh_host_rsa_key
PasswordAuthentication yes
MaxStartups 100
KbdInteractiveAuthentication no
UsePAM yes
Subsystem sftp internal-sftp
PidFile $dir/sshd.pid
CONF
up() { (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null; }
up 22 || /usr/sbin/sshd -f "$dir/sshd_config"

[ -f ftp.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
  -keyout ftp.key -out ftp.pem 2>/dev/null
# strict_ssl_read_eof=NO: Mono's TLS ends an upload without close_notify, which vsftpd would refuse (426).
for port in 21 990 2121; do
  tls=YES; implicit=NO
  [ $port = 990 ] && implicit=YES
  [ $port = 2121 ] && tls=NO
  cat > vsftpd-$port.conf <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$port
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
pasv_min_port=40000
pasv_max_port=40100
seccomp_sandbox=NO
background=YES
ssl_enable=$tls
implicit_ssl=$implicit
rsa_cert_file=$dir/ftp.pem
rsa_private_key_file=$dir/ftp.key
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
strict_ssl_read_eof=NO
CONF
  up $port || /usr/sbin/vsftpd "$dir/vsftpd-$port.conf"
done

up 23 || setsid socat TCP-LISTEN:23,bind=127.0.0.1,reuseaddr,fork EXEC:/usr/sbin/telnetd,nofork >/dev/null 2>&1 < /dev/null &

# Proxies for the proxy settings: tinyproxy (HTTP CONNECT, basic login) and danted (SOCKS4 and SOCKS5,
# the test user's login or none).
cat > tinyproxy.conf <<CONF
Port 8888
Listen 127.0.0.1
Allow 127.0.0.1
BasicAuth tester tester-pass
User nobody
Group nogroup
PidFile "$dir/tinyproxy.pid"
LogFile "$dir/tinyproxy.log"
CONF
up 8888 || tinyproxy -c "$dir/tinyproxy.conf"
cat > danted.conf <<CONF
logoutput: $dir/danted.log
internal: 127.0.0.1 port = 1080
external: 127.0.0.1
clientmethod: none
socksmethod: username none
user.privileged: root
user.unprivileged: nobody
client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }
socks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }
CONF
up 1080 || danted -D -f "$dir/danted.conf" -p "$dir/danted.pid"

for port in 22 991 21 990 2121 23 8888 1080; do
  n=0
  until up $port || [ $n -ge 50 ]; do sleep 0.1; n=$((n + 1)); done
done
echo "servers ready"
