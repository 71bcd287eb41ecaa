#!/usr/bin/env bash
# Starts the stand-ins (mail server, the company's servers, sign-in) and the desktop program under Xvfb.
# Usage: ./start.sh            (DISPLAY set: the program opens on that display instead of Xvfb)
set -euo pipefail
cd "$(dirname "$0")"

stubs/mailserver/start.sh >/tmp/alvenix-mailserver.log 2>&1
stubs/StandInServer/start.sh
stubs/SignInServer/start.sh

# This machine's stand-ins for the system browser, the Keychain and the microphone.
export PATH="$PWD/stubs/browser:$PATH"
export ALVENIX_SECURITY_COMMAND="$PWD/stubs/keychain/security"
if [ -z "${ALVENIX_MIC_WAV:-}" ] && command -v espeak-ng >/dev/null; then
  export ALVENIX_MIC_WAV=/tmp/alvenix-mic.wav
  espeak-ng -v en-us -w "$ALVENIX_MIC_WAV" "open inbox"
fi

if [ -n "${DISPLAY:-}" ]; then
  exec dotnet run --project 002_AlveNixDesktop
else
  exec xvfb-run -a -s "-screen 0 1440x900x24" dotnet run --project 002_AlveNixDesktop
fi
