#!/usr/bin/env bash
# Starts the uploader here: builds what is missing, starts the stand-in results API from stubs/ on
# 127.0.0.1 unless it already runs (setup codes given as --code CODE are passed to it), points a
# new config's ApiBaseUrl at it, then runs the tray program with mono on $DISPLAY.
set -euo pipefail
cd "$(dirname "$0")"
url="http://127.0.0.1:${STUB_PORT:-5080}"
exe=AceResultsUploader.App/bin/Debug/net48/AceResultsUploader.App.exe
stub=stubs/ResultsApiStub/bin/Debug/net10.0/ResultsApiStub.dll
[ -f "$exe" ] || dotnet build AceResultsUploader.slnx -v q
[ -f "$stub" ] || dotnet build stubs/ResultsApiStub -v q
if ! curl -s -o /dev/null "$url/"; then
  dotnet "$stub" --urls "$url" "$@" >> stubs/stub.log 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null "$url/" && break; sleep 0.2; done
fi
config="${XDG_CONFIG_HOME:-$HOME/.config}/ACEResultsUploader/config.json"
if [ ! -f "$config" ]; then
  mkdir -p "$(dirname "$config")"
  printf '{\n  "ApiBaseUrl": "%s"\n}\n' "$url" > "$config"
fi
exec mono "$exe"
