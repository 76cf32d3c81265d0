/*
 * Stand-in for the PC/SC card reader device (winscard.dll): a contactless reader such as the
 * "ACS ACR122U PICC Interface 0" with the cards put on it. Built as libwinscard.so, which Mono
 * loads for DllImport("winscard.dll") when it lies beside the assembly. It exports the functions
 * CardReaderLib's SCardStatic imports, with SCardStatic's signatures (handles 32-bit ints).
 *
 * Readers and cards come from the folder named by the environment variable WINSCARD_READERS:
 * one file per reader, the file name is the reader name. An empty file is a reader with no card;
 * otherwise the file is the card on it:
 *   first line   <TYPE> <UIDHEX>   TYPE: MIFARE1K, MIFARE4K or DESFIRE (any other: a card of a
 *                                  kind the library does not know, ATR 3B 80 80 01 01)
 *   MIFARE:      the blocks that follow, one a line, 32 hex digits; missing blocks are those of
 *                a new card (zeros, transport trailers FF*6 FF 07 80 69 FF*6, block 0 the UID)
 *   DESFIRE:     the lines that follow belong to desfire.c
 * Writes to the card go back into its file.
 */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/stat.h>

#define SCARD_S_SUCCESS             0x00000000
#define SCARD_E_INVALID_HANDLE      0x80100003
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER      0x80100009
#define SCARD_E_TIMEOUT             0x8010000A
#define SCARD_E_NO_SMARTCARD        0x8010000C
#define SCARD_F_COMM_ERROR          0x80100013
#define SCARD_E_READER_UNAVAILABLE  0x80100017
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_READERS          0x8010002E
#define SCARD_W_REMOVED_CARD        0x80100069

#define STATE_IGNORE   0x0001
#define STATE_CHANGED  0x0002
#define STATE_UNKNOWN  0x0004
#define STATE_EMPTY    0x0010
#define STATE_PRESENT  0x0020

#define MAX_READERS 32
#define MAX_HANDLES 256
#define NAME_LEN    256

enum { CARD_NONE, CARD_OTHER, CARD_1K, CARD_4K, CARD_DESFIRE };

typedef struct
{
    const char *szReader;
    void *pvUserData;
    uint32_t dwCurrentState;
    uint32_t dwEventState;
    uint32_t cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATE;

typedef struct { int32_t dwProtocol; int32_t cbPciLength; } SCARD_IO_REQUEST;

typedef struct { int type; unsigned char uid[10]; int uidlen; } card_info;

typedef struct
{
    int used;
    char reader[NAME_LEN];
    card_info card;
    unsigned char keys[256][6];
    unsigned char keyloaded[256];
    int authsector, authkey;
} card_handle;

void desfire_reset(void);
int desfire_transmit(const char *path, const unsigned char *cmd, int cmdlen, unsigned char *resp, int *resplen);

static const unsigned char ATR_1K[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
                                        0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };
static const unsigned char ATR_4K[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
                                        0x03, 0x06, 0x03, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x6A };
static const unsigned char ATR_DESFIRE[] = { 0x3B, 0x81, 0x80, 0x01, 0x80, 0x80 };
static const unsigned char ATR_OTHER[] = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
static const unsigned char TRANSPORT_TRAILER[16] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07,
                                                     0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static card_handle handles[MAX_HANDLES];
static int next_handle;
static int contexts[MAX_HANDLES];
static int next_context;

/* ---- readers and card files ---- */

static const char *readers_dir(void)
{
    const char *dir = getenv("WINSCARD_READERS");
    return dir ? dir : "";
}

static void reader_path(const char *name, char *path, size_t size)
{
    snprintf(path, size, "%s/%s", readers_dir(), name);
}

static int cmp_names(const void *a, const void *b)
{
    return strcmp((const char *)a, (const char *)b);
}

/* The plugged readers: the plain files of the folder, sorted by name. */
static int list_readers(char names[MAX_READERS][NAME_LEN])
{
    int n = 0;
    DIR *dir = opendir(readers_dir());
    struct dirent *e;
    if (!dir)
        return 0;
    while ((e = readdir(dir)) != NULL && n < MAX_READERS)
    {
        char path[1024];
        struct stat st;
        if (e->d_name[0] == '.' || strlen(e->d_name) >= NAME_LEN)
            continue;
        reader_path(e->d_name, path, sizeof path);
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode))
            continue;
        strcpy(names[n++], e->d_name);
    }
    closedir(dir);
    qsort(names, n, NAME_LEN, cmp_names);
    return n;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    c = tolower(c);
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

/* Reads up to max bytes of hex digits from text; returns the count. */
static int parse_hex(const char *text, unsigned char *out, int max)
{
    int n = 0, hi = -1;
    for (; *text && n < max; text++)
    {
        int v = hexval((unsigned char)*text);
        if (v < 0)
            continue;
        if (hi < 0)
            hi = v;
        else
        {
            out[n++] = (unsigned char)(hi << 4 | v);
            hi = -1;
        }
    }
    return n;
}

/* Reads the card header of a reader: -1 when the reader is gone, else 0 (type CARD_NONE: no card). */
static int read_card(const char *reader, card_info *card)
{
    char path[1024], line[512], type[64];
    FILE *f;
    memset(card, 0, sizeof *card);
    reader_path(reader, path, sizeof path);
    f = fopen(path, "r");
    if (!f)
        return -1;
    if (fgets(line, sizeof line, f) && sscanf(line, "%63s", type) == 1)
    {
        char *uid = strstr(line, type) + strlen(type);
        if (strcmp(type, "MIFARE1K") == 0) card->type = CARD_1K;
        else if (strcmp(type, "MIFARE4K") == 0) card->type = CARD_4K;
        else if (strcmp(type, "DESFIRE") == 0) card->type = CARD_DESFIRE;
        else card->type = CARD_OTHER;
        card->uidlen = parse_hex(uid, card->uid, sizeof card->uid);
    }
    fclose(f);
    return 0;
}

static const unsigned char *card_atr(int type, int *len)
{
    switch (type)
    {
        case CARD_1K: *len = sizeof ATR_1K; return ATR_1K;
        case CARD_4K: *len = sizeof ATR_4K; return ATR_4K;
        case CARD_DESFIRE: *len = sizeof ATR_DESFIRE; return ATR_DESFIRE;
        case CARD_OTHER: *len = sizeof ATR_OTHER; return ATR_OTHER;
    }
    *len = 0;
    return NULL;
}

/* ---- MIFARE Classic memory ---- */

static int mifare_blocks(int type) { return type == CARD_4K ? 256 : 64; }
static int sector_of(int block) { return block < 128 ? block / 4 : 32 + (block - 128) / 16; }
static int trailer_of(int block) { return block < 128 ? (block | 3) : (block | 15); }

/* The access condition C1 C2 C3 of a data block (as 0-7) from the access bytes of its trailer. */
static int access_of(const unsigned char mem[256][16], int block)
{
    const unsigned char *t = mem[trailer_of(block)];
    int group = block < 128 ? block % 4 : block % 16 / 5;
    return (t[7] >> (4 + group) & 1) << 2 | (t[8] >> group & 1) << 1 | (t[8] >> (4 + group) & 1);
}

/* A data block may be read (write 0) or written (write 1) with the key authenticated, 0x60 A, 0x61 B. */
static int block_access(const unsigned char mem[256][16], int block, int key, int write)
{
    int c = access_of(mem, block);
    if (trailer_of(block) == block || c == 0)
        return 1;
    if (!write)
        return c != 7 && (key == 0x61 || (c != 3 && c != 5));
    return key == 0x61 && (c == 3 || c == 4 || c == 6);
}

/* Loads all blocks of a MIFARE card file; blocks the file does not hold are those of a new card. */
static void mifare_load(const char *path, const card_info *card, unsigned char mem[256][16], char *header, size_t hsize)
{
    int n = mifare_blocks(card->type), b = 0;
    char line[512];
    FILE *f = fopen(path, "r");
    memset(mem, 0, 256 * 16);
    header[0] = 0;
    if (f)
    {
        if (fgets(header, (int)hsize, f))
            header[strcspn(header, "\r\n")] = 0;
        while (b < n && fgets(line, sizeof line, f))
        {
            if (parse_hex(line, mem[b], 16) == 16)
                b++;
        }
        fclose(f);
    }
    for (; b < n; b++)
    {
        if (trailer_of(b) == b)
            memcpy(mem[b], TRANSPORT_TRAILER, 16);
        else if (b == 0)
        {
            memcpy(mem[0], card->uid, card->uidlen);
            if (card->uidlen == 4)
                mem[0][4] = card->uid[0] ^ card->uid[1] ^ card->uid[2] ^ card->uid[3];
        }
    }
}

/* Writes the card file anew (header and every block) through a hidden file and a rename. */
static int mifare_save(const char *reader, const card_info *card, unsigned char mem[256][16], const char *header)
{
    char path[1024], tmp[1024];
    int b, i;
    FILE *f;
    reader_path(reader, path, sizeof path);
    snprintf(tmp, sizeof tmp, "%s/.%s.tmp", readers_dir(), reader);
    f = fopen(tmp, "w");
    if (!f)
        return -1;
    fprintf(f, "%s\n", header);
    for (b = 0; b < mifare_blocks(card->type); b++)
    {
        for (i = 0; i < 16; i++)
            fprintf(f, "%02X", mem[b][i]);
        fputc('\n', f);
    }
    fclose(f);
    return rename(tmp, path);
}

static void answer(unsigned char *resp, int *len, unsigned char sw1, unsigned char sw2)
{
    resp[(*len)++] = sw1;
    resp[(*len)++] = sw2;
}

/* The reader's pseudo-APDUs for MIFARE Classic: load key, authenticate, read and write a block
 * (data blocks as the access bits of their sector trailer allow the key authenticated). */
static void mifare_command(card_handle *h, const unsigned char *cmd, int len, unsigned char *resp, int *rlen)
{
    unsigned char mem[256][16];
    char header[512], path[1024];
    int nblocks = mifare_blocks(h->card.type);
    reader_path(h->reader, path, sizeof path);
    mifare_load(path, &h->card, mem, header, sizeof header);

    if (len >= 11 && cmd[1] == 0x82 && cmd[4] == 6)
    {
        memcpy(h->keys[cmd[3]], cmd + 5, 6);
        h->keyloaded[cmd[3]] = 1;
        answer(resp, rlen, 0x90, 0x00);
    }
    else if (len >= 10 && cmd[1] == 0x86 && cmd[7] < nblocks && (cmd[8] == 0x60 || cmd[8] == 0x61))
    {
        const unsigned char *trailer = mem[trailer_of(cmd[7])];
        const unsigned char *cardkey = cmd[8] == 0x60 ? trailer : trailer + 10;
        h->authsector = -1;
        if (h->keyloaded[cmd[9]] && memcmp(h->keys[cmd[9]], cardkey, 6) == 0)
        {
            h->authsector = sector_of(cmd[7]);
            h->authkey = cmd[8];
            answer(resp, rlen, 0x90, 0x00);
        }
        else
            answer(resp, rlen, 0x63, 0x00);
    }
    else if (len >= 5 && cmd[1] == 0xB0 && cmd[3] < nblocks)
    {
        if (h->authsector != sector_of(cmd[3]) || !block_access(mem, cmd[3], h->authkey, 0))
        {
            answer(resp, rlen, 0x63, 0x00);
            return;
        }
        memcpy(resp, mem[cmd[3]], 16);
        if (trailer_of(cmd[3]) == cmd[3])
            memset(resp, 0, 6); /* key A is never read back */
        *rlen = 16;
        answer(resp, rlen, 0x90, 0x00);
    }
    else if (len >= 21 && cmd[1] == 0xD6 && cmd[3] < nblocks && cmd[4] == 16)
    {
        /* block 0 holds the manufacturer data and cannot be written */
        if (h->authsector != sector_of(cmd[3]) || cmd[3] == 0 || !block_access(mem, cmd[3], h->authkey, 1))
        {
            answer(resp, rlen, 0x63, 0x00);
            return;
        }
        memcpy(mem[cmd[3]], cmd + 5, 16);
        if (mifare_save(h->reader, &h->card, mem, header) != 0)
            answer(resp, rlen, 0x63, 0x00);
        else
            answer(resp, rlen, 0x90, 0x00);
    }
    else
        answer(resp, rlen, 0x6A, 0x81);
}

/* ---- context and card handles ---- */

static card_handle *get_handle(int32_t hCard)
{
    int i = hCard - 0x10000;
    if (i < 0 || i >= MAX_HANDLES || !handles[i].used)
        return NULL;
    return &handles[i];
}

int32_t SCardEstablishContext(int32_t dwScope, int32_t pvReserved1, int32_t pvReserved2, int32_t *phContext)
{
    pthread_mutex_lock(&lock);
    next_context = next_context % MAX_HANDLES + 1;
    contexts[next_context - 1] = 1;
    *phContext = 0x1000 + next_context;
    pthread_mutex_unlock(&lock);
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(int32_t hContext)
{
    int i = hContext - 0x1001;
    if (i < 0 || i >= MAX_HANDLES || !contexts[i])
        return SCARD_E_INVALID_HANDLE;
    contexts[i] = 0;
    return SCARD_S_SUCCESS;
}

int32_t SCardListReadersA(int32_t hContext, const char *mszGroups, char *mszReaders, int32_t *pcchReaders)
{
    char names[MAX_READERS][NAME_LEN];
    int n = list_readers(names), size = 1, i;
    if (n == 0)
        return SCARD_E_NO_READERS;
    for (i = 0; i < n; i++)
        size += (int)strlen(names[i]) + 1;
    if (mszReaders && *pcchReaders < size)
    {
        *pcchReaders = size;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    *pcchReaders = size;
    if (mszReaders)
    {
        char *p = mszReaders;
        for (i = 0; i < n; i++)
        {
            strcpy(p, names[i]);
            p += strlen(names[i]) + 1;
        }
        *p = 0;
    }
    return SCARD_S_SUCCESS;
}

int32_t SCardListReaderGroupsA(int32_t hContext, char **mszGroups, int32_t *pcchGroups)
{
    /* the buffer is handed to the caller, who frees it */
    static const char group[] = "SCard$DefaultReaders";
    *mszGroups = malloc(sizeof group + 1);
    memcpy(*mszGroups, group, sizeof group);
    (*mszGroups)[sizeof group] = 0;
    *pcchGroups = sizeof group + 1;
    return SCARD_S_SUCCESS;
}

/* The state of one entry now: 0, or SCARD_E_NO_READERS when its reader is gone. */
static uint32_t reader_state(SCARD_READERSTATE *rs, uint32_t *event, unsigned char *atr, uint32_t *atrlen)
{
    if (strcasecmp(rs->szReader, "\\\\?PnP?\\Notification") == 0)
    {
        char names[MAX_READERS][NAME_LEN];
        uint32_t count = (uint32_t)list_readers(names);
        *event = count << 16;
        if ((rs->dwCurrentState >> 16) != count)
            *event |= STATE_CHANGED;
        *atrlen = 0;
        return SCARD_S_SUCCESS;
    }
    card_info card;
    int len;
    const unsigned char *a;
    if (read_card(rs->szReader, &card) != 0)
        return SCARD_E_NO_READERS;
    a = card_atr(card.type, &len);
    *event = card.type == CARD_NONE ? STATE_EMPTY : STATE_PRESENT;
    if ((rs->dwCurrentState & (STATE_EMPTY | STATE_PRESENT)) != *event)
        *event |= STATE_CHANGED;
    *atrlen = (uint32_t)len;
    if (len)
        memcpy(atr, a, len);
    return SCARD_S_SUCCESS;
}

uint32_t SCardGetStatusChangeA(int32_t hContext, int32_t dwTimeout, SCARD_READERSTATE *rgReaderStates, uint32_t cReaders)
{
    uint32_t waited = 0, i;
    for (;;)
    {
        uint32_t event[MAX_READERS], atrlen[MAX_READERS];
        unsigned char atr[MAX_READERS][36];
        int changed = 0;
        for (i = 0; i < cReaders && i < MAX_READERS; i++)
        {
            SCARD_READERSTATE *rs = &rgReaderStates[i];
            if (rs->dwCurrentState & STATE_IGNORE)
            {
                event[i] = STATE_IGNORE;
                atrlen[i] = 0;
                continue;
            }
            if (reader_state(rs, &event[i], atr[i], &atrlen[i]) != SCARD_S_SUCCESS)
            {
                rs->dwEventState = STATE_UNKNOWN | STATE_CHANGED;
                rs->cbAtr = 0;
                return SCARD_E_NO_READERS;
            }
            if (event[i] & STATE_CHANGED)
                changed = 1;
        }
        if (changed)
        {
            for (i = 0; i < cReaders && i < MAX_READERS; i++)
            {
                rgReaderStates[i].dwEventState = event[i];
                rgReaderStates[i].cbAtr = atrlen[i];
                memset(rgReaderStates[i].rgbAtr, 0, 36);
                memcpy(rgReaderStates[i].rgbAtr, atr[i], atrlen[i]);
            }
            return SCARD_S_SUCCESS;
        }
        /* nothing changed within the timeout (-1: INFINITE): the states stay as they came in */
        if (dwTimeout != -1 && waited >= (uint32_t)dwTimeout)
            return SCARD_E_TIMEOUT;
        usleep(20000);
        waited += 20;
    }
}

int32_t SCardConnectA(int32_t hContext, const char *szReader, int32_t dwShareMode, int32_t dwPreferredProtocols,
                      int32_t *phCard, int32_t *pdwActiveProtocol)
{
    card_info card;
    int i;
    if (read_card(szReader, &card) != 0)
        return SCARD_E_UNKNOWN_READER;
    if (card.type == CARD_NONE)
        return SCARD_E_NO_SMARTCARD;
    pthread_mutex_lock(&lock);
    /* a free handle, or else the oldest one */
    for (i = 0; i < MAX_HANDLES && handles[(next_handle + i) % MAX_HANDLES].used; i++)
        ;
    next_handle = (next_handle + (i < MAX_HANDLES ? i : 0)) % MAX_HANDLES;
    card_handle *h = &handles[next_handle];
    memset(h, 0, sizeof *h);
    h->used = 1;
    snprintf(h->reader, sizeof h->reader, "%s", szReader);
    h->card = card;
    h->authsector = -1;
    *phCard = 0x10000 + next_handle;
    next_handle = (next_handle + 1) % MAX_HANDLES;
    if (card.type == CARD_DESFIRE)
        desfire_reset();
    pthread_mutex_unlock(&lock);
    *pdwActiveProtocol = 2; /* T=1 */
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(int32_t hCard, int32_t dwDisposition)
{
    card_handle *h = get_handle(hCard);
    if (!h)
        return SCARD_E_INVALID_HANDLE;
    h->used = 0;
    return SCARD_S_SUCCESS;
}

/* The handle's card is still on its reader: 0, else the error code. */
static int32_t check_card(card_handle *h)
{
    card_info card;
    if (read_card(h->reader, &card) != 0)
        return SCARD_E_READER_UNAVAILABLE;
    if (card.type != h->card.type || card.uidlen != h->card.uidlen || memcmp(card.uid, h->card.uid, card.uidlen) != 0)
        return SCARD_W_REMOVED_CARD;
    return SCARD_S_SUCCESS;
}

int32_t SCardBeginTransaction(int32_t hCard)
{
    card_handle *h = get_handle(hCard);
    return h ? check_card(h) : SCARD_E_INVALID_HANDLE;
}

int32_t SCardEndTransaction(int32_t hCard, int32_t dwDisposition)
{
    return get_handle(hCard) ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

int32_t SCardState(int32_t hCard, uint32_t *pdwState, uint32_t *pdwProtocol, unsigned char *pbAtr, uint32_t *pcbAtrLen)
{
    card_handle *h = get_handle(hCard);
    int32_t rc;
    int len;
    const unsigned char *atr;
    if (!h)
        return SCARD_E_INVALID_HANDLE;
    if ((rc = check_card(h)) != SCARD_S_SUCCESS)
        return rc;
    atr = card_atr(h->card.type, &len);
    if (*pcbAtrLen < (uint32_t)len)
        return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(pbAtr, atr, len);
    *pcbAtrLen = len;
    *pdwState = 6; /* SCARD_SPECIFIC */
    *pdwProtocol = 2;
    return SCARD_S_SUCCESS;
}

int32_t SCardStatusA(int32_t hCard, char *szReaderName, int32_t *pcchReaderLen, int32_t *pdwState,
                     int32_t *pdwProtocol, unsigned char *pbAtr, int32_t *pcbAtrLen)
{
    card_handle *h = get_handle(hCard);
    uint32_t state, protocol, atrlen;
    int32_t rc, need;
    if (!h)
        return SCARD_E_INVALID_HANDLE;
    atrlen = (uint32_t)*pcbAtrLen;
    if ((rc = SCardState(hCard, &state, &protocol, pbAtr, &atrlen)) != SCARD_S_SUCCESS)
        return rc;
    need = (int32_t)strlen(h->reader) + 2;
    if (szReaderName && *pcchReaderLen >= need)
    {
        strcpy(szReaderName, h->reader);
        szReaderName[need - 1] = 0;
    }
    *pcchReaderLen = need;
    *pdwState = (int32_t)state;
    *pdwProtocol = (int32_t)protocol;
    *pcbAtrLen = (int32_t)atrlen;
    return SCARD_S_SUCCESS;
}

int32_t SCardTransmit(int32_t hCard, SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer, int32_t cbSendLength,
                      SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer, int32_t *pcbRecvLength)
{
    unsigned char resp[4096];
    int rlen = 0;
    int32_t rc;
    card_handle *h;
    pthread_mutex_lock(&lock);
    h = get_handle(hCard);
    if (!h)
        rc = SCARD_E_INVALID_HANDLE;
    else if ((rc = check_card(h)) != SCARD_S_SUCCESS)
        ;
    else if (cbSendLength >= 5 && pbSendBuffer[0] == 0xFF && pbSendBuffer[1] == 0xCA)
    {
        /* get data: the UID */
        memcpy(resp, h->card.uid, h->card.uidlen);
        rlen = h->card.uidlen;
        answer(resp, &rlen, 0x90, 0x00);
    }
    else if (h->card.type == CARD_DESFIRE)
    {
        char path[1024];
        rlen = sizeof resp;
        reader_path(h->reader, path, sizeof path);
        if (desfire_transmit(path, pbSendBuffer, cbSendLength, resp, &rlen) != 0)
            rc = SCARD_F_COMM_ERROR;
    }
    else if ((h->card.type == CARD_1K || h->card.type == CARD_4K) && cbSendLength >= 5 && pbSendBuffer[0] == 0xFF)
        mifare_command(h, pbSendBuffer, cbSendLength, resp, &rlen);
    else
        answer(resp, &rlen, 0x6A, 0x81);
    pthread_mutex_unlock(&lock);
    if (rc != SCARD_S_SUCCESS)
        return rc;
    if (rlen > *pcbRecvLength)
        return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(pbRecvBuffer, resp, rlen);
    *pcbRecvLength = rlen;
    return SCARD_S_SUCCESS;
}

int32_t SCardControl(int32_t hCard, uint32_t dwControlCode, const unsigned char *pbSendBuffer, int32_t cbSendLength,
                     unsigned char *pbRecvBuffer, int32_t cbRecvLength, int32_t *lpBytesReturned)
{
    /* the reader offers no escape commands */
    return get_handle(hCard) ? SCARD_E_UNSUPPORTED_FEATURE : SCARD_E_INVALID_HANDLE;
}

int32_t SCardGetAttrib(intptr_t hCard, uint32_t dwAttrId, unsigned char *pbAttr, intptr_t *pcbAttrLen)
{
    card_handle *h = get_handle((int32_t)hCard);
    char value[NAME_LEN];
    intptr_t len;
    if (!h)
        return SCARD_E_INVALID_HANDLE;
    if (dwAttrId == 0x7FFF0003)             /* SCARD_ATTR_DEVICE_FRIENDLY_NAME_A */
        snprintf(value, sizeof value, "%s", h->reader);
    else if (dwAttrId == 0x00010100)        /* SCARD_ATTR_VENDOR_NAME: first word of the name */
        snprintf(value, sizeof value, "%.*s", (int)strcspn(h->reader, " "), h->reader);
    else if (dwAttrId == 0x00010103)        /* SCARD_ATTR_VENDOR_IFD_SERIAL_NO: the name's letters and digits */
    {
        int n = 0;
        for (const char *c = h->reader; *c; c++)
            if (isalnum((unsigned char)*c))
                value[n++] = *c;
        value[n] = 0;
    }
    else
        return SCARD_E_UNSUPPORTED_FEATURE;
    len = (intptr_t)strlen(value) + 1;
    if (pbAttr && *pcbAttrLen < len)
        return SCARD_E_INSUFFICIENT_BUFFER;
    if (pbAttr)
        memcpy(pbAttr, value, len);
    *pcbAttrLen = len;
    return SCARD_S_SUCCESS;
}
