#!/bin/bash
# Replaces the Active Directory domain controller: (re)starts a throwaway slapd on
# ldap://127.0.0.1:389 for dc=example,dc=local, loaded from directory.ldif with this machine's
# name filled in. Its files live in $LDAP_RUN_DIR (default: run/ldap at the repository root).
set -euo pipefail
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN=${LDAP_RUN_DIR:-$STUBS/../../run/ldap}
mkdir -p "$RUN" && RUN=$(cd "$RUN" && pwd)
# Stop the slapd a previous start left running.
if [ -f "$RUN/slapd.pid" ]; then
  pid=$(cat "$RUN/slapd.pid")
  if kill "$pid" 2>/dev/null; then while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done; fi
  rm -f "$RUN/slapd.pid"
fi
rm -rf "$RUN/db" && mkdir -p "$RUN/db"
sed -e "s|@STUBS@|$STUBS|g" -e "s|@RUN@|$RUN|g" "$STUBS/slapd.conf" > "$RUN/slapd.conf"
sed -e "s|@HOST@|$(hostname)|g" "$STUBS/directory.ldif" > "$RUN/directory.ldif"
slapadd -q -f "$RUN/slapd.conf" -l "$RUN/directory.ldif"
# Mono reads "rootDSE" in LDAP://rootDSE as a host name; the module binds to the domain by name.
grep -qw rootDSE /etc/hosts || echo "127.0.0.1 rootDSE example.local" >> /etc/hosts
slapd -f "$RUN/slapd.conf" -h ldap://127.0.0.1:389/
for i in $(seq 50); do
  ldapsearch -x -LLL -H ldap://127.0.0.1:389 -s base -b "" defaultNamingContext >/dev/null 2>&1 && exit 0
  sleep 0.1
done
echo "slapd did not answer on 127.0.0.1:389" >&2; exit 1
