/* ICMPv6 helpers for RouterAdvertisementService: receiving with the packet's hop limit and
 * incoming interface, which the managed Socket API does not expose for raw sockets. */
#define _GNU_SOURCE
#include <errno.h>
#include <netinet/in.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/uio.h>

/* Turns on IPV6_RECVPKTINFO and IPV6_RECVHOPLIMIT. Returns 0, or -errno. */
int hikari_icmp_metadata(int fd)
{
    int on = 1;
    if (setsockopt(fd, IPPROTO_IPV6, IPV6_RECVPKTINFO, &on, sizeof on) < 0) return -errno;
    if (setsockopt(fd, IPPROTO_IPV6, IPV6_RECVHOPLIMIT, &on, sizeof on) < 0) return -errno;
    return 0;
}

/* Non-blocking receive of one packet. Fills the 16-byte source address, the hop limit (-1 when
 * absent) and the incoming interface index (0 when absent). Returns the length, or -errno. */
int hikari_icmp_receive(int fd, unsigned char *packet, int capacity, unsigned char *source, int *hops, int *index)
{
    struct sockaddr_in6 from;
    union { char buffer[CMSG_SPACE(sizeof(struct in6_pktinfo)) + CMSG_SPACE(sizeof(int))]; struct cmsghdr align; } control;
    struct iovec io = { .iov_base = packet, .iov_len = capacity > 0 ? (size_t)capacity : 0 };
    struct msghdr message = { .msg_name = &from, .msg_namelen = sizeof from, .msg_iov = &io, .msg_iovlen = 1,
                              .msg_control = control.buffer, .msg_controllen = sizeof control.buffer };
    ssize_t length;
    struct cmsghdr *item;
    memset(&from, 0, sizeof from);
    *hops = -1;
    *index = 0;
    length = recvmsg(fd, &message, MSG_DONTWAIT);
    if (length < 0) return -errno;
    memcpy(source, &from.sin6_addr, 16);
    for (item = CMSG_FIRSTHDR(&message); item != NULL; item = CMSG_NXTHDR(&message, item)) {
        if (item->cmsg_level != IPPROTO_IPV6) continue;
        if (item->cmsg_type == IPV6_HOPLIMIT) memcpy(hops, CMSG_DATA(item), sizeof(int));
        if (item->cmsg_type == IPV6_PKTINFO) {
            struct in6_pktinfo info;
            memcpy(&info, CMSG_DATA(item), sizeof info);
            *index = (int)info.ipi6_ifindex;
        }
    }
    /* A truncated packet reports only what was stored, so callers never read past capacity. */
    return (int)(length > capacity ? capacity : length);
}
