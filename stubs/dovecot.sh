#!/usr/bin/env bash
# Mail server for runs and tests on this machine: the real Dovecot IMAP server (Debian's dovecot-imapd),
# on 127.0.0.1:993 with TLS, a certificate for localhost that the machine trusts, and one mailbox:
# user "alarm", password "geheim", Maildir /var/tmp/rlp-mailbox/Maildir (deliver a mail by writing its file into new/).
# Runs as root; running it again while Dovecot answers reloads it.
set -euo pipefail
dir=/var/tmp/rlp-mailbox

if ! command -v dovecot >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd >/dev/null
fi
id vmail >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin vmail

mkdir -p "$dir/run" "$dir/Maildir/new" "$dir/Maildir/cur" "$dir/Maildir/tmp"
chown -R vmail:vmail "$dir/Maildir"

if [ ! -f "$dir/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  cp "$dir/cert.pem" /usr/local/share/ca-certificates/rlp-mailbox-localhost.crt
  update-ca-certificates >/dev/null
fi

echo 'alarm:{PLAIN}geheim' >"$dir/users"
cat >"$dir/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $dir/run
log_path = $dir/dovecot.log
ssl = required
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
ssl_dh = </usr/share/dovecot/dh.pem
auth_mechanisms = plain login
passdb {
  driver = passwd-file
  args = scheme=PLAIN $dir/users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=$dir
}
mail_location = maildir:$dir/Maildir
service imap-login {
  inet_listener imap {
    port = 0
  }
}
EOF

# Reload only a Dovecot that answers on the port; a master.pid left by a killed one may name a zombie or another process
if (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null; then
  dovecot -c "$dir/dovecot.conf" reload
else
  rm -f "$dir/run/master.pid"
  dovecot -c "$dir/dovecot.conf"
fi
echo "Dovecot läuft auf 127.0.0.1:993, Maildir $dir/Maildir"
