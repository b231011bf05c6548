#!/bin/sh
# Stand-in for the maker's update server, which can't be had: serves the release files in a folder on 127.0.0.1, so
# StratumUpdate (Lorledor.UI) reads <folder>/<product>/latest.json, written by the user or a test, e.g.
#   {"version": "9.0.0", "download": "https://example.invalid/setup.exe", "notes": "What is new"}
# Usage: serve.sh FOLDER [PORT]; then STRATUM_UPDATE_SERVER=http://127.0.0.1:PORT points the program at it.
exec python3 -m http.server "${2:-8791}" --bind 127.0.0.1 --directory "$1"
