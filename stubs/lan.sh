#!/usr/bin/env bash
# A stand-in LAN on this machine, not a real one: one network namespace for the caller and one for
# each NAME, joined by a bridge in the caller's namespace on 10.89.0.0/24 (caller .1, devices .2,
# .3, ... in the order given). Starts a device stand-in in each device's namespace, runs the example
# against the LAN's broadcast address, then removes all it made. Run as root: stubs/lan.sh NAME...
set -u
cd "$(dirname "$0")/.."
dotnet build -v q -nologo DallaZa.slnx >&2 || exit

made=()
cleanup() {
    for ns in "${made[@]}"; do
        ip netns pids "$ns" | xargs -r kill
        ip netns del "$ns"
    done
}
trap cleanup EXIT
trap exit INT TERM
lan() { ip netns add "$1" && made+=("$1"); }

caller=dz$$-1
lan $caller || exit
ip -n $caller link add br0 type bridge
ip -n $caller addr add 10.89.0.1/24 brd + dev br0
ip -n $caller link set br0 up
n=1
for name in "$@"; do
    n=$((n + 1))
    lan dz$$-$n || exit
    ip -n $caller link add d$n master br0 up type veth peer name eth0 netns dz$$-$n
    ip -n dz$$-$n addr add 10.89.0.$n/24 brd + dev eth0
    ip -n dz$$-$n link set eth0 up
    ip netns exec dz$$-$n dotnet stubs/IOTCastDevice/bin/Debug/net10.0/IOTCastDevice.dll "$name" &
done

for ((d = 2; d <= n; d++)); do
    for ((i = 0; i < 100; i++)); do
        [ -n "$(ip netns exec dz$$-$d ss -Hlun 'sport = :2689')" ] && break
        sleep 0.1
    done
    ((i < 100)) || { echo "device 10.89.0.$d does not listen" >&2; exit 1; }
done

ip netns exec $caller dotnet example/bin/Debug/net10.0/Example.dll 10.89.0.255
