#!/usr/bin/env bash
# Installs Azurite (npm ci), starts its Blob service in memory on 127.0.0.1:10000, runs the given
# command with the library pointed at it, then stops Azurite. Exits with the command's status.
set -u
cd "$(dirname "$0")/.."
npm ci --no-audit --no-fund || exit 1
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --silent &
pid=$!
stop()
{
    kill "$pid" 2>/dev/null
    for i in 1 2 3 4 5; do kill -0 "$pid" 2>/dev/null || return; sleep 1; done
    kill -9 "$pid" 2>/dev/null
}
up=0
for i in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && { up=1; break; }; sleep 0.5; done
if [ "$up" != 1 ]; then echo "Azurite did not start on 127.0.0.1:10000" >&2; stop; exit 1; fi
export AZURE_STORAGE_CONNECTION_STRING=UseDevelopmentStorage=true
"$@"
rc=$?
stop
exit $rc
