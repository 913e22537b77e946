#!/bin/sh
# Test directory for the AD sync: OpenLDAP slapd (Debian) with the Active Directory user schema
# (msuser.schema) on ldap://127.0.0.1:${LDAP_PORT:-3890}, base dc=alranix,dc=test, bind
# cn=admin,dc=alranix,dc=test / ${LDAP_PASSWORD:-admin}. It holds ou=IT with two users (ivanov, petrov)
# and ou=Sales with one (sidorov), each with objectGUID, sAMAccountName, mail, displayName; ivanov is a
# member of the security group cn=Helpdesk,ou=IT (its member, his memberOf). objectGUID and groupType
# match in filters (msuser.schema gives them no equality rule) and an empty search base means the base,
# as a global catalog answers: the wizard's user lookup (GC://host) goes to port 3268, so start it with
# LDAP_PORT=3268 for that.
# Usage: ldaphost.sh start|stop  (the AD sync profile: LDAPPath 127.0.0.1:3890/dc=alranix,dc=test,
# UserLogin {sAMAccountName}, UserName {displayName}, UserEmail {mail}).
set -e
DIR=${LDAPHOST_DIR:-/tmp/alranix-ldap}
PORT=${LDAP_PORT:-3890}; PASS=${LDAP_PASSWORD:-admin}
BASE=dc=alranix,dc=test

stop() { [ -f "$DIR/slapd.pid" ] && kill "$(cat "$DIR/slapd.pid")" 2>/dev/null || true; sleep 1; }

guid() { printf '%s' "$1" | base64; }   # 16 bytes -> base64 for "objectGUID::"

start() {
  stop
  rm -rf "$DIR/db"; mkdir -p "$DIR/db"
  sed "s/NAME 'objectGUID'/& EQUALITY octetStringMatch/; s/NAME 'groupType'/& EQUALITY integerMatch/" /etc/ldap/schema/msuser.schema > "$DIR/msuser.schema"
  cat > "$DIR/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
include $DIR/msuser.schema
pidfile $DIR/slapd.pid
defaultsearchbase "$BASE"
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "$BASE"
rootdn "cn=admin,$BASE"
rootpw $PASS
directory $DIR/db
CONF
  cat > "$DIR/data.ldif" <<LDIF
dn: $BASE
objectClass: dcObject
objectClass: organization
o: AlraNix test
dc: alranix

dn: ou=IT,$BASE
objectClass: organizationalUnit
objectClass: extensibleObject
ou: IT
name: IT
distinguishedName: ou=IT,$BASE
objectGUID:: $(guid 'IT-departmen-001')

dn: ou=Sales,$BASE
objectClass: organizationalUnit
objectClass: extensibleObject
ou: Sales
name: Sales
distinguishedName: ou=Sales,$BASE
objectGUID:: $(guid 'Sales-depart-002')

dn: cn=Helpdesk,ou=IT,$BASE
objectClass: group
objectClass: extensibleObject
cn: Helpdesk
name: Helpdesk
groupType: -2147483646
instanceType: 4
nTSecurityDescriptor:: AA==
objectCategory: cn=Group,cn=Schema,$BASE
distinguishedName: cn=Helpdesk,ou=IT,$BASE
objectGUID:: $(guid 'Helpdesk-grp-004')
member: cn=Ivan Ivanov,ou=IT,$BASE
LDIF
  for u in "ivanov:Ivan Ivanov:IT:ivanov-user-0001" "petrov:Petr Petrov:IT:petrov-user-0002" "sidorov:Sidor Sidorov:Sales:sidorov-user-003"; do
    login=${u%%:*}; rest=${u#*:}; name=${rest%%:*}; rest=${rest#*:}; ou=${rest%%:*}; g=${rest#*:}
    cat >> "$DIR/data.ldif" <<LDIF

dn: cn=$name,ou=$ou,$BASE
objectClass: user
objectClass: extensibleObject
cn: $name
sn: ${name#* }
name: $name
displayName: $name
sAMAccountName: $login
mail: $login@alranix.test
userAccountControl: 512
instanceType: 4
nTSecurityDescriptor:: AA==
objectCategory: cn=Person,cn=Schema,$BASE
distinguishedName: cn=$name,ou=$ou,$BASE
objectGUID:: $(guid "$g")
LDIF
    if [ "$login" = ivanov ]; then echo "memberOf: cn=Helpdesk,ou=IT,$BASE" >> "$DIR/data.ldif"; fi
  done
  /usr/sbin/slapadd -f "$DIR/slapd.conf" -l "$DIR/data.ldif"
  /usr/sbin/slapd -f "$DIR/slapd.conf" -h "ldap://127.0.0.1:$PORT/"
  sleep 1
  echo "LDAP ldap://127.0.0.1:$PORT/$BASE, bind cn=admin,$BASE / $PASS"
}

case "$1" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop"; exit 1 ;;
esac
