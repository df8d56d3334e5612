#!/usr/bin/env bash
# Stand-in for the home network: runs the given command (as root) in a network namespace of its own
# whose only link is a veth pair to a second namespace, where stubs/meter.py answers as the P1 meter.
# The command gets the meter's URL in P1_METER_URL and its readings file in P1_READINGS.
# Usage: stubs/netns-run.sh COMMAND [ARGS...]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
app=hwlm-app-$$ meter=hwlm-meter-$$ readings=$(mktemp) pid=
cleanup() {
    [ -z "$pid" ] || kill "$pid" 2>/dev/null || true
    ip netns del "$app" 2>/dev/null || true
    ip netns del "$meter" 2>/dev/null || true
    rm -f "$readings"
}
trap cleanup EXIT

cp "$stubs/readings.json" "$readings"
ip netns add "$app"
ip netns add "$meter"
ip link add hwlm$$a netns "$app" type veth peer name hwlm$$m netns "$meter"
ip -n "$app" addr add 10.77.0.1/24 dev hwlm$$a
ip -n "$meter" addr add 10.77.0.50/24 dev hwlm$$m
for ns in "$app" "$meter"; do ip -n "$ns" link set lo up; done
ip -n "$app" link set hwlm$$a up
ip -n "$meter" link set hwlm$$m up

ip netns exec "$meter" python3 "$stubs/meter.py" 10.77.0.50 80 "$readings" &
pid=$!
ip netns exec "$app" timeout 10 bash -c 'until (exec 3<>/dev/tcp/10.77.0.50/80) 2>/dev/null; do sleep 0.1; done'

export P1_METER_URL=http://10.77.0.50/api/v1/data P1_READINGS=$readings
echo "P1 meter stand-in: $P1_METER_URL, readings in $P1_READINGS" >&2
ip netns exec "$app" "$@"
