/* Stand-in for the Windows CE system library iphlpapi.dll: GetAdaptersInfo with the first
   non-loopback interface's MAC address. Built into libiphlpapi.so, which Mono loads for
   "iphlpapi.dll". */
#include <ifaddrs.h>
#include <net/if.h>
#include <netpacket/packet.h>
#include <stdint.h>
#include <string.h>

#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232
/* The size of one IP_ADAPTER_INFO and the offsets of its AddressLength and Address fields, which
   follow the Next pointer, ComboIndex, AdapterName[260] and Description[132]. */
#define ADAPTER_INFO_SIZE 704
#define ADDRESS_LENGTH_OFFSET (sizeof(void *) + 4 + 260 + 132)
#define ADDRESS_OFFSET (ADDRESS_LENGTH_OFFSET + 4)

int GetAdaptersInfo(unsigned char *info, uint32_t *size)
{
    if (info == NULL || *size < ADAPTER_INFO_SIZE)
    {
        *size = ADAPTER_INFO_SIZE;
        return ERROR_BUFFER_OVERFLOW;
    }

    struct ifaddrs *list, *item;
    if (getifaddrs(&list) != 0)
        return ERROR_NO_DATA;

    int result = ERROR_NO_DATA;
    for (item = list; item != NULL; item = item->ifa_next)
    {
        if (item->ifa_addr == NULL || item->ifa_addr->sa_family != AF_PACKET || (item->ifa_flags & IFF_LOOPBACK))
            continue;
        struct sockaddr_ll *link = (struct sockaddr_ll *)item->ifa_addr;
        int32_t length = link->sll_halen;
        memset(info, 0, ADAPTER_INFO_SIZE);
        memcpy(info + ADDRESS_LENGTH_OFFSET, &length, sizeof length);
        memcpy(info + ADDRESS_OFFSET, link->sll_addr, length);
        result = 0;
        break;
    }
    freeifaddrs(list);
    return result;
}
