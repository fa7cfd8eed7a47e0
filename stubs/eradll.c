/* Stand-in for the board's link library (eradll.dll), built as liberadll.so.
 *
 * It plays one board on the port. ERADLL_BOARD names the board's folder; unset, or no such
 * folder, no board answers. "<folder>/version" is the version the board reports, and
 * "<folder>/<address>.bin" (address in decimal) is its memory: a write below 0x10000000 replaces
 * the file, a command at 0x10000000 and above appends to it. SetBoardBooting silences the board
 * for ERADLL_BOOT_S seconds (default 3), as while it flashes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct { char name[64]; } handler;

static handler *open_handler;
static uint32_t tx, rx, to, crc;
static int decimals, linked;
static double boot_until;
static char version[64], link_param[4200];

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static const char *board(void)
{
    const char *dir = getenv("ERADLL_BOARD");
    struct stat st;
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static int answers(void)
{
    return board() && now() >= boot_until;
}

static FILE *open_file(const char *name, const char *mode)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", board(), name);
    return fopen(path, mode);
}

static FILE *open_memory(int address, const char *mode)
{
    char name[32];
    snprintf(name, sizeof name, "%d.bin", address);
    return open_file(name, mode);
}

int AddComHandler(int type, const char *name, handler **h)
{
    (void)type;
    free(open_handler);
    open_handler = calloc(1, sizeof *open_handler);
    snprintf(open_handler->name, sizeof open_handler->name, "%s", name);
    *h = open_handler;
    return 1;
}

int DelComHandler(handler **h)
{
    if (*h && *h == open_handler) {
        free(open_handler);
        open_handler = NULL;
    }
    *h = NULL;
    return 1;
}

int CheckComHandler(handler *h)
{
    return h && h == open_handler;
}

void SetStats(handler *h)
{
    (void)h;
    tx = rx = to = crc = 0;
}

void GetStats(handler *h, uint32_t *ptx, uint32_t *prx, uint32_t *pto, uint32_t *pcrc)
{
    (void)h;
    tx++;
    if (answers())
        rx++;
    else
        to++;
    *ptx = tx;
    *prx = rx;
    *pto = to;
    *pcrc = crc;
}

void SetDecimals(handler *h, int n)
{
    (void)h;
    decimals = n;
}

void GetBoardVersion(handler *h)
{
    FILE *f;
    (void)h;
    version[0] = 0;
    if (board() && (f = open_file("version", "r"))) {
        if (fgets(version, sizeof version, f))
            version[strcspn(version, "\r\n")] = 0;
        fclose(f);
    }
}

const char *GetVerSoft(handler *h)
{
    (void)h;
    return version;
}

int GetLastErrorCode(handler *h)
{
    (void)h;
    return answers() ? 0 : 1;
}

const char *GetLinkParam(handler *h)
{
    snprintf(link_param, sizeof link_param, "%s %s", h ? h->name : "-", board() ? board() : "-");
    return link_param;
}

uint32_t GetEmergencyList(handler *h, uint32_t *ext)
{
    (void)h;
    *ext = 0;
    return answers() ? 0 : 0x80000000u;
}

uint32_t GetBoardLinked(handler *h)
{
    (void)h;
    return answers() ? 1 : 0;
}

void SetBoardLinked(handler *h)
{
    (void)h;
    linked = 1;
}

int RecvDataUser(handler *h, void *buff, int address, int length)
{
    FILE *f;
    (void)h;
    if (!answers())
        return 0;
    memset(buff, 0, length);
    if ((f = open_memory(address, "rb"))) {
        fread(buff, 1, length, f);
        fclose(f);
    }
    return 1;
}

int SendDataUser(handler *h, void *buff, int address, int length)
{
    FILE *f;
    (void)h;
    if (!answers() || !(f = open_memory(address, (uint32_t)address < 0x10000000u ? "wb" : "ab")))
        return 0;
    fwrite(buff, 1, length, f);
    fclose(f);
    return 1;
}

void SetBoardBooting(handler *h)
{
    const char *s = getenv("ERADLL_BOOT_S");
    (void)h;
    boot_until = now() + (s ? atof(s) : 3);
}
