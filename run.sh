#!/bin/bash
# The one command of the project: installs what is missing, builds, starts the stand-ins, then
#   bash run.sh test         runs all tests
#   bash run.sh mailbackup   starts MailBackup
#   bash run.sh license      starts the LicenseModule example host
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete xvfb xauth dovecot-imapd libsqlite3-0 openssl; do dpkg -s $p >/dev/null 2>&1 || need="$need $p"; done
[ -z "$need" ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need; }
dotnet build MailBackup.slnx -nologo -v q
bash stubs/imap/start.sh
(exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null || { nohup python3 stubs/license_server.py </dev/null >/dev/null 2>&1 & sleep 1; }
export MONO_IOMAP=all
gui() { if [ -n "$DISPLAY" ]; then "$@"; else xvfb-run -a "$@"; fi; }
case "${1:-test}" in
  test)
    # the runner starts from a folder of its own, where the tests keep their database
    T=$(mktemp -d) && cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/* "$T"/
    xvfb-run -a mono "$T"/xunit.console.exe bin/MailBackup.Tests.dll -noshadow -parallel none ;;
  mailbackup) cd bin && gui mono MailBackup.exe ;;
  license) cd bin && gui mono LicenseModuleExample.exe ;;
esac
