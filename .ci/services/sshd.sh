#!/usr/bin/env bash
# SSH server for the AvayaSSH connector's tests: Debian's openssh-server, started without
# systemd as a daemon of its own on 127.0.0.2:22 (its own config, so it clashes with no other
# sshd), password login for the user "cms" (password "cms-stand-in", login shell /bin/sh, which
# gives a plain "$ " prompt), and the stand-in reporting command line of stubs/AvayaCms/ installed
# as /cms/toolsbin/clint with its data file as /cms/data/reports.json. Idempotent; run as root.
set -euo pipefail
cd "$(dirname "$0")/../.."

if [ ! -x /usr/sbin/sshd ] || [ ! -x /usr/bin/python3 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server python3
fi

if ! id cms >/dev/null 2>&1; then
    useradd --create-home --shell /bin/sh cms
fi
echo "cms:cms-stand-in" | chpasswd

install -d -m 755 /cms/toolsbin /cms/data
install -m 755 stubs/AvayaCms/clint /cms/toolsbin/clint
install -m 644 stubs/AvayaCms/reports.json /cms/data/reports.json

ssh-keygen -A >/dev/null
install -d -m 755 /run/sshd
config=/etc/ssh/brarolio_cms_sshd_config
cat > "$config" <<'EOF'
ListenAddress 127.0.0.2:22
PidFile /run/brarolio_cms_sshd.pid
AllowUsers cms
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PrintMotd no
PrintLastLog no
EOF
/usr/sbin/sshd -t -f "$config"

pidfile=/run/brarolio_cms_sshd.pid
if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
    kill -HUP "$(cat "$pidfile")"
else
    /usr/sbin/sshd -f "$config"
fi

for _ in $(seq 1 30); do
    (exec 3<>/dev/tcp/127.0.0.2/22) 2>/dev/null && break
    sleep 1
done
(exec 3<>/dev/tcp/127.0.0.2/22)

echo "sshd is up on 127.0.0.2:22 (user cms, password cms-stand-in, /cms/toolsbin/clint)"
