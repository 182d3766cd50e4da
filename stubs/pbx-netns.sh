#!/usr/bin/env bash
# Stand-in for the PBX's network port (the office PBX's LAN side cabled to the test NIC).
# It makes a network namespace for the PBX joined to the simulator by a veth pair (a real
# ethernet link with carrier) and runs Debian's clients inside it, so each service the
# simulator offers on the NIC can be seen answering: busybox udhcpc (DHCPv4), dhclient -6 -P
# (DHCPv6 prefix delegation), rdisc6 (router advertisement), dig and curl (number and version
# information by name). Run as root.
#
#   pbx-netns.sh up <ns> <nic> [--link-up]   namespace <ns> with the PBX end "pbx0"; <nic> stays
#                                            here for NetworkInterfaceName (down unless --link-up)
#   pbx-netns.sh dhcp4 <ns>                  DHCPv4 lease (server port 67); prints every option
#                                            received and puts the leased address on pbx0
#   pbx-netns.sh dhcp6 <ns>                  DHCPv6 with IA_PD; prints prefix, DNS, search list
#   pbx-netns.sh ra <ns>                     solicits and prints the router advertisement
#   pbx-netns.sh info <ns> <dns> <name>...   dig AAAA and curl http://<name>/ through <dns>
#   pbx-netns.sh down <ns>                   removes the namespace, the pair and its files
set -euo pipefail
command=${1:-}; ns=${2:-}
[ -n "$command" ] && [ -n "$ns" ] || { sed -n '9,15s/^#  //p' "$0"; exit 2; }
work=/run/pbx-netns/$ns
in_ns() { ip netns exec "$ns" "$@"; }

# Waits (at most 5 s) until pbx0 has a link-local address that finished duplicate detection.
wait_link_local() {
  for _ in $(seq 50); do
    if in_ns ip -6 -o addr show dev pbx0 scope link | grep -q . &&
       ! in_ns ip -6 -o addr show dev pbx0 tentative | grep -q .; then return 0; fi
    sleep 0.1
  done
  echo "pbx0 has no usable link-local address" >&2; return 1
}

case "$command" in
  up)
    nic=${3:?nic}
    ip netns add "$ns"
    mkdir -p "$work"
    ip link add "$nic" type veth peer name pbx0 netns "$ns"
    in_ns ip link set lo up
    in_ns ip link set pbx0 up
    [ "${4:-}" = "--link-up" ] && ip link set "$nic" up
    echo "PBX namespace $ns: pbx0 <-> $nic"
    ;;
  dhcp4)
    cat >"$work/udhcpc.sh" <<'SCRIPT'
#!/bin/bash
# Prints what the lease carried; option 224 (numbers and URL) is decoded from hex.
[ "$1" = bound ] || [ "$1" = renew ] || exit 0
echo "lease: ip=$ip subnet=$subnet lease=$lease serverid=$serverid domain=$domain"
echo "option120 sipsrv=$sipsrv"
echo "option121 staticroutes=$staticroutes"
echo "option224 $(printf "$(echo "$opt224" | sed 's/../\\x&/g')")"
ip addr replace "$ip/$mask" dev "$interface"
SCRIPT
    chmod +x "$work/udhcpc.sh"
    in_ns busybox udhcpc -i pbx0 -f -q -n -t 3 -T 2 -s "$work/udhcpc.sh" \
      -O domain -O sipsrv -O staticroutes -O 224
    ;;
  dhcp6)
    wait_link_local
    cat >"$work/dhclient6.sh" <<'SCRIPT'
#!/bin/sh
case "$reason" in BOUND6|RENEW6|REBIND6|REPLY6) ;; *) exit 0 ;; esac
echo "$reason prefix=$new_ip6_prefix dns=$new_dhcp6_name_servers search=$new_dhcp6_domain_search"
SCRIPT
    chmod +x "$work/dhclient6.sh"
    rm -f "$work/dhclient6.out"
    # Runs in the foreground until the script has printed the lease, then it is stopped.
    in_ns dhclient -6 -P -d -sf "$work/dhclient6.sh" -lf "$work/dhclient6.leases" -pf "$work/dhclient6.pid" pbx0 \
      >"$work/dhclient6.out" 2>&1 &
    client=$!
    for _ in $(seq 100); do grep -q '^BOUND6\|^REPLY6' "$work/dhclient6.out" && break; sleep 0.1; done
    kill "$client" 2>/dev/null || true; wait "$client" 2>/dev/null || true
    grep '^BOUND6\|^REPLY6' "$work/dhclient6.out" || { cat "$work/dhclient6.out" >&2; exit 1; }
    ;;
  ra)
    wait_link_local
    in_ns rdisc6 -1 -w 2000 -r 3 pbx0
    ;;
  info)
    dns=${3:?dns}; shift 3
    # ip netns exec puts /etc/netns/<ns>/resolv.conf over /etc/resolv.conf inside the namespace.
    mkdir -p "/etc/netns/$ns"
    echo "nameserver $dns" >"/etc/netns/$ns/resolv.conf"
    for name in "$@"; do
      echo "$name AAAA $(in_ns dig +short +time=2 +tries=2 AAAA "$name" "@$dns")"
      in_ns curl -sS --max-time 5 "http://$name/"
    done
    ;;
  down)
    for pid in $(ip netns pids "$ns" 2>/dev/null); do kill "$pid" 2>/dev/null || true; done
    ip netns del "$ns" 2>/dev/null || true
    rm -rf "$work" "/etc/netns/$ns"
    rmdir /etc/netns /run/pbx-netns 2>/dev/null || true
    ;;
  *)
    sed -n '9,15s/^#  //p' "$0"; exit 2
    ;;
esac
