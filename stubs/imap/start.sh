#!/bin/bash
# Stand-in for the mail provider's IMAP server: Debian's dovecot on imaps 127.0.0.1:9933 with a throwaway
# CA (trusted for Mono) and a localhost certificate. Account user@gmail.com / secret; the maildir is
# seeded anew at every start: INBOX (an attachment, an HTML mail, two mails with one subject) and Work.
set -e
D=${IMAP_STUB_DIR:-/tmp/mailbackup-imap}
HERE=$(cd "$(dirname "$0")" && pwd)
up() { (exec 3<>/dev/tcp/127.0.0.1/9933) 2>/dev/null; }
[ -f "$D/run/master.pid" ] && kill "$(cat "$D/run/master.pid")" 2>/dev/null || true
for i in $(seq 50); do up || pgrep -x dovecot >/dev/null || break; sleep 0.2; done
rm -rf "$D/home" "$D/run"
mkdir -p "$D/run" "$D/home"
chmod 755 "$D"
if [ ! -f "$D/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MailBackup test CA" -keyout "$D/ca.key" -out "$D/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$D/server.key" -out "$D/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$D/san.ext"
  openssl x509 -req -in "$D/server.csr" -CA "$D/ca.crt" -CAkey "$D/ca.key" -CAcreateserial -days 3650 -extfile "$D/san.ext" -out "$D/server.crt" 2>/dev/null
fi
cert-sync --quiet --user "$D/ca.crt"
grep -q 'www.google.com' /etc/hosts || echo '127.0.0.1 www.google.com' >> /etc/hosts
echo 'user@gmail.com:{PLAIN}secret' > "$D/passwd"
sed "s#@D@#$D#g" "$HERE/dovecot.conf" > "$D/dovecot.conf"
M="$D/home/user@gmail.com/Maildir"
mkdir -p "$M"/{cur,new,tmp} "$M"/.Work/{cur,new,tmp}
n=0
mail() { n=$((n+1)); cat > "$M/$1/cur/$((1700000000+n)).M$n.stub:2,S"; }
mail . <<'M'
From: Alice <alice@example.com>
To: user@gmail.com
Subject: Weekly report
Date: Mon, 01 Dec 2025 10:00:00 +0000
Content-Type: text/plain

Plain text report.
M
mail . <<'M'
From: Bob <bob@example.com>
To: user@gmail.com
Cc: Carol <carol@example.com>
Subject: Weekly report
Date: Tue, 02 Dec 2025 10:00:00 +0000
Content-Type: text/plain

Second mail with the same subject.
M
mail . <<'M'
From: Newsletter <news@example.com>
To: user@gmail.com
Subject: HTML news
Date: Wed, 03 Dec 2025 10:00:00 +0000
MIME-Version: 1.0
Content-Type: text/html; charset=utf-8

<html><body><h1>News</h1><p>HTML body.</p></body></html>
M
mail . <<'M'
From: Alice <alice@example.com>
To: user@gmail.com
Subject: Invoice: December
Date: Thu, 04 Dec 2025 10:00:00 +0000
MIME-Version: 1.0
Content-Type: multipart/mixed; boundary="b1"

--b1
Content-Type: text/plain

Invoice attached.
--b1
Content-Type: text/plain; name="invoice.txt"
Content-Disposition: attachment; filename="invoice.txt"

Total: 42 EUR
--b1--
M
mail .Work <<'M'
From: Dave <dave@example.com>
To: user@gmail.com
Subject: Project plan
Date: Fri, 05 Dec 2025 10:00:00 +0000
Content-Type: text/plain

Plan for next year.
M
chown -R nobody:nogroup "$D/home"
dovecot -c "$D/dovecot.conf" </dev/null >>"$D/dovecot.log" 2>&1
for i in $(seq 50); do up && exit 0; sleep 0.2; done
echo "dovecot did not start; see $D/dovecot.log" >&2; exit 1
