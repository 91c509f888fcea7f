#!/usr/bin/env bash
# Starts the program: the storage service stand-in, the SMTP server (127.0.0.1:2525, mail kept in the
# maildir BACKEND_MAILBOX, default <temp>/backend-mail), then the worker in the foreground (Ctrl+C
# stops all). The data folder is BACKEND_STORAGE_DATA (default <temp>/backend-storage).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete python3-aiosmtpd >/dev/null
fi
dotnet build BackEnd.sln -v quiet -nologo
mono stubs/StorageService/bin/Debug/net48/StorageService.exe &
service=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "${BACKEND_MAILBOX:-${TMPDIR:-/tmp}/backend-mail}" &
smtp=$!
trap 'kill $service $smtp 2>/dev/null' EXIT
sleep 2
kill -0 $service $smtp  # both must be listening (their ports free)
mono WelteLio.Worker/bin/Debug/net48/WelteLio.Worker.exe
