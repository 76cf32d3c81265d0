/*
 * Stand-in for a MIFARE DESFire EV2 card (4 kB) on the stand-in PC/SC reader: winscard.c calls
 * desfire_reset on SCardConnect and desfire_transmit for every SCardTransmit to a DESFire card
 * (all but FF CA). It answers as the card does, in both framings: native (INS data -> status data)
 * and ISO wrapped (90 INS 00 00 [Lc data] 00 -> data 91 status); a longer answer or a longer
 * write goes on in AF frames. PICC and applications with their keys and key settings, standard,
 * backup, value and record files, transactions (commit/abort), legacy DES/2K3DES authentication,
 * ChangeKey, ChangeKeySettings and SetConfiguration option 00 (DES from libcrypto). Files are read
 * and written, and their settings changed, in plain communication mode (no MAC, no encipherment).
 *
 * The card's state follows the header line of its card file, one entity a line, bytes in hex:
 *   picc KS NK CONF                 PICC master key settings, key count, configuration byte
 *                                   (SetConfiguration option 00; bit 0: FormatPICC disabled)
 *   app AID KS NK FID NAME          AID as sent (LSB first); ISO FID and DF name, or -
 *   key AID NO KEY                  the 16 key bytes (AID 000000: the PICC master key)
 *   file AID NO TYPE COMM ACCESS SIZE MAXREC NREC LOWER UPPER VALUE LCFLAG LCVALUE MVALUE TDEBIT
 *        TLC PEND DATA MIRROR       TYPE 0 standard, 1 backup, 2 value, 3 linear, 4 cyclic record;
 *                                   the numbers in decimal; MVALUE, PEND and MIRROR the changes
 *                                   not yet committed (PEND 2: a record file cleared); DATA,
 *                                   MIRROR hex or -
 * A card file with the header only is a new card: key settings 0F, one DES key, all zero.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <openssl/des.h>
#include <openssl/rand.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_APPS    28
#define MAX_FILES   32
#define MEMORY      4096
#define FRAME       59

enum
{
    ST_OK = 0x00, ST_OUT_OF_MEMORY = 0x0E, ST_ILLEGAL_COMMAND = 0x1C, ST_INTEGRITY = 0x1E,
    ST_NO_SUCH_KEY = 0x40, ST_LENGTH = 0x7E, ST_PERMISSION = 0x9D, ST_PARAMETER = 0x9E,
    ST_APP_NOT_FOUND = 0xA0, ST_AUTHENTICATION = 0xAE, ST_MORE = 0xAF, ST_BOUNDARY = 0xBE,
    ST_COUNT = 0xCE, ST_DUPLICATE = 0xDE, ST_FILE_NOT_FOUND = 0xF0
};
enum { F_STD, F_BACKUP, F_VALUE, F_LINEAR, F_CYCLIC };
enum { P_NONE, P_OUT, P_WRITE, P_AUTH };
enum { R_READ = 1, R_WRITE = 2, R_RW = 4 };

typedef struct
{
    int used, type, comm, access, size, maxrec, nrec;
    int lower, upper, value, lcflag, lcvalue, mvalue, tdebit, tlc, pend;
    unsigned char *data, *mirror;
} dfile;

typedef struct
{
    int used, ks, nk, hasfid, namelen;
    unsigned char aid[3], fid[2], name[16], keys[14][16];
    dfile files[MAX_FILES];
} dapp;

static dapp apps[MAX_APPS + 1];  /* [0]: the PICC level */
static char header[512];
static int config;
static unsigned char uid[7];
static int dirty;

/* The session: what the card keeps between two commands until it is reset. */
static struct
{
    char path[1024];
    int fresh, app, authkey;
    unsigned char sel[3], skey[16];
    int pending, akey, wins, wfile, woff, wlen;
    unsigned char rnd[8];
    unsigned char ans[8192], win[8192];
    int winlen;
    int anslen, frames[256], nframes, frame;
} S = { .fresh = 1, .authkey = -1 };

/* ---- helpers ---- */

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static int unhex(const char *s, unsigned char *out, int max)
{
    int n = 0;
    if (!s || strcmp(s, "-") == 0)
        return 0;
    while (n < max && hexval(s[0]) >= 0 && hexval(s[1]) >= 0)
    {
        out[n++] = (unsigned char)(hexval(s[0]) << 4 | hexval(s[1]));
        s += 2;
    }
    return n;
}

static void puthex(FILE *f, const unsigned char *p, int n)
{
    int i;
    if (n <= 0)
        fputs(" -", f);
    else
    {
        fputc(' ', f);
        for (i = 0; i < n; i++)
            fprintf(f, "%02X", p[i]);
    }
}

static int le24(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16; }
static int le32(const unsigned char *p) { return (int)((unsigned)p[0] | (unsigned)p[1] << 8 | (unsigned)p[2] << 16 | (unsigned)p[3] << 24); }

static void put(const void *p, int n)
{
    memcpy(S.ans + S.anslen, p, n);
    S.anslen += n;
}

static void put_le(int v, int n)
{
    int i;
    for (i = 0; i < n; i++)
        S.ans[S.anslen++] = (unsigned char)(v >> (8 * i));
}

/* ends an answer frame here */
static void cut(void) { S.frames[S.nframes++] = S.anslen; }

/* ISO 14443-3 CRC_A, as the card checks it in ChangeKey */
static unsigned crc_a(const unsigned char *p, int n)
{
    unsigned crc = 0x6363;
    int i, b;
    for (i = 0; i < n; i++)
    {
        crc ^= p[i];
        for (b = 0; b < 8; b++)
            crc = (crc & 1) ? (crc >> 1) ^ 0x8408 : crc >> 1;
    }
    return crc;
}

/* DES with a 16-byte key: 2K3DES, which is single DES when both halves are the same */
static void des(const unsigned char key[16], const unsigned char in[8], unsigned char out[8], int enc)
{
    DES_cblock k1, k2;
    DES_key_schedule s1, s2;
    memcpy(k1, key, 8);
    memcpy(k2, key + 8, 8);
    DES_set_key_unchecked(&k1, &s1);
    DES_set_key_unchecked(&k2, &s2);
    DES_ecb3_encrypt((const_DES_cblock *)in, (DES_cblock *)out, &s1, &s2, &s1, enc ? DES_ENCRYPT : DES_DECRYPT);
}

static void rotate(unsigned char *out, const unsigned char *in, int n)
{
    memcpy(out, in + 1, n - 1);
    out[n - 1] = in[0];
}

/* ---- the card file ---- */

static void free_file(dfile *f)
{
    free(f->data);
    free(f->mirror);
    memset(f, 0, sizeof *f);
}

static int data_size(const dfile *f) { return f->type == F_VALUE ? 0 : f->type >= F_LINEAR ? f->size * f->maxrec : f->size; }
static int mirror_size(const dfile *f) { return f->type == F_BACKUP || f->type >= F_LINEAR ? f->size : 0; }

static dapp *find_app(const unsigned char *aid)
{
    int i;
    if (!aid[0] && !aid[1] && !aid[2])
        return &apps[0];
    for (i = 1; i <= MAX_APPS; i++)
        if (apps[i].used && memcmp(apps[i].aid, aid, 3) == 0)
            return &apps[i];
    return NULL;
}

static void load(const char *path)
{
    FILE *f = fopen(path, "r");
    char *line = NULL, *t[24];
    size_t cap = 0;
    int i, j, n;
    unsigned char aid[3];
    for (i = 0; i <= MAX_APPS; i++)
        for (j = 0; j < MAX_FILES; j++)
            free_file(&apps[i].files[j]);
    memset(apps, 0, sizeof apps);
    memset(uid, 0, sizeof uid);
    header[0] = 0;
    config = 0;
    apps[0].used = 1;
    apps[0].ks = 0x0F;
    apps[0].nk = 0x01;
    if (!f)
        return;
    if (getline(&line, &cap, f) > 0)
    {
        line[strcspn(line, "\r\n")] = 0;
        snprintf(header, sizeof header, "%s", line);
        unhex(strchr(header, ' ') ? strchr(header, ' ') + 1 : "", uid, 7);
    }
    while (getline(&line, &cap, f) > 0)
    {
        dapp *a;
        for (n = 0, t[0] = strtok(line, " \t\r\n"); t[n] && n < 23; t[++n] = strtok(NULL, " \t\r\n"))
            ;
        if (n < 3)
            continue;
        if (strcmp(t[0], "picc") == 0)
        {
            apps[0].ks = (int)strtol(t[1], NULL, 16);
            apps[0].nk = (int)strtol(t[2], NULL, 16);
            config = n > 3 ? (int)strtol(t[3], NULL, 16) : 0;
            continue;
        }
        if (unhex(t[1], aid, 3) != 3)
            continue;
        if (strcmp(t[0], "app") == 0 && n >= 6)
        {
            for (i = 1; i <= MAX_APPS && apps[i].used; i++)
                ;
            if (i > MAX_APPS)
                continue;
            a = &apps[i];
            a->used = 1;
            memcpy(a->aid, aid, 3);
            a->ks = (int)strtol(t[2], NULL, 16);
            a->nk = (int)strtol(t[3], NULL, 16);
            a->hasfid = unhex(t[4], a->fid, 2) == 2;
            a->namelen = unhex(t[5], a->name, 16);
        }
        else if ((a = find_app(aid)) == NULL)
            continue;
        else if (strcmp(t[0], "key") == 0 && n >= 4)
            unhex(t[3], a->keys[atoi(t[2]) % 14], 16);
        else if (strcmp(t[0], "file") == 0 && n >= 20)
        {
            dfile *df = &a->files[atoi(t[2]) % MAX_FILES];
            int *v[] = { &df->type, &df->comm, &df->access, &df->size, &df->maxrec, &df->nrec, &df->lower, &df->upper,
                         &df->value, &df->lcflag, &df->lcvalue, &df->mvalue, &df->tdebit, &df->tlc, &df->pend };
            free_file(df);
            df->used = 1;
            for (i = 0; i < 15; i++)
                *v[i] = (int)strtol(t[3 + i], NULL, i < 3 ? 16 : 10);
            df->data = calloc(1, data_size(df) + 1);
            df->mirror = calloc(1, mirror_size(df) + 1);
            unhex(t[18], df->data, data_size(df));
            unhex(t[19], df->mirror, mirror_size(df));
        }
    }
    free(line);
    fclose(f);
}

/* writes the card file anew, swapped in whole so the reader never sees half a card */
static void save(const char *path)
{
    char tmp[1100];
    const char *slash = strrchr(path, '/');
    FILE *f;
    int i, j, k;
    snprintf(tmp, sizeof tmp, "%.*s.%s.tmp", slash ? (int)(slash - path + 1) : 0, path, slash ? slash + 1 : path);
    if ((f = fopen(tmp, "w")) == NULL)
        return;
    fprintf(f, "%s\npicc %02X %02X %02X\n", header, apps[0].ks, apps[0].nk, config);
    for (i = 0; i <= MAX_APPS; i++)
    {
        dapp *a = &apps[i];
        if (!a->used)
            continue;
        if (i > 0)
        {
            fprintf(f, "app %02X%02X%02X %02X %02X", a->aid[0], a->aid[1], a->aid[2], a->ks, a->nk);
            puthex(f, a->fid, a->hasfid ? 2 : 0);
            puthex(f, a->name, a->namelen);
            fputc('\n', f);
        }
        for (k = 0; k < (a->nk & 15); k++)
        {
            fprintf(f, "key %02X%02X%02X %d", a->aid[0], a->aid[1], a->aid[2], k);
            puthex(f, a->keys[k], 16);
            fputc('\n', f);
        }
        for (j = 0; j < MAX_FILES; j++)
        {
            dfile *d = &a->files[j];
            if (!d->used)
                continue;
            fprintf(f, "file %02X%02X%02X %d %X %X %04X %d %d %d %d %d %d %d %d %d %d %d %d", a->aid[0], a->aid[1], a->aid[2],
                    j, d->type, d->comm, d->access, d->size, d->maxrec, d->nrec, d->lower, d->upper, d->value,
                    d->lcflag, d->lcvalue, d->mvalue, d->tdebit, d->tlc, d->pend);
            puthex(f, d->data, data_size(d));
            puthex(f, d->mirror, mirror_size(d));
            fputc('\n', f);
        }
    }
    fclose(f);
    rename(tmp, path);
}

/* ---- rules ---- */

/* drops the changes of the application not yet committed */
static void abort_transaction(dapp *a)
{
    int j;
    for (j = 0; j < MAX_FILES; j++)
    {
        dfile *f = &a->files[j];
        if (!f->used || !(f->pend || f->tdebit || f->tlc || f->mvalue != f->value))
            continue;
        if (f->type == F_BACKUP)
            memcpy(f->mirror, f->data, f->size);
        f->mvalue = f->value;
        f->pend = f->tdebit = f->tlc = 0;
        dirty = 1;
    }
}

static void commit_transaction(dapp *a)
{
    int j;
    for (j = 0; j < MAX_FILES; j++)
    {
        dfile *f = &a->files[j];
        if (!f->used)
            continue;
        if (f->type == F_BACKUP && f->pend)
            memcpy(f->data, f->mirror, f->size);
        else if (f->type == F_VALUE)
        {
            if (f->tdebit)
                f->lcvalue = f->tdebit;
            else if (f->tlc)
                f->lcvalue = 0;
            f->value = f->mvalue;
        }
        else if (f->type >= F_LINEAR && f->pend == 2) /* ClearRecordFile */
            f->nrec = 0;
        else if (f->type >= F_LINEAR && f->pend)
        {
            if (f->type == F_CYCLIC && f->nrec == f->maxrec - 1)
                memmove(f->data, f->data + f->size, f->size * --f->nrec);
            memcpy(f->data + f->size * f->nrec++, f->mirror, f->size);
        }
        f->pend = f->tdebit = f->tlc = 0;
        dirty = 1;
    }
}

static int used_memory(void)
{
    int i, j, used = 0;
    for (i = 1; i <= MAX_APPS; i++)
    {
        if (!apps[i].used)
            continue;
        used += 32;
        for (j = 0; j < MAX_FILES; j++)
        {
            dfile *f = &apps[i].files[j];
            if (f->used)
                used += (f->type == F_VALUE ? 32 : (data_size(f) + 31) / 32 * 32) * (f->type == F_BACKUP ? 2 : 1);
        }
    }
    return used;
}

/* the current authentication passes one of the wanted access rights (E: free, F: never) */
static int access_ok(const dfile *f, int want)
{
    int right[3] = { (f->access >> 12) & 15, (f->access >> 8) & 15, (f->access >> 4) & 15 }, i, keyed = 0;
    for (i = 0; i < 3; i++)
        if (want & (1 << i))
        {
            if (right[i] == 0xE || (right[i] != 0xF && S.authkey == right[i]))
                return ST_OK;
            keyed |= right[i] != 0xF;
        }
    return keyed ? ST_AUTHENTICATION : ST_PERMISSION;
}

/* a key settings bit that frees the command, else the master key authentication it needs */
static int master_ok(const dapp *a, int bit)
{
    return (a->ks & bit) || S.authkey == 0 ? ST_OK : ST_AUTHENTICATION;
}

/* answers the rest of a record or data file read from offset, length 0 = up to the end */
static int read_out(const unsigned char *p, int total, int off, int len)
{
    if (len == 0)
        len = total - off;
    if (off < 0 || len <= 0 || off + len > total)
        return ST_BOUNDARY;
    put(p + off, len);
    return ST_OK;
}

/* ---- commands ---- */

static int authenticate(const unsigned char *d, int n)
{
    dapp *a = &apps[S.app];
    unsigned char c[8];
    S.authkey = -1;
    if (n != 1)
        return ST_LENGTH;
    if (d[0] >= (a->nk & 15))
        return ST_NO_SUCH_KEY;
    S.akey = d[0];
    RAND_bytes(S.rnd, 8);
    des(a->keys[d[0]], S.rnd, c, 1);
    put(c, 8);
    S.pending = P_AUTH;
    return ST_MORE;
}

/* the reader's answer: ek(RndA) and RndB rotated, checked as the card does */
static int authenticate_more(const unsigned char *d, int n)
{
    const unsigned char *key = apps[S.app].keys[S.akey];
    unsigned char p[16], rot[8], c[8];
    int i;
    if (n != 16)
        return ST_LENGTH;
    /* legacy: the reader deciphers what it sends, so the card enciphers to read it */
    des(key, d, p, 1);
    des(key, d + 8, p + 8, 1);
    for (i = 0; i < 8; i++)
        p[8 + i] ^= d[i];
    rotate(rot, S.rnd, 8);
    if (memcmp(p + 8, rot, 8) != 0)
        return ST_AUTHENTICATION;
    S.authkey = S.akey;
    memcpy(S.skey, p, 4);
    memcpy(S.skey + 4, S.rnd, 4);
    if (memcmp(key, key + 8, 8) != 0)
    {
        memcpy(S.skey + 8, p + 4, 4);
        memcpy(S.skey + 12, S.rnd + 4, 4);
    }
    else
        memcpy(S.skey + 8, S.skey, 8);
    rotate(rot, p, 8);
    des(key, rot, c, 1);
    put(c, 8);
    return ST_OK;
}

/* the reader deciphers in CBC send mode; the card enciphers each block and XORs the one before */
static void unwrap(const unsigned char *d, unsigned char *p, int n)
{
    int i, j;
    for (i = 0; i < n; i += 8)
    {
        des(S.skey, d + i, p + i, 1);
        for (j = 0; i > 0 && j < 8; j++)
            p[i + j] ^= d[i - 8 + j];
    }
}

/* 54 and 5C option 00: one byte and its CRC, enciphered in 8 bytes */
static int unwrap_byte(const unsigned char *d, int n, int *out)
{
    unsigned char p[8];
    if (n != 8)
        return ST_LENGTH;
    unwrap(d, p, 8);
    if (crc_a(p, 1) != (unsigned)(p[1] | p[2] << 8))
        return ST_INTEGRITY;
    *out = p[0];
    dirty = 1;
    return ST_OK;
}

static int change_key(const unsigned char *d, int n)
{
    dapp *a = &apps[S.app];
    unsigned char p[24], key[16];
    int no, ck = a->ks >> 4, i;
    if (S.authkey < 0)
        return ST_AUTHENTICATION;
    if (n != 25)
        return ST_LENGTH;
    no = d[0] & 0x3F;
    if (no >= (a->nk & 15))
        return ST_NO_SUCH_KEY;
    if (no == 0 || S.app == 0)
    {
        if (!(a->ks & 1))
            return ST_PERMISSION;
        if (S.authkey != 0)
            return ST_AUTHENTICATION;
    }
    else if (ck == 0xF)
        return ST_PERMISSION;
    else if (S.authkey != (ck == 0xE ? no : ck))
        return ST_AUTHENTICATION;
    unwrap(d + 1, p, 24);
    if (crc_a(p, 16) != (unsigned)(p[16] | p[17] << 8))
        return ST_INTEGRITY;
    for (i = 0; i < 16; i++)
        key[i] = no == S.authkey ? p[i] : p[i] ^ a->keys[no][i];
    if (no != S.authkey && crc_a(key, 16) != (unsigned)(p[18] | p[19] << 8))
        return ST_INTEGRITY;
    memcpy(a->keys[no], key, 16);
    dirty = 1;
    if (no == S.authkey)
        S.authkey = -1;
    return ST_OK;
}

static int create_application(const unsigned char *d, int n)
{
    dapp *a;
    int i, nk;
    if (S.app != 0)
        return ST_PERMISSION;
    if (n < 5)
        return ST_LENGTH;
    if (master_ok(&apps[0], 4) != ST_OK)
        return ST_AUTHENTICATION;
    nk = d[4];
    if ((nk & 0x20) ? (n < 7 || n > 23) : n != 5)
        return ST_LENGTH;
    if ((nk & 15) < 1 || (nk & 15) > 14 || (nk & 0xC0) == 0xC0 || find_app(d) == &apps[0])
        return ST_PARAMETER;
    if (find_app(d))
        return ST_DUPLICATE;
    for (i = 1; i <= MAX_APPS; i++)
        if (apps[i].used && (nk & 0x20) && apps[i].hasfid
            && (memcmp(apps[i].fid, d + 5, 2) == 0 || (n > 7 && apps[i].namelen == n - 7 && memcmp(apps[i].name, d + 7, n - 7) == 0)))
            return ST_DUPLICATE;
    for (i = 1; i <= MAX_APPS && apps[i].used; i++)
        ;
    if (i > MAX_APPS)
        return ST_COUNT;
    if (used_memory() + 32 > MEMORY)
        return ST_OUT_OF_MEMORY;
    a = &apps[i];
    memset(a, 0, sizeof *a);
    a->used = 1;
    memcpy(a->aid, d, 3);
    a->ks = d[3];
    a->nk = nk;
    if (nk & 0x20)
    {
        a->hasfid = 1;
        memcpy(a->fid, d + 5, 2);
        a->namelen = n - 7;
        memcpy(a->name, d + 7, n - 7);
    }
    dirty = 1;
    return ST_OK;
}

static int delete_application(const unsigned char *d, int n)
{
    dapp *a;
    int j;
    if (n != 3)
        return ST_LENGTH;
    if ((a = find_app(d)) == NULL || a == &apps[0])
        return a ? ST_PARAMETER : ST_APP_NOT_FOUND;
    if (S.authkey != 0 || (S.app != 0 && &apps[S.app] != a))
        return ST_AUTHENTICATION;
    for (j = 0; j < MAX_FILES; j++)
        free_file(&a->files[j]);
    a->used = 0;
    if (&apps[S.app] == a)
    {
        S.app = 0;
        memset(S.sel, 0, 3);
        S.authkey = -1;
    }
    dirty = 1;
    return ST_OK;
}

static int create_file(int ins, const unsigned char *d, int n)
{
    dapp *a = &apps[S.app];
    dfile *f;
    int iso = 0, need;
    int want = ins == 0xCC ? 17 : ins == 0xC0 || ins == 0xC1 ? 10 : 7;
    if (S.app == 0)
        return ST_PERMISSION;
    if (a->hasfid && ins != 0xCC && n == want + 2)
        iso = 2; /* the optional ISO file ID after the file number */
    if (n != want + iso)
        return ST_LENGTH;
    if (master_ok(a, 4) != ST_OK)
        return ST_AUTHENTICATION;
    if (d[0] >= MAX_FILES || d[1 + iso] > 3)
        return ST_PARAMETER;
    if (a->files[d[0]].used)
        return ST_DUPLICATE;
    f = &a->files[d[0]];
    memset(f, 0, sizeof *f);
    f->comm = d[1 + iso];
    f->access = d[2 + iso] | d[3 + iso] << 8;
    d += 4 + iso;
    if (ins == 0xCC)
    {
        f->type = F_VALUE;
        f->lower = le32(d);
        f->upper = le32(d + 4);
        f->value = f->mvalue = le32(d + 8);
        f->lcflag = d[12];
        if (f->lower > f->upper || f->value < f->lower || f->value > f->upper)
            return ST_BOUNDARY;
    }
    else
    {
        f->type = ins == 0xCD ? F_STD : ins == 0xCB ? F_BACKUP : ins == 0xC1 ? F_LINEAR : F_CYCLIC;
        f->size = le24(d);
        f->maxrec = f->type >= F_LINEAR ? le24(d + 3) : 0;
        if (f->size == 0 || (f->type >= F_LINEAR && f->maxrec < (f->type == F_CYCLIC ? 2 : 1)))
            return ST_PARAMETER;
    }
    need = (f->type == F_VALUE ? 32 : (data_size(f) + 31) / 32 * 32) * (f->type == F_BACKUP ? 2 : 1);
    if (used_memory() + need > MEMORY)
        return ST_OUT_OF_MEMORY;
    f->data = calloc(1, data_size(f) + 1);
    f->mirror = calloc(1, mirror_size(f) + 1);
    f->used = 1;
    dirty = 1;
    return ST_OK;
}

/* the file a command names, with the type it must have */
static int file_for(const unsigned char *d, int n, int want, int types, dfile **out)
{
    if (S.app == 0)
        return ST_PERMISSION;
    if (n != want)
        return ST_LENGTH;
    if (d[0] >= MAX_FILES || !apps[S.app].files[d[0]].used)
        return ST_FILE_NOT_FOUND;
    *out = &apps[S.app].files[d[0]];
    return (types & (1 << (*out)->type)) ? ST_OK : ST_PARAMETER;
}

static int write_now(void)
{
    dfile *f = &apps[S.app].files[S.wfile];
    if (S.wins == 0x3D)
    {
        memcpy((f->type == F_BACKUP ? f->mirror : f->data) + S.woff, S.win, S.wlen);
        f->pend |= f->type == F_BACKUP;
    }
    else
    {
        if (!f->pend)
            memset(f->mirror, 0, f->size);
        memcpy(f->mirror + S.woff, S.win, S.wlen);
        f->pend = 1;
    }
    dirty = 1;
    return ST_OK;
}

static int write_first(int ins, const unsigned char *d, int n)
{
    dfile *f;
    int st = file_for(d, n < 7 ? n : 7, 7, ins == 0x3D ? 3 : 24, &f);
    if (st != ST_OK)
        return st;
    if ((st = access_ok(f, R_WRITE | R_RW)) != ST_OK)
        return st;
    S.woff = le24(d + 1);
    S.wlen = le24(d + 4);
    if (S.wlen == 0 || S.woff + S.wlen > f->size)
        return ST_BOUNDARY;
    if (ins == 0x3B && f->type == F_LINEAR && !f->pend && f->nrec == f->maxrec)
        return ST_BOUNDARY;
    if (ins == 0x3B && f->pend == 2)
        return ST_PERMISSION;
    if (n - 7 > S.wlen)
        return ST_LENGTH;
    S.wins = ins;
    S.wfile = d[0];
    S.winlen = n - 7;
    memcpy(S.win, d + 7, n - 7);
    if (S.winlen == S.wlen)
        return write_now();
    S.pending = P_WRITE;
    return ST_MORE;
}

static int value_command(int ins, const unsigned char *d, int n)
{
    dfile *f;
    int st = file_for(d, n, ins == 0x6C ? 1 : 5, 1 << F_VALUE, &f), v;
    if (st != ST_OK)
        return st;
    if (ins == 0x6C)
    {
        if ((st = access_ok(f, R_READ | R_WRITE | R_RW)) == ST_OK)
            put_le(f->value, 4);
        return st;
    }
    v = le32(d + 1);
    if ((st = access_ok(f, ins == 0x0C ? R_RW : ins == 0x1C ? R_WRITE | R_RW : R_READ | R_WRITE | R_RW)) != ST_OK)
        return st;
    if (v < 0)
        return ST_PARAMETER;
    if (ins == 0x1C && !(f->lcflag & 1))
        return ST_PERMISSION;
    if (ins == 0xDC ? f->mvalue - v < f->lower : (long)f->mvalue + v > f->upper || (ins == 0x1C && v > f->lcvalue))
        return ST_BOUNDARY;
    f->mvalue += ins == 0xDC ? -v : v;
    f->tdebit += ins == 0xDC ? v : 0;
    f->tlc |= ins == 0x1C;
    dirty = 1;
    return ST_OK;
}

static int command(int ins, const unsigned char *d, int n)
{
    dapp *a = &apps[S.app];
    dfile *f;
    int i, st;
    static const unsigned char hw[] = { 0x04, 0x01, 0x01, 0x12, 0x00, 0x18, 0x05 };
    static const unsigned char sw[] = { 0x04, 0x01, 0x01, 0x01, 0x04, 0x18, 0x05 };
    static const unsigned char batch[] = { 0xBA, 0x34, 0x41, 0x29, 0x50, 0x31, 0x14 };
    switch (ins)
    {
        case 0x0A:
            return authenticate(d, n);
        case 0xC4:
            return change_key(d, n);
        case 0x54: /* ChangeKeySettings: master key authentication, and the settings allow it */
            if (S.authkey != 0)
                return ST_AUTHENTICATION;
            return (a->ks & 8) ? unwrap_byte(d, n, &a->ks) : ST_PERMISSION;
        case 0x5C: /* SetConfiguration option 00, with the PICC master key */
            if (S.app != 0 || S.authkey != 0)
                return ST_AUTHENTICATION;
            return n < 1 || d[0] != 0 ? ST_PARAMETER : unwrap_byte(d + 1, n - 1, &config);
        case 0x45: /* GetKeySettings */
            put_le(a->ks, 1);
            put_le(a->nk & 0xCF, 1);
            return ST_OK;
        case 0x64: /* GetKeyVersion: a DES key carries its version in the low bits of its first 8 bytes */
            if (n != 1)
                return ST_LENGTH;
            if ((d[0] & 0x3F) >= (a->nk & 15))
                return ST_NO_SUCH_KEY;
            for (st = 0, i = 0; i < 8; i++)
                st = st << 1 | (a->keys[d[0] & 0x3F][i] & 1);
            put_le(st, 1);
            return ST_OK;
        case 0x5A: /* SelectApplication */
            if (n != 3)
                return ST_LENGTH;
            abort_transaction(a);
            S.authkey = -1;
            if (find_app(d) == NULL)
                return ST_APP_NOT_FOUND;
            S.app = (int)(find_app(d) - apps);
            memcpy(S.sel, d, 3);
            return ST_OK;
        case 0xCA:
            return create_application(d, n);
        case 0xDA:
            return delete_application(d, n);
        case 0x6A: /* GetApplicationIDs: 19 a frame */
        case 0x6D: /* GetDFNames: one application a frame */
            if (S.app != 0)
                return ST_PERMISSION;
            if ((st = master_ok(a, 2)) != ST_OK)
                return st;
            for (i = 1, st = 0; i <= MAX_APPS; i++)
            {
                if (!apps[i].used || (ins == 0x6D && !apps[i].hasfid))
                    continue;
                put(apps[i].aid, 3);
                if (ins == 0x6D)
                {
                    put(apps[i].fid, 2);
                    put(apps[i].name, apps[i].namelen);
                }
                if (ins == 0x6D || ++st % 19 == 0)
                    cut();
            }
            return ST_OK;
        case 0x6E: /* FreeMemory */
            put_le(MEMORY - used_memory(), 3);
            return ST_OK;
        case 0x60: /* GetVersion */
            put(hw, 7);
            cut();
            put(sw, 7);
            cut();
            put(uid, 7);
            put(batch, 7);
            return ST_OK;
        case 0xFC: /* FormatPICC */
            if (S.app != 0 || S.authkey != 0)
                return ST_AUTHENTICATION;
            if (config & 1)
                return ST_PERMISSION;
            for (i = 1; i <= MAX_APPS; i++)
            {
                int j;
                for (j = 0; j < MAX_FILES; j++)
                    free_file(&apps[i].files[j]);
                apps[i].used = 0;
            }
            dirty = 1;
            return ST_OK;
        case 0x6F: /* GetFileIDs */
            if (S.app == 0)
                return ST_PERMISSION;
            if ((st = master_ok(a, 2)) != ST_OK)
                return st;
            for (i = 0; i < MAX_FILES; i++)
                if (a->files[i].used)
                    put_le(i, 1);
            return ST_OK;
        case 0xF5: /* GetFileSettings */
            if ((st = file_for(d, n, 1, 31, &f)) != ST_OK || (st = master_ok(a, 2)) != ST_OK)
                return st;
            put_le(f->type, 1);
            put_le(f->comm, 1);
            put_le(f->access, 2);
            if (f->type == F_VALUE)
            {
                put_le(f->lower, 4);
                put_le(f->upper, 4);
                put_le(f->lcvalue, 4);
                put_le(f->lcflag, 1);
            }
            else
            {
                put_le(f->size, 3);
                if (f->type >= F_LINEAR)
                {
                    put_le(f->maxrec, 3);
                    put_le(f->nrec, 3);
                }
            }
            return ST_OK;
        case 0xCD:
        case 0xCB:
        case 0xCC:
        case 0xC1:
        case 0xC0:
            return create_file(ins, d, n);
        case 0x5F: /* ChangeFileSettings, in plain: only with the change right free */
            if ((st = file_for(d, n, 4, 31, &f)) != ST_OK)
                return st;
            if ((f->access & 15) != 0xE)
                return (f->access & 15) == 0xF ? ST_PERMISSION : ST_AUTHENTICATION;
            f->comm = d[1];
            f->access = d[2] | d[3] << 8;
            dirty = 1;
            return ST_OK;
        case 0xEB: /* ClearRecordFile: empty once committed */
            if ((st = file_for(d, n, 1, 24, &f)) != ST_OK || (st = access_ok(f, R_RW)) != ST_OK)
                return st;
            f->pend = 2;
            dirty = 1;
            return ST_OK;
        case 0xDF: /* DeleteFile */
            if ((st = file_for(d, n, 1, 31, &f)) != ST_OK || (st = master_ok(a, 4)) != ST_OK)
                return st;
            free_file(f);
            dirty = 1;
            return ST_OK;
        case 0xBD: /* ReadData */
            if ((st = file_for(d, n, 7, 3, &f)) != ST_OK || (st = access_ok(f, R_READ | R_RW)) != ST_OK)
                return st;
            return read_out(f->data, f->size, le24(d + 1), le24(d + 4));
        case 0xBB: /* ReadRecords: offset back from the newest, oldest first */
            if ((st = file_for(d, n, 7, 24, &f)) != ST_OK || (st = access_ok(f, R_READ | R_RW)) != ST_OK)
                return st;
            i = le24(d + 4) ? le24(d + 4) : f->nrec - le24(d + 1);
            if (le24(d + 1) >= f->nrec || i <= 0 || le24(d + 1) + i > f->nrec)
                return ST_BOUNDARY;
            put(f->data + (f->nrec - le24(d + 1) - i) * f->size, i * f->size);
            return ST_OK;
        case 0x3D:
        case 0x3B:
            return write_first(ins, d, n);
        case 0x6C:
        case 0x0C:
        case 0xDC:
        case 0x1C:
            return value_command(ins, d, n);
        case 0xC7: /* CommitTransaction */
        case 0xA7: /* AbortTransaction */
            if (S.app == 0)
                return ST_PERMISSION;
            if (n != 0)
                return ST_LENGTH;
            if (ins == 0xC7)
                commit_transaction(a);
            else
                abort_transaction(a);
            return ST_OK;
    }
    return ST_ILLEGAL_COMMAND;
}

/* an AF frame: the next answer frame, more data to write, or the authentication's second step */
static int more(const unsigned char *d, int n, int *framed)
{
    int p = S.pending;
    S.pending = P_NONE;
    if (p == P_OUT)
    {
        *framed = 1;
        if (++S.frame + 1 < S.nframes)
            S.pending = P_OUT;
        return S.pending ? ST_MORE : ST_OK;
    }
    S.anslen = S.nframes = 0;
    if (p == P_AUTH)
        return authenticate_more(d, n);
    if (p != P_WRITE)
        return ST_ILLEGAL_COMMAND;
    if (S.winlen + n > S.wlen)
        return ST_LENGTH;
    memcpy(S.win + S.winlen, d, n);
    S.winlen += n;
    if (S.winlen == S.wlen)
        return write_now();
    S.pending = P_WRITE;
    return ST_MORE;
}

void desfire_reset(void)
{
    S.fresh = 1;
    S.pending = P_NONE;
    S.authkey = -1;
    S.app = 0;
    memset(S.sel, 0, 3);
}

int desfire_transmit(const char *path, const unsigned char *cmd, int cmdlen, unsigned char *resp, int *resplen)
{
    const unsigned char *d;
    int n, ins, st, wrapped = cmdlen >= 5 && cmd[0] == 0x90;
    int from = 0, to = 0, framed = 0;
    if (*resplen < 2)
        return -1;
    if (wrapped && cmdlen != 5 && cmdlen != 6 + cmd[4])
    {
        resp[0] = 0x67; /* ISO: wrong length */
        resp[1] = 0x00;
        *resplen = 2;
        return 0;
    }
    if (cmdlen < 1)
        return -1;
    ins = wrapped ? cmd[1] : cmd[0];
    d = wrapped ? cmd + 5 : cmd + 1;
    n = wrapped ? (cmdlen == 5 ? 0 : cmd[4]) : cmdlen - 1;

    dirty = 0;
    load(path);
    if (S.fresh || strcmp(S.path, path) != 0)
    {
        int i;
        desfire_reset();
        S.fresh = 0;
        snprintf(S.path, sizeof S.path, "%s", path);
        for (i = 1; i <= MAX_APPS; i++)
            if (apps[i].used)
                abort_transaction(&apps[i]);
    }
    S.app = find_app(S.sel) ? (int)(find_app(S.sel) - apps) : 0;

    if (ins == 0xAF)
        st = more(d, n, &framed);
    else
    {
        S.pending = P_NONE;
        S.anslen = S.nframes = S.frame = 0;
        st = command(ins, d, n);
        if (st == ST_OK && S.anslen > 0)
        {
            /* the answer in frames: those the command cut, the rest FRAME bytes each */
            int last = S.nframes ? S.frames[S.nframes - 1] : 0;
            while (last < S.anslen)
                S.frames[S.nframes++] = last = last + FRAME < S.anslen ? last + FRAME : S.anslen;
            framed = 1;
            if (S.nframes > 1)
            {
                S.pending = P_OUT;
                st = ST_MORE;
            }
        }
    }
    if (framed)
    {
        from = S.frame ? S.frames[S.frame - 1] : 0;
        to = S.frames[S.frame];
    }
    else if (st == ST_OK || st == ST_MORE)
        to = S.anslen;
    if (dirty)
        save(path);

    if (to - from + 2 > *resplen)
        return -1;
    if (wrapped)
    {
        memcpy(resp, S.ans + from, to - from);
        resp[to - from] = 0x91;
        resp[to - from + 1] = (unsigned char)st;
    }
    else
    {
        resp[0] = (unsigned char)st;
        memcpy(resp + 1, S.ans + from, to - from);
    }
    *resplen = to - from + (wrapped ? 2 : 1);
    return 0;
}
