#!/bin/bash
# Stand-in for the customer's Active Directory, used by this project's tests and runs:
# a Samba AD domain controller from Debian (samba-ad-dc), listening on loopback only.
# It provisions a test domain in its own folder (own smb.conf, the system's is left alone),
# adds test OUs, users, a group and the connector's service account, and gets that account a
# Kerberos ticket that libldap and .NET's System.DirectoryServices.Protocols bind with.
#   ad-dc.sh start   provision if needed, start samba, ensure content and ticket
#   ad-dc.sh stop    stop samba (by pid file)
#   ad-dc.sh env     print the export lines a run sources
set -euo pipefail

DIR=${ADDC_DIR:-/var/tmp/aldanex-dc}
REALM=TEST.ALDANEX.LAN
DOMAIN=TEST
DNSDOMAIN=test.aldanex.lan
HOST=dc1
FQDN=$HOST.$DNSDOMAIN
BASEDN=DC=test,DC=aldanex,DC=lan
ADMIN_PASS='Admin-Pass#2024'
SVC_USER=svc-connector
SVC_PASS='Svc-Connector#2024'
USER_PASS='User-Pass#2024'
PACKAGES="samba-ad-dc krb5-user libsasl2-modules-gssapi-mit ldap-utils"

CONF=$DIR/etc/smb.conf
PIDFILE=$DIR/run/samba.pid
KRB5CONF=$DIR/krb5.conf
CCACHE=$DIR/krb5cc_$SVC_USER

say() { echo "ad-dc: $*" >&2; }

print_env() {
    printf "export %s='%s'\n" \
        LDAPURI "ldap://$FQDN" \
        LDAPBASE "$BASEDN" \
        LDAPSASL_MECH GSSAPI \
        LDAPSASL_NOCANON on \
        LDAPTLS_CACERT "$DIR/private/tls/ca.pem" \
        KRB5_CONFIG "$KRB5CONF" \
        KRB5CCNAME "FILE:$CCACHE" \
        ADDC_HOST "$FQDN" \
        ADDC_REALM "$REALM" \
        ADDC_DOMAIN "$DOMAIN" \
        ADDC_DNSDOMAIN "$DNSDOMAIN" \
        ADDC_BASEDN "$BASEDN" \
        ADDC_USER "$SVC_USER" \
        ADDC_PASSWORD "$SVC_PASS"
}

running() {
    [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null
}

check_packages() {
    local missing="" p
    for p in $PACKAGES; do
        dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing="$missing $p"
    done
    if [ -n "$missing" ]; then
        say "missing packages:$missing (apt-get install$missing)"
        exit 1
    fi
}

provision() {
    [ -f "$DIR/.provisioned" ] && return 0
    say "provisioning $REALM in $DIR"
    rm -rf "$DIR/etc" "$DIR/private" "$DIR/state" "$DIR/cache" "$DIR/lock" "$DIR/bind-dns" "$DIR/run"
    mkdir -p "$DIR/run"
    samba-tool domain provision --targetdir="$DIR" \
        --realm="$REALM" --domain="$DOMAIN" --host-name="$HOST" \
        --server-role=dc --dns-backend=NONE --adminpass="$ADMIN_PASS" \
        --option="interfaces=lo" --option="bind interfaces only=yes" \
        --option="pid directory=$DIR/run" --option="log file=$DIR/samba.log" \
        --option="server services=rpc, ldap, cldap, kdc, drepl" >"$DIR/provision.log" 2>&1 \
        || { say "provision failed, see $DIR/provision.log"; exit 1; }
    touch "$DIR/.provisioned"
}

# The DC's name and the domain's name (LDAP referrals name it) resolve to loopback.
hosts_line() {
    local n names=""
    for n in "$FQDN" "$DNSDOMAIN"; do
        getent hosts "$n" | grep -q '^127\.0\.0\.1 ' || names="$names $n"
    done
    [ -z "$names" ] && return 0
    if [ -w /etc/hosts ]; then
        echo "127.0.0.1$names" >>/etc/hosts
    else
        say "add this line to /etc/hosts: 127.0.0.1$names"
        exit 1
    fi
}

write_krb5conf() {
    cat >"$KRB5CONF" <<EOF
[libdefaults]
    default_realm = $REALM
    dns_lookup_realm = false
    dns_lookup_kdc = false
    rdns = false

[realms]
    $REALM = {
        kdc = 127.0.0.1
        admin_server = 127.0.0.1
    }

[domain_realm]
    .$DNSDOMAIN = $REALM
    $DNSDOMAIN = $REALM
EOF
}

wait_ldap() {
    local i
    for i in $(seq 1 300); do
        ldapsearch -x -H ldap://127.0.0.1 -o nettimeout=1 -s base -b "" defaultNamingContext >/dev/null 2>&1 && return 0
        sleep 0.2
    done
    say "LDAP on 127.0.0.1:389 did not answer within 60 s"
    exit 1
}

# Test OUs, users, group and service account; creates only what is missing.
ensure_content() {
    /usr/bin/python3 - "$CONF" "$DNSDOMAIN" "$SVC_USER" "$SVC_PASS" "$USER_PASS" <<'PY'
import sys, ldb
from samba.param import LoadParm
from samba.auth import system_session
from samba.samdb import SamDB
from samba.sd_utils import SDUtils
from samba.dcerpc import security
from samba.ndr import ndr_unpack

conf, dnsdomain, svc_user, svc_pass, user_pass = sys.argv[1:]
lp = LoadParm()
lp.load(conf)
db = SamDB(url=lp.samdb_url(), session_info=system_session(), lp=lp)
base = str(db.domain_dn())

def find(sam):
    r = db.search(base=base, scope=ldb.SCOPE_SUBTREE, expression="(sAMAccountName=%s)" % sam, attrs=["objectSid"])
    return r[0] if r else None

# The LDAP service names that samba_spnupdate would add (the dnsupdate service is left off).
host = lp.get("netbios name")
fqdn = "%s.%s" % (host.lower(), dnsdomain)
dc = db.search(base=base, expression="(sAMAccountName=%s$)" % host, attrs=["servicePrincipalName"])[0]
have = [str(v, "utf-8").lower() for v in dc.get("servicePrincipalName", [])]
add = [s for s in ("ldap/" + fqdn, "ldap/%s/%s" % (fqdn, dnsdomain), "ldap/" + host) if s.lower() not in have]
if add:
    m = ldb.Message(dc.dn)
    m["servicePrincipalName"] = ldb.MessageElement(add, ldb.FLAG_MOD_ADD, "servicePrincipalName")
    db.modify(m)

# Password changes may follow each other at once (the tests change a password more than once a day).
if str(db.search(base=base, scope=ldb.SCOPE_BASE, attrs=["minPwdAge"])[0]["minPwdAge"][0], "utf-8") != "0":
    m = ldb.Message(ldb.Dn(db, base))
    m["minPwdAge"] = ldb.MessageElement("0", ldb.FLAG_MOD_REPLACE, "minPwdAge")
    db.modify(m)

for ou in ("Sales", "Engineering", "Disabled"):
    dn = "OU=%s,%s" % (ou, base)
    if not db.search(base=base, scope=ldb.SCOPE_ONELEVEL, expression="(distinguishedName=%s)" % dn):
        db.create_ou(dn)

# sAMAccountName, givenName, sn, OU, manager, title
users = [
    ("alice.anders", "Alice", "Anders", "Sales", None, "Sales Director"),
    ("bob.berg", "Bob", "Berg", "Sales", "alice.anders", "Account Manager"),
    ("carol.chen", "Carol", "Chen", "Sales", "alice.anders", "Account Manager"),
    ("dave.dunn", "Dave", "Dunn", "Engineering", None, "Engineering Manager"),
    ("erin.eck", "Erin", "Eck", "Engineering", "dave.dunn", "Engineer"),
    ("frank.fox", "Frank", "Fox", "Disabled", "dave.dunn", "Former Engineer"),
]
for sam, given, sn, ou, _, title in users:
    if not find(sam):
        db.newuser(sam, user_pass, useusernameascn=None, userou="OU=%s" % ou, givenname=given, surname=sn,
                   mailaddress="%s@%s" % (sam, dnsdomain), jobtitle=title, department=ou)
        if ou == "Disabled":
            db.disable_account("(sAMAccountName=%s)" % sam)
dns = {}
for sam, *_ in users:
    dns[sam] = str(db.search(base=base, expression="(sAMAccountName=%s)" % sam, attrs=[])[0].dn)
for sam, _, _, _, mgr, _ in users:
    if mgr:
        cur = db.search(base=dns[sam], scope=ldb.SCOPE_BASE, attrs=["manager"])[0]
        if str(cur.get("manager", [b""])[0], "utf-8") != dns[mgr]:
            m = ldb.Message(ldb.Dn(db, dns[sam]))
            m["manager"] = ldb.MessageElement(dns[mgr], ldb.FLAG_MOD_REPLACE, "manager")
            db.modify(m)

group, members = "Sales Team", ["alice.anders", "bob.berg", "carol.chen"]
if not find(group):
    db.newgroup(group, groupou="OU=Sales", description="Sales security group",
                mailaddress="sales@%s" % dnsdomain)
gdn = db.search(base=base, expression="(sAMAccountName=%s)" % group, attrs=["member"])[0]
have = [str(v, "utf-8").lower() for v in gdn.get("member", [])]
add = [dns[u] for u in members if dns[u].lower() not in have]
if add:
    m = ldb.Message(gdn.dn)
    m["member"] = ldb.MessageElement(add, ldb.FLAG_MOD_ADD, "member")
    db.modify(m)

if not find(svc_user):
    db.newuser(svc_user, svc_pass, useusernameascn=True, description="AldaNex connector service account")
    db.setexpiry("(sAMAccountName=%s)" % svc_user, 0, no_expiry_req=True)
# DirSync needs "Replicating Directory Changes" on the naming context; the test OUs are its to manage.
sid = str(ndr_unpack(security.dom_sid, find(svc_user)["objectSid"][0]))
sd = SDUtils(db)
sd.dacl_add_ace(base, "(OA;;CR;1131f6aa-9c07-11d1-f79f-00c04fc2dcd2;;%s)" % sid)
for ou in ("Sales", "Engineering", "Disabled"):
    sd.dacl_add_ace("OU=%s,%s" % (ou, base), "(A;CI;GA;;;%s)" % sid)
# The connector checks that it can read the Deleted Objects container.
sd.update_aces_in_dacl("CN=Deleted Objects,%s" % base, add_aces=["(A;;LCRP;;;%s)" % sid],
                       controls=["show_deleted:1", "sd_flags:1:%d" % security.SECINFO_DACL])
PY
}

ensure_ticket() {
    export KRB5_CONFIG=$KRB5CONF KRB5CCNAME=FILE:$CCACHE
    klist -s 2>/dev/null && return 0
    echo "$SVC_PASS" | kinit "$SVC_USER@$REALM" >/dev/null \
        || { say "kinit $SVC_USER@$REALM failed"; exit 1; }
}

start() {
    check_packages
    [ "$(id -u)" = 0 ] || { say "samba needs root"; exit 1; }
    mkdir -p "$DIR"
    provision
    hosts_line
    write_krb5conf
    if ! running; then
        mkdir -p "$DIR/run"
        samba -s "$CONF" -D || { say "samba did not start"; exit 1; }
    fi
    wait_ldap
    ensure_content
    ensure_ticket
    say "running: ldap://$FQDN ($REALM, $BASEDN); source: $0 env"
}

stop() {
    if ! running; then
        say "not running"
        return 0
    fi
    local pid i
    pid=$(cat "$PIDFILE")
    kill -TERM "$pid"
    for i in $(seq 1 100); do
        kill -0 "$pid" 2>/dev/null || { say "stopped"; return 0; }
        sleep 0.1
    done
    say "samba ($pid) still running after 10 s"
    exit 1
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    env) print_env ;;
    *) echo "usage: $0 start|stop|env" >&2; exit 2 ;;
esac
