#!/bin/bash
# Private mail sink and directory for the e-mail and directory actions (Debian python3-aiosmtpd, slapd).
#   action-hosts.sh start DIR SMTP_PORT LDAP_PORT   SMTP on 127.0.0.1:SMTP_PORT, mail kept in the maildir DIR/mail;
#                                                   LDAP on 127.0.0.1:LDAP_PORT, base dc=example,dc=org, bind cn=admin,dc=example,dc=org / admin,
#                                                   loaded with DIR/accounts.ldif if there (AD schema msuser: objectClass user, userAccountControl)
#   action-hosts.sh stop DIR
set -euo pipefail
cmd=${1:?usage: action-hosts.sh start DIR SMTP_PORT LDAP_PORT | stop DIR}
dir=$(realpath -m "${2:?DIR missing}")

case "$cmd" in
start)
    smtp=${3:?SMTP_PORT missing}; ldap=${4:?LDAP_PORT missing}
    mkdir -p "$dir/ldap"
    cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
include /etc/ldap/schema/msuser.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=org"
rootdn "cn=admin,dc=example,dc=org"
rootpw admin
directory $dir/ldap
CONF
    { printf 'dn: dc=example,dc=org\nobjectClass: dcObject\nobjectClass: organization\no: example\ndc: example\n\n'; cat "$dir/accounts.ldif" 2>/dev/null || true; } > "$dir/seed.ldif"
    slapadd -f "$dir/slapd.conf" -l "$dir/seed.ldif"
    /usr/sbin/slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$ldap/"
    setsid /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$smtp" -c aiosmtpd.handlers.Mailbox "$dir/mail" > "$dir/smtp.log" 2>&1 < /dev/null &
    echo $! > "$dir/smtp.pid"
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$smtp") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$ldap") 2>/dev/null && exit 0
        sleep 0.1
    done
    echo "the SMTP sink or slapd did not start listening, see $dir/smtp.log" >&2
    exit 1
    ;;
stop)
    for f in "$dir/smtp.pid" "$dir/slapd.pid"; do
        [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null || true
    done
    ;;
*)
    echo "usage: action-hosts.sh start DIR SMTP_PORT LDAP_PORT | stop DIR" >&2
    exit 2
    ;;
esac
