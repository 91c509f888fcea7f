#!/usr/bin/env bash
# Builds every part and runs all tests under Mono, with the storage service stand-in and the SMTP
# server (port 2525, into a fresh maildir: BACKEND_TEST_MAILBOX) running on loopback over a fresh
# data folder. Installs Mono and the SMTP server from Debian when missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete python3-aiosmtpd >/dev/null
fi
dotnet build BackEnd.sln
export BACKEND_STORAGE_DATA="$(mktemp -d)"
export BACKEND_TEST_MAILBOX="$BACKEND_STORAGE_DATA/mail"
mono stubs/StorageService/bin/Debug/net48/StorageService.exe &
service=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$BACKEND_TEST_MAILBOX" &
smtp=$!
trap 'kill $service $smtp 2>/dev/null; rm -rf "$BACKEND_STORAGE_DATA"' EXIT
sleep 2
kill -0 $service $smtp  # both must be listening (their ports free)
dotnet test BackEnd.sln --no-build
