/*
 * Stand-in for the MIFARE DESFire card on the stand-in PC/SC reader (see winscard.c).
 * Placeholder until the DESFire card is written: it answers every command with
 * 91 1C ("illegal command").
 */

void desfire_reset(void)
{
}

int desfire_transmit(const char *path, const unsigned char *cmd, int cmdlen, unsigned char *resp, int *resplen)
{
    (void)path; (void)cmd; (void)cmdlen;
    if (*resplen < 2)
        return -1;
    resp[0] = 0x91;
    resp[1] = 0x1C;
    *resplen = 2;
    return 0;
}
