#!/usr/bin/env bash
# Builds every part and runs all tests under Mono.
# Installs Mono and the SMTP server from Debian when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete python3-aiosmtpd >/dev/null
fi
dotnet test BackEnd.sln
