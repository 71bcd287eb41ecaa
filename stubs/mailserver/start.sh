#!/usr/bin/env bash
# Stand-in for the mail provider's IMAP and SMTP servers: Debian's dovecot (IMAP, and SMTP
# submission with AUTH) relaying through OpenSMTPD, which delivers into dovecot over LMTP.
# One test user with a few messages in the inbox. Everything listens on 127.0.0.1 only.
#
#   IMAP        127.0.0.1:${IMAP_PORT:-1143}   (STARTTLS, certificate in $STATE/cert.pem)
#   SMTP        127.0.0.1:${SMTP_PORT:-1587}   (STARTTLS, AUTH PLAIN/LOGIN)
#   user        ${MAIL_USER:-tester@alvenix.test} / ${MAIL_PASSWORD:-tester-pass}
#   shared      shared@<domain> / ${SHARED_PASSWORD:-shared-pass} (for a shared mailbox granted by the portal stand-in)
#   XOAUTH2     IMAP also takes XOAUTH2/OAUTHBEARER with an access token of the Microsoft sign-in
#               stand-in (stubs/SignInServer, ${SIGNIN_URL:-http://127.0.0.1:5090}), checked at its
#               /microsoft/introspect when a client signs in; the address is the token's email.
#               SMTP offers them too, but dovecot's submission-login refuses an AUTH line over 1 KiB.
#
# Usage: stubs/mailserver/start.sh [stop]    (state in ${MAIL_STATE:-/tmp/alvenix-mail})
set -euo pipefail
STATE=${MAIL_STATE:-/tmp/alvenix-mail}
IMAP_PORT=${IMAP_PORT:-1143}; SMTP_PORT=${SMTP_PORT:-1587}; RELAY_PORT=${RELAY_PORT:-2525}
USER_ADDR=${MAIL_USER:-tester@alvenix.test}; PASS=${MAIL_PASSWORD:-tester-pass}
SIGNIN_URL=${SIGNIN_URL:-http://127.0.0.1:5090}
DOMAIN=${USER_ADDR#*@}

stop() {
  [ -f "$STATE/dovecot.conf" ] && doveadm -c "$STATE/dovecot.conf" stop 2>/dev/null || true
  [ -f "$STATE/smtpd.pid" ] && kill "$(cat "$STATE/smtpd.pid")" 2>/dev/null || true
  pkill -f "smtpd -f $STATE/smtpd.conf" 2>/dev/null || true
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi

for bin in dovecot smtpd; do
  command -v $bin >/dev/null || PATH=$PATH:/usr/sbin
  command -v $bin >/dev/null || { echo "missing $bin: apt-get install dovecot-imapd dovecot-lmtpd dovecot-submissiond opensmtpd" >&2; exit 1; }
done
stop
rm -rf "$STATE"; mkdir -p "$STATE/mail" "$STATE/run"
chown -R mail:mail "$STATE/mail"; chmod 755 "$STATE"

echo "$USER_ADDR:{PLAIN}$PASS::::::" > "$STATE/passwd"
echo "shared@$DOMAIN:{PLAIN}${SHARED_PASSWORD:-shared-pass}::::::" >> "$STATE/passwd"
# Tokens are looked up only when a client signs in with one, so the server starts without the stand-in.
# STARTTLS, as a real mail server offers it: a certificate for 127.0.0.1, trusted by .NET for the
# user who runs this script (the per-user root store .NET reads on Linux).
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$STATE/key.pem" -out "$STATE/cert.pem" 2>/dev/null
ROOTS="$HOME/.dotnet/corefx/cryptography/x509stores/root"
mkdir -p "$ROOTS"
THUMB=$(openssl x509 -in "$STATE/cert.pem" -noout -fingerprint -sha1 | cut -d= -f2 | tr -d :)
openssl pkcs12 -export -nokeys -in "$STATE/cert.pem" -out "$ROOTS/$THUMB.pfx" -passout pass:

cat > "$STATE/oauth2.conf.ext" <<CONF
introspection_mode = post
introspection_url = $SIGNIN_URL/microsoft/introspect
username_attribute = email
active_attribute = active
active_value = true
CONF

cat > "$STATE/dovecot.conf" <<CONF
protocols = imap lmtp submission
base_dir = $STATE/run
state_dir = $STATE/run
listen = 127.0.0.1
ssl = yes
ssl_cert = <$STATE/cert.pem
ssl_key = <$STATE/key.pem
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2 oauthbearer
log_path = $STATE/dovecot.log
first_valid_uid = 1
mail_location = maildir:$STATE/mail/%u
passdb {
  driver = passwd-file
  args = $STATE/passwd
}
passdb {
  driver = oauth2
  mechanisms = xoauth2 oauthbearer
  args = $STATE/oauth2.conf.ext
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$STATE/mail/%u
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Sent {
    special_use = \Sent
    auto = create
  }
  mailbox Drafts {
    special_use = \Drafts
    auto = create
  }
  mailbox Junk {
    special_use = \Junk
    auto = create
  }
  mailbox Trash {
    special_use = \Trash
    auto = create
  }
  mailbox Archive {
    special_use = \Archive
    auto = create
  }
}
protocol imap {
  mail_max_userip_connections = 50
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
service submission-login {
  inet_listener submission {
    address = 127.0.0.1
    port = $SMTP_PORT
  }
}
submission_relay_host = 127.0.0.1
submission_relay_port = $RELAY_PORT
submission_relay_trusted = yes
hostname = $DOMAIN
service lmtp {
  unix_listener lmtp {
    mode = 0666
  }
}
CONF

echo "@$DOMAIN mail" > "$STATE/vusers"
cat > "$STATE/smtpd.conf" <<CONF
table vusers file:$STATE/vusers
listen on 127.0.0.1 port $RELAY_PORT
action "deliver" lmtp "$STATE/run/lmtp" rcpt-to virtual <vusers>
match from any for domain "$DOMAIN" action "deliver"
CONF
chmod 600 "$STATE/smtpd.conf"

dovecot -c "$STATE/dovecot.conf"
smtpd -f "$STATE/smtpd.conf" >"$STATE/smtpd.log" 2>&1 &
echo $! > "$STATE/smtpd.pid"

# Wait for both ports.
for i in $(seq 1 50); do
  (exec 3<>/dev/tcp/127.0.0.1/$IMAP_PORT) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/$RELAY_PORT) 2>/dev/null && break
  sleep 0.2
done

# A few messages for the test mailbox, delivered the way real mail arrives (LMTP).
now=$(date -R)
deliver() { # from subject body [extra header]
  { printf 'From: %s\nTo: %s\nSubject: %s\nDate: %s\nMessage-ID: <%s@%s>\n%sMIME-Version: 1.0\nContent-Type: text/plain; charset=utf-8\n\n%s\n' \
      "$1" "$USER_ADDR" "$2" "$now" "$(date +%s%N)" "$DOMAIN" "${4:-}" "$3"; } \
    | /usr/lib/dovecot/dovecot-lda -c "$STATE/dovecot.conf" -d "$USER_ADDR" -f "${1##*<}"
}
deliver "Jane Doe <jane@example.com>" "Quarterly report" "Hi, the quarterly report is attached in spirit. Regards, Jane"
deliver "Bob Smith <bob@example.org>" "Lunch on Friday" "Are we still on for lunch on Friday?"
deliver "Billing <billing@shop.example>" "Your invoice 1042" "Invoice 1042 is due in 14 days." "X-Priority: 1\n"
echo "mail server up: IMAP 127.0.0.1:$IMAP_PORT, SMTP 127.0.0.1:$SMTP_PORT, user $USER_ADDR"
