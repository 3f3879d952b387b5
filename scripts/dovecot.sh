#!/bin/bash
# Private dovecot IMAP server for the tests (Debian dovecot-imapd).
#   dovecot.sh start DIR PORT   listen on 127.0.0.1:PORT with implicit TLS (self-signed cert in DIR)
#   dovecot.sh stop DIR
# Users are read from DIR/users, one "user:{PLAIN}password::::::" line each; their maildirs
# are made under DIR/mail/USER, owned by the mail user. The log is DIR/dovecot.log.
set -euo pipefail
cmd=${1:?usage: dovecot.sh start DIR PORT | stop DIR}
dir=$(realpath -m "${2:?DIR missing}")

case "$cmd" in
start)
    port=${3:?PORT missing}
    mkdir -p "$dir/run" "$dir/state" "$dir/mail"
    chmod 755 "$dir"
    chown mail:mail "$dir/mail"
    touch "$dir/users"
    if [ ! -f "$dir/cert.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
            -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
    fi
    cat > "$dir/dovecot.conf" <<CONF
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = required
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
ssl_dh = </usr/share/dovecot/dh.pem
first_valid_uid = 1
mail_location = maildir:~/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $dir/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$dir/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = $port
    ssl = yes
  }
}
CONF
    /usr/sbin/dovecot -c "$dir/dovecot.conf"
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
        sleep 0.1
    done
    echo "dovecot did not start listening on port $port, see $dir/dovecot.log" >&2
    exit 1
    ;;
stop)
    pidfile="$dir/run/master.pid"
    [ -f "$pidfile" ] || exit 0
    pid=$(cat "$pidfile")
    /usr/sbin/dovecot -c "$dir/dovecot.conf" stop 2>/dev/null || kill "$pid" 2>/dev/null || true
    for _ in $(seq 50); do
        kill -0 "$pid" 2>/dev/null || exit 0
        sleep 0.1
    done
    echo "dovecot (pid $pid) did not stop" >&2
    exit 1
    ;;
*)
    echo "usage: dovecot.sh start DIR PORT | stop DIR" >&2
    exit 2
    ;;
esac
