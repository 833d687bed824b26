#!/usr/bin/env bash
# Two WAN links on one Linux machine, for the Windows stand-ins in this folder (not Windows).
# Run as root.
#
#   stubs/netns-two-wan.sh <command> [args...]   set up (tearing down any previous setup first),
#                                                  then run the command inside the client namespace
#   stubs/netns-two-wan.sh down                    remove both namespaces
#
# Namespace mw-client holds two veth links, each with an IPv4 address and its own default route:
#   wan1  10.201.1.2/24  default via 10.201.1.1  metric 100
#   wan2  10.202.1.2/24  default via 10.202.1.1  metric 200
# Their peers (gw1 10.201.1.1/24, gw2 10.202.1.1/24) are in namespace mw-gw, so traffic stays inside
# the two namespaces. /etc/netns/mw-client/resolv.conf names the gateways as DNS servers.
# veth links have type 1 (ARPHRD_ETHER), so the IP Helper stand-in reports them as hardware
# interfaces; `ip netns exec` remounts /sys, so /sys/class/net shows the namespace's interfaces.
#
# To take one link down while something runs inside:
#   ip netns exec mw-client ip link set wan2 down      (and `... up` to restore; its default route
#                                                       must then be re-added:
#   ip netns exec mw-client ip route add default via 10.202.1.1 dev wan2 metric 200)
set -euo pipefail

CLIENT=mw-client
GATEWAY=mw-gw

down() {
    ip netns del "$CLIENT" 2>/dev/null || true
    ip netns del "$GATEWAY" 2>/dev/null || true
    rm -rf "/etc/netns/$CLIENT"
}

if [[ $# -eq 0 ]]; then
    sed -n '2,20p' "$0"
    exit 2
fi

down
if [[ "$1" == down ]]; then
    exit 0
fi

ip netns add "$CLIENT"
ip netns add "$GATEWAY"
ip -n "$CLIENT" link set lo up
ip -n "$GATEWAY" link set lo up

for n in 1 2; do
    ip link add "wan$n" netns "$CLIENT" type veth peer name "gw$n" netns "$GATEWAY"
    ip -n "$GATEWAY" addr add "10.20$n.1.1/24" dev "gw$n"
    ip -n "$GATEWAY" link set "gw$n" up
    ip -n "$CLIENT" addr add "10.20$n.1.2/24" dev "wan$n"
    ip -n "$CLIENT" link set "wan$n" up
    ip -n "$CLIENT" route add default via "10.20$n.1.1" dev "wan$n" metric "${n}00"
done

mkdir -p "/etc/netns/$CLIENT"
printf 'nameserver 10.201.1.1\nnameserver 10.202.1.1\n' > "/etc/netns/$CLIENT/resolv.conf"

exec ip netns exec "$CLIENT" "$@"
