#!/bin/bash
# Starts MariaDB (db/setup.sh), the DingTalk stand-in on port 8089 with the data file given (by
# default stubs/dingtalk_data.json), then the service; Ctrl+C stops the service and the stand-in.
set -e
cd "$(dirname "$0")"
bash db/setup.sh
python3 stubs/dingtalk_stub.py "${1:-stubs/dingtalk_data.json}" 8089 &
STUB=$!
trap 'kill $STUB' EXIT
dotnet run --project src
