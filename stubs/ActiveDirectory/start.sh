#!/usr/bin/env bash
# Stand-in for Active Directory: loads the sample directory afresh and starts OpenLDAP's slapd on
# 127.0.0.1:10389, running from a folder of its own outside the checkout.
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=${TMPDIR:-/tmp}/zenrolix-ad
if [ -f "$run/slapd.pid" ]; then
    kill "$(cat "$run/slapd.pid")" 2>/dev/null || true
    for i in $(seq 50); do [ -f "$run/slapd.pid" ] || break; sleep 0.1; done
fi
rm -rf "$run"
mkdir -p "$run/data"
sed "s|@HERE@|$here|g; s|@RUN@|$run|g" "$here/slapd.conf" > "$run/slapd.conf"
slapadd -q -f "$run/slapd.conf" -b "DC=school,DC=local" -l "$here/sample.ldif"
slapd -f "$run/slapd.conf" -h ldap://127.0.0.1:10389/
for i in $(seq 50); do
    ldapsearch -x -H ldap://127.0.0.1:10389/ -s base -b "" >/dev/null 2>&1 && exit 0
    sleep 0.1
done
echo "slapd did not answer on 127.0.0.1:10389" >&2
exit 1
