/*
 * Stand-in for WinPcap's wpcap.dll on Linux, built as libwpcap.so and linked to Debian's libpcap,
 * which serves pcap_findalldevs, pcap_freealldevs, pcap_close, pcap_sendpacket, pcap_compile,
 * pcap_setfilter and pcap_freecode as they are. This file adds what WinPcap has and libpcap lacks
 * here: pcap_open, pcap_setbuff, pcap_next_ex returning 0 when the read timeout ends with no packet
 * and handing the header back in WinPcap's layout, and pcap_findalldevs giving every
 * device a description, its name where libpcap has none.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <poll.h>
#include <sys/socket.h>
#include <pcap/pcap.h>

/* WinPcap's struct pcap_pkthdr: a timeval of two 32-bit fields, then caplen and len. */
struct winpcap_pkthdr
{
    uint32_t tv_sec;
    uint32_t tv_usec;
    uint32_t caplen;
    uint32_t len;
};

static __thread struct winpcap_pkthdr winpcap_header;

pcap_t *pcap_open(const char *source, int snaplen, int flags, int read_timeout,
                  struct pcap_rmtauth *auth, char *errbuf)
{
    pcap_t *p = pcap_open_live(source, snaplen, flags & PCAP_OPENFLAG_PROMISCUOUS, read_timeout, errbuf);
    struct timeval timeout = { read_timeout / 1000, read_timeout % 1000 * 1000 };

    (void)auth;
    if (p == NULL)
        return NULL;
    /* libpcap's read waits for a packet however long that takes; pcap_next_ex waits itself, for
       the read timeout at most, which the capture's socket keeps as its receive timeout. */
    pcap_setnonblock(p, 1, errbuf);
    setsockopt(pcap_fileno(p), SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    return p;
}

int pcap_setbuff(pcap_t *p, int dim)
{
    return setsockopt(pcap_fileno(p), SOL_SOCKET, SO_RCVBUF, &dim, sizeof dim) == 0 ? 0 : -1;
}

int pcap_next_ex(pcap_t *p, struct pcap_pkthdr **pkt_header, const u_char **pkt_data)
{
    static int (*libpcap_next_ex)(pcap_t *, struct pcap_pkthdr **, const u_char **);
    struct pcap_pkthdr *header;
    int result;

    if (libpcap_next_ex == NULL)
        libpcap_next_ex = (int (*)(pcap_t *, struct pcap_pkthdr **, const u_char **))dlsym(RTLD_NEXT, "pcap_next_ex");
    result = libpcap_next_ex(p, &header, pkt_data);
    if (result == 0)
    {
        struct timeval timeout;
        socklen_t size = sizeof timeout;
        struct pollfd capture = { pcap_fileno(p), POLLIN, 0 };

        getsockopt(capture.fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, &size);
        if (poll(&capture, 1, timeout.tv_sec * 1000 + timeout.tv_usec / 1000) > 0)
            result = libpcap_next_ex(p, &header, pkt_data);
    }
    if (result == 1)
    {
        winpcap_header.tv_sec = (uint32_t)header->ts.tv_sec;
        winpcap_header.tv_usec = (uint32_t)header->ts.tv_usec;
        winpcap_header.caplen = header->caplen;
        winpcap_header.len = header->len;
        *pkt_header = (struct pcap_pkthdr *)&winpcap_header;
    }
    return result;
}

int pcap_findalldevs(pcap_if_t **alldevs, char *errbuf)
{
    static int (*libpcap_findalldevs)(pcap_if_t **, char *);
    pcap_if_t *device;
    int result;

    if (libpcap_findalldevs == NULL)
        libpcap_findalldevs = (int (*)(pcap_if_t **, char *))dlsym(RTLD_NEXT, "pcap_findalldevs");
    result = libpcap_findalldevs(alldevs, errbuf);
    if (result == 0)
        for (device = *alldevs; device != NULL; device = device->next)
            if (device->description == NULL)
                device->description = strdup(device->name);
    return result;
}
