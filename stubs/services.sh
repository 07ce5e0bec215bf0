#!/bin/bash
# Installs what is missing and starts the servers the service needs, in the background:
# mosquitto (the real MQTT broker, from Debian) and the MongoDB stand-in in stubs/mongo.
set -e
PATH="$PATH:/usr/sbin"
cd "$(dirname "$0")"
listening() { (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! command -v mosquitto > /dev/null; then
    apt-get update && apt-get install -y mosquitto mosquitto-clients
fi
if [ ! -d mongo/node_modules ]; then
    (cd mongo && npm ci --ignore-scripts)
fi
listening 1883 || mosquitto -d
if ! listening 27017; then
    nohup node mongo/server.mjs > /tmp/pharma-mongo.log 2>&1 < /dev/null &
fi
for i in $(seq 50); do listening 1883 && listening 27017 && exit 0; sleep 0.2; done
echo "mosquitto or the Mongo stand-in did not start" >&2; exit 1
