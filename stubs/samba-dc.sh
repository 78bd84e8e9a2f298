#!/usr/bin/env bash
# Stand-in for the Active Directory domain controller: Samba's AD DC from Debian's packages,
# on loopback only, with the domain, OU and administrator password that src/App.config names.
# It provisions once into $TMPDIR/fsmainfolder-dc, adds the OU and the user JDOE, starts samba
# and returns once LDAP answers on port 389. Run again while samba runs, it does nothing.
set -e
cd "$(dirname "$0")/.."
dir="${TMPDIR:-/tmp}/fsmainfolder-dc"
ldap_up() { (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null; }
ldap_up && exit 0

if ! command -v samba >/dev/null || ! command -v ldbsearch >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba-ad-dc samba-ad-provision ldb-tools >/dev/null
fi

setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/App.config; }
if [ ! -f "$dir/private/sam.ldb" ]; then
    # The Password in App.config is encrypted with the key that Program.cs passes
    password=$(setting Password | openssl enc -d -aes-256-cbc -pbkdf2 -a -A -pass pass:CONFIG_ENCRYPTION_KEY_PLACEHOLDER)
    rm -rf "$dir"
    samba-tool domain provision --targetdir="$dir" --realm=EXAMPLE.TEST --domain=EXAMPLE \
        --server-role=dc --dns-backend=NONE --adminpass="$password" --option="netbios name = DC1" \
        --option="interfaces = lo" --option="bind interfaces only = yes" --quiet
    samba-tool ou create "$(setting GroupOUPath)" -H "$dir/private/sam.ldb" >/dev/null
    samba-tool user create JDOE "$password" -H "$dir/private/sam.ldb" >/dev/null
fi

setsid samba -i -M single -s "$dir/etc/smb.conf" --option="ldap server require strong auth = no" \
    --option="server services = ldap" >"$dir/samba.log" 2>&1 </dev/null &
for i in $(seq 60); do
    ldap_up && exit 0
    sleep 1
done
echo "samba did not answer on port 389; see $dir/samba.log" >&2
exit 1
