/*
 * Stand-in for PEAK's native PCAN-Basic library (PCANBasic.dll / libpcanbasic), which is not served
 * here. Written from BMS.Desktop's PcanApi P/Invoke declarations alone; built on Linux as
 * libPCANBasic.dll.so so that [DllImport("PCANBasic.dll")] finds it.
 *
 * The CAN bus is reached over TCP 127.0.0.1, port from PCAN_STANDIN_PORT (default 47110),
 * connected at CAN_Initialize. One text line per frame each way: "CAN <id hex> <data hex>\n";
 * an id above 7FF is a 29-bit one. Other lines (e.g. "UDS ...") are skipped.
 * One channel at a time; the channel handle and bit rate are accepted as given.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define PCAN_ERROR_OK        0x00000u
#define PCAN_ERROR_QRCVEMPTY 0x00020u
#define PCAN_ERROR_ILLHW     0x01400u
#define PCAN_ERROR_ILLPARAMVAL 0x08000u
#define PCAN_ERROR_INITIALIZE 0x40000u
#define PCAN_MESSAGE_EXTENDED 0x02u

typedef struct { uint32_t ID; uint8_t MSGTYPE; uint8_t LEN; uint8_t DATA[8]; } TPCANMsg;
typedef struct { uint32_t millis; uint16_t millis_overflow; uint16_t micros; } TPCANTimestamp;

static int sock = -1;
static char rxbuf[4096];
static size_t rxlen;
static pthread_mutex_t txlock = PTHREAD_MUTEX_INITIALIZER;

uint32_t CAN_Initialize(uint16_t channel, uint16_t btr0btr1, uint8_t hwtype, uint32_t ioport, uint16_t interrupt)
{
    if (sock >= 0) return PCAN_ERROR_OK;
    const char *env = getenv("PCAN_STANDIN_PORT");
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(env ? atoi(env) : 47110) };
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (s < 0) return PCAN_ERROR_ILLHW;
    if (connect(s, (struct sockaddr *)&addr, sizeof addr) != 0) { close(s); return PCAN_ERROR_ILLHW; }
    rxlen = 0;
    sock = s;
    return PCAN_ERROR_OK;
}

uint32_t CAN_Uninitialize(uint16_t channel)
{
    if (sock < 0) return PCAN_ERROR_INITIALIZE;
    close(sock);
    sock = -1;
    return PCAN_ERROR_OK;
}

uint32_t CAN_GetStatus(uint16_t channel)
{
    return sock < 0 ? PCAN_ERROR_INITIALIZE : PCAN_ERROR_OK;
}

uint32_t CAN_Reset(uint16_t channel)
{
    if (sock < 0) return PCAN_ERROR_INITIALIZE;
    rxlen = 0;
    return PCAN_ERROR_OK;
}

/* Parses one "CAN <id> <data>" line into msg; returns 0 for any other line. */
static int parse_line(char *line, TPCANMsg *msg)
{
    char *save, *kind = strtok_r(line, " \r", &save), *id, *data;
    if (kind == NULL || strcmp(kind, "CAN") != 0) return 0;
    if ((id = strtok_r(NULL, " \r", &save)) == NULL) return 0;
    data = strtok_r(NULL, " \r", &save);
    memset(msg, 0, sizeof *msg);
    msg->ID = (uint32_t)strtoul(id, NULL, 16);
    msg->MSGTYPE = msg->ID > 0x7FF ? PCAN_MESSAGE_EXTENDED : 0;
    for (size_t i = 0; data && i < 8 && data[2 * i] && data[2 * i + 1]; i++) {
        char byte[3] = { data[2 * i], data[2 * i + 1], 0 };
        msg->DATA[i] = (uint8_t)strtoul(byte, NULL, 16);
        msg->LEN = (uint8_t)(i + 1);
    }
    return 1;
}

uint32_t CAN_Read(uint16_t channel, TPCANMsg *msg, TPCANTimestamp *ts)
{
    if (sock < 0) return PCAN_ERROR_INITIALIZE;
    for (;;) {
        char *nl = memchr(rxbuf, '\n', rxlen);
        if (nl) {
            *nl = 0;
            int ok = parse_line(rxbuf, msg);
            rxlen -= (size_t)(nl + 1 - rxbuf);
            memmove(rxbuf, nl + 1, rxlen);
            if (!ok) continue;
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            uint64_t ms = (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
            ts->millis = (uint32_t)ms;
            ts->millis_overflow = (uint16_t)(ms >> 32);
            ts->micros = (uint16_t)(now.tv_nsec / 1000 % 1000);
            return PCAN_ERROR_OK;
        }
        if (rxlen == sizeof rxbuf) rxlen = 0; /* overlong line: drop it */
        ssize_t n = recv(sock, rxbuf + rxlen, sizeof rxbuf - rxlen, MSG_DONTWAIT);
        if (n == 0) return PCAN_ERROR_ILLHW; /* bus closed the connection */
        if (n < 0) return PCAN_ERROR_QRCVEMPTY;
        rxlen += (size_t)n;
    }
}

uint32_t CAN_Write(uint16_t channel, TPCANMsg *msg)
{
    if (sock < 0) return PCAN_ERROR_INITIALIZE;
    int extended = (msg->MSGTYPE & PCAN_MESSAGE_EXTENDED) != 0;
    if (msg->LEN > 8 || msg->ID > (extended ? 0x1FFFFFFFu : 0x7FFu)) return PCAN_ERROR_ILLPARAMVAL;
    char line[48];
    int len = snprintf(line, sizeof line, extended ? "CAN %08X " : "CAN %03X ", msg->ID);
    for (int i = 0; i < msg->LEN; i++) len += snprintf(line + len, sizeof line - len, "%02X", msg->DATA[i]);
    line[len++] = '\n';
    uint32_t result = PCAN_ERROR_OK;
    pthread_mutex_lock(&txlock);
    for (int sent = 0; sent < len; ) {
        ssize_t n = send(sock, line + sent, (size_t)(len - sent), MSG_NOSIGNAL);
        if (n <= 0) { result = PCAN_ERROR_ILLHW; break; }
        sent += (int)n;
    }
    pthread_mutex_unlock(&txlock);
    return result;
}
