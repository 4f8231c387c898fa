/*
 * Stand-in for the scale vendor's native library Dibalscop.dll, which cannot be had here.
 * Only ItemsSend2, with the layouts that DibalScaleWrapper marshals: for each scale it connects to
 * IpAddress:rxPort and writes one text line per item ("action code name price"). It returns "OK",
 * or a message naming the first scale it could not reach. The result comes from malloc, so the
 * runtime that marshals it back as a string can free it.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct {
    int masterAddress;
    const char *IpAddress;
    int txPort;
    int rxPort;
    const char *model;
    const char *display;
    const char *section;
    int group;
    const char *logsPath;
} DibalScale;

typedef struct {
    char action;
    int code;
    int directKey;
    double price;
    const char *itemName;
    const char *itemName2;
    int type;
    int section;
    int labelFormat;
    int EAN13Format;
    int VATType;
    double offerPrice;
    const char *expiryDate;
    const char *extraDate;
    double tare;
    const char *EANScanner;
    int productClass;
    int productDirectNumber;
    int alterPrice;
    const char *textG;
} DibalItem2;

static int send_items(const DibalScale *scale, const DibalItem2 *items, int numberItems)
{
    struct sockaddr_in address;
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons((unsigned short)scale->rxPort);
    if (scale->IpAddress == NULL || inet_pton(AF_INET, scale->IpAddress, &address.sin_addr) != 1)
        return -1;

    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    if (connect(fd, (struct sockaddr *)&address, sizeof address) != 0) {
        close(fd);
        return -1;
    }
    int result = 0;
    for (int i = 0; i < numberItems && result == 0; i++) {
        char line[512];
        int length = snprintf(line, sizeof line, "%c %d %s %.2f\n", items[i].action, items[i].code,
                              items[i].itemName ? items[i].itemName : "", items[i].price);
        if (length >= (int)sizeof line)
            length = sizeof line - 1;
        if (write(fd, line, (size_t)length) != length)
            result = -1;
    }
    close(fd);
    return result;
}

char *ItemsSend2(DibalScale *myScales, int numberScales, DibalItem2 *myItems, int numberItems,
                 int showWindow, int closeTime)
{
    (void)showWindow;
    (void)closeTime;
    for (int i = 0; i < numberScales; i++) {
        if (send_items(&myScales[i], myItems, numberItems) != 0) {
            char message[256];
            snprintf(message, sizeof message, "Scale %s:%d could not be reached",
                     myScales[i].IpAddress ? myScales[i].IpAddress : "", myScales[i].rxPort);
            return strdup(message);
        }
    }
    return strdup("OK");
}
