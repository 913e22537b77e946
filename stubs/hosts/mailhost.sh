#!/bin/sh
# Test mail host of the agent: SMTP (python3-aiosmtpd) on 127.0.0.1:${SMTP_PORT:-2525} delivers every
# mail into the maildir of the one test user, which IMAP (dovecot-imapd) serves on 127.0.0.1:${IMAP_PORT:-1143}.
# Test user: ${MAIL_USER:-agent} / ${MAIL_PASSWORD:-agent}. Usage: mailhost.sh start|stop|status
# (apt-get install dovecot-imapd python3-aiosmtpd)
set -e
DIR=${MAILHOST_DIR:-/tmp/alranix-mail}
USER_=${MAIL_USER:-agent}; PASS=${MAIL_PASSWORD:-agent}
SMTP_PORT=${SMTP_PORT:-2525}; IMAP_PORT=${IMAP_PORT:-1143}
ME=$(id -un); GROUP=$(id -gn); LOGIN=$ME
# dovecot runs neither its login process nor mail access as root: as root they use its own users.
if [ "$(id -u)" = 0 ]; then ME=dovecot; GROUP=dovecot; LOGIN=dovenull; fi

stop() {
  [ -f "$DIR/smtp.pid" ] && kill "$(cat "$DIR/smtp.pid")" 2>/dev/null || true
  [ -f "$DIR/dovecot.conf" ] && /usr/sbin/dovecot -c "$DIR/dovecot.conf" stop 2>/dev/null || true
  rm -f "$DIR/smtp.pid"
}

start() {
  stop
  mkdir -p "$DIR/run" "$DIR/maildir/$USER_/cur" "$DIR/maildir/$USER_/new" "$DIR/maildir/$USER_/tmp"
  echo "$USER_:{PLAIN}$PASS:$(id -u $ME):$(id -g $ME)::$DIR/maildir/$USER_" > "$DIR/users"
  [ "$(id -u)" = 0 ] && chown -R $ME:$GROUP "$DIR/maildir" && chmod 755 "$DIR"
  cat > "$DIR/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $DIR/run
state_dir = $DIR/run
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
default_login_user = $LOGIN
default_internal_user = $ME
default_internal_group = $GROUP
first_valid_uid = 1
mail_location = maildir:$DIR/maildir/%u:LAYOUT=fs:INBOX=$DIR/maildir/%u
passdb {
  driver = passwd-file
  args = $DIR/users
}
userdb {
  driver = passwd-file
  args = $DIR/users
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
  chroot =
}
service anvil {
  chroot =
}
CONF
  /usr/sbin/dovecot -c "$DIR/dovecot.conf"
  nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$DIR/maildir/$USER_" \
    > "$DIR/smtp.log" 2>&1 &
  echo $! > "$DIR/smtp.pid"
  sleep 1
  echo "SMTP 127.0.0.1:$SMTP_PORT, IMAP 127.0.0.1:$IMAP_PORT, user $USER_/$PASS, maildir $DIR/maildir/$USER_"
}

case "$1" in
  start) start ;;
  stop) stop ;;
  status) ls "$DIR/maildir/$USER_/new" "$DIR/maildir/$USER_/cur" 2>/dev/null | head -50 ;;
  *) echo "usage: $0 start|stop|status"; exit 1 ;;
esac
