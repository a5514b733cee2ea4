#!/usr/bin/env bash
# Starts the stand-in servers (stubs/Backend) and the app (host/) together; Ctrl-C stops both.
# Settings: BRARONO_SERVER (default 127.0.0.1), BRARONO_DATA (the app's data folder), BRARONO_AUDIO_OUT (a file the
# played PCM is appended to).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BraroNo.sln -v q -nologo
dotnet host/bin/Debug/net10.0/Host.dll & app=$!
trap 'kill $app 2>/dev/null' EXIT
# The servers stay in the foreground: a line typed here (e.g. "pushtext ad | Title | text") is pushed to the app.
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll
