#!/usr/bin/env bash
# Starts the Redis servers the tests use on 127.0.0.1 (a standalone server, a sentinel watching it
# and a three-master cluster), runs the tests and stops the servers.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v redis-server >/dev/null || ! command -v redis-cli >/dev/null; then
    apt-get update
    apt-get install -y redis-server
fi

export REDIS_PORT=${REDIS_PORT:-6390}
export REDIS_SENTINEL_PORT=${REDIS_SENTINEL_PORT:-26390}
export REDIS_CLUSTER_PORT=${REDIS_CLUSTER_PORT:-7391}
CLUSTER_PORTS="$REDIS_CLUSTER_PORT $((REDIS_CLUSTER_PORT + 1)) $((REDIS_CLUSTER_PORT + 2))"
WORK=$(mktemp -d)
stop() {
    for port in $REDIS_PORT $REDIS_SENTINEL_PORT $CLUSTER_PORTS; do
        redis-cli -p "$port" shutdown nosave >/dev/null 2>&1 || true
    done
    rm -rf "$WORK"
}
trap stop EXIT

wait_ping() {
    for _ in $(seq 50); do
        redis-cli -p "$1" ping >/dev/null 2>&1 && return 0
        sleep 0.2
    done
    echo "Redis on port $1 did not start" >&2
    return 1
}

redis-server --port "$REDIS_PORT" --bind 127.0.0.1 --save '' --appendonly no --dir "$WORK" --daemonize yes \
    --logfile "$WORK/standalone.log"
wait_ping "$REDIS_PORT"

cat > "$WORK/sentinel.conf" <<CONF
port $REDIS_SENTINEL_PORT
bind 127.0.0.1
sentinel monitor mymaster 127.0.0.1 $REDIS_PORT 1
CONF
redis-server "$WORK/sentinel.conf" --sentinel --daemonize yes --logfile "$WORK/sentinel.log" --dir "$WORK"
wait_ping "$REDIS_SENTINEL_PORT"

nodes=""
for port in $CLUSTER_PORTS; do
    mkdir -p "$WORK/$port"
    redis-server --port "$port" --bind 127.0.0.1 --cluster-enabled yes --cluster-config-file nodes.conf \
        --save '' --appendonly no --dir "$WORK/$port" --daemonize yes --logfile "$WORK/$port/redis.log"
    wait_ping "$port"
    nodes="$nodes 127.0.0.1:$port"
done
redis-cli --cluster create $nodes --cluster-replicas 0 --cluster-yes >/dev/null
for _ in $(seq 50); do
    redis-cli -p "$REDIS_CLUSTER_PORT" cluster info | grep -q 'cluster_state:ok' && break
    sleep 0.2
done

dotnet test tests/RedisAssistant.Tests
