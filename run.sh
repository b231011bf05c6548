#!/usr/bin/env bash
# Starts the program here: builds it, starts the stand-in model API on 127.0.0.1 (stubs/model-api) unless one answers,
# points the real Claude Code CLI at it, and runs StratumCode.exe under Mono and Xvfb with a data folder of its own.
# Arguments go to the program, e.g. `./run.sh --icon-test out.txt /tmp/work`.
set -euo pipefail
cd "$(dirname "$0")"
port=${MODEL_API_PORT:-8790}
cc -shared -fPIC -o stubs/win32/libstratum-win32.so stubs/win32/win32.c
dotnet build -v q src > /dev/null
if ! curl -s -o /dev/null "http://127.0.0.1:$port/"; then
  dotnet build -c Release -v q stubs/model-api > /dev/null
  dotnet stubs/model-api/bin/Release/net10.0/ModelApi.dll "$port" > /tmp/model-api.log 2>&1 &
  trap 'kill $!' EXIT
  sleep 2
fi
export ANTHROPIC_BASE_URL=http://127.0.0.1:$port ANTHROPIC_API_KEY=stand-in CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC=1
export DISABLE_AUTOUPDATER=1 MONO_IOMAP=all
[ "$(id -u)" = 0 ] && export IS_SANDBOX=1
export STRATUM_WORK_DATA=${STRATUM_WORK_DATA:-$HOME/.stratumcode-data}
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/StratumCode.exe "$@"
else xvfb-run -a mono src/bin/Debug/net48/StratumCode.exe "$@"; fi
