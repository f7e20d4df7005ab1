/*
 * Stand-in for the vendor's btfsclient.dll DRM module, written from the program's
 * P/Invoke declarations (src/Core/BtfsClient.cs), for tests on Linux.
 * Checks match file keys, 1 MB hashes and base names against blocklist.txt in the lib directory;
 * purchase and download calls are appended to btfs.log there. Strings are UTF-16LE (CharSet.Unicode).
 * Build: gcc -shared -fPIC -O2 -o OUT/btfslib/btfsclient.dll stubs/btfsclient/btfsclient.c -lcrypto
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <openssl/evp.h>

#define EXPORT __attribute__((visibility("default")))
#define TEXT_MAX 4096
#define HEAD_BYTES 1048576L

enum { BTFS_BAN = 10, BTFS_NONE = 11, BTFS_CHARGE = 12, BTFS_MP3_FILE_BAN = 13, BTFS_XBAN15 = 15,
       BTFS_BAN_CARTOON = 16, BTFS_DETECT_VIRUS = 18, BTFS_XBAN19 = 19 };

typedef struct {
    uint16_t szFileKey[40];
    uint16_t sz1mHash[40];
    uint16_t szFilename[264];
    int64_t llFileSize;
    int32_t iCheckResult;
    int32_t iNumOfFiles;
    int32_t iTotalPrice;
    void *pFiles;
    uint16_t szFilteringKey[96];
    uint16_t szKocscLog[256];
    int64_t llLogId;
} FileCheckResultW;

typedef struct {
    int32_t iFileKind;
    int32_t iCheckResult;
    uint16_t szFileKey[40];
    uint16_t sz1mHash[40];
    uint16_t szFilename[264];
    int64_t llFileSize;
    uint16_t szCpName[32];
    uint16_t szCpContentId[64];
    uint16_t szCpGubun[192];
    uint16_t szSubject[192];
    uint16_t szEpisode[32];
    uint16_t szGenre[32];
    uint16_t szDirector[64];
    uint16_t szActor[64];
    uint16_t szOpenInfo[16];
    int32_t iCpKey;
    int32_t iGrade;
    int32_t iSellPrice;
    int32_t iMobilePrice;
    uint32_t dwDCID;
    int32_t iReserved;
    int64_t llSellId;
} FileInfoW;

_Static_assert(sizeof(FileCheckResultW) == 1432, "FileCheckResultW size");
_Static_assert(offsetof(FileCheckResultW, llFileSize) == 688, "llFileSize offset");
_Static_assert(offsetof(FileCheckResultW, pFiles) == 712, "pFiles offset");
_Static_assert(offsetof(FileCheckResultW, szKocscLog) == 912, "szKocscLog offset");
_Static_assert(offsetof(FileCheckResultW, llLogId) == 1424, "llLogId offset");
_Static_assert(sizeof(FileInfoW) == 2112, "FileInfoW size");
_Static_assert(offsetof(FileInfoW, llFileSize) == 696, "FileInfoW llFileSize offset");
_Static_assert(offsetof(FileInfoW, szCpName) == 704, "szCpName offset");
_Static_assert(offsetof(FileInfoW, iCpKey) == 2080, "iCpKey offset");
_Static_assert(offsetof(FileInfoW, llSellId) == 2104, "llSellId offset");

typedef int (*unzip_start_fn)(void *a, void *w);
typedef int (*unzip_pwd_fn)(void *a, void *w, int invalid);
typedef int (*unzip_progress_fn)(void *state);
typedef void (*unzip_end_fn)(void *a, void *w);

typedef struct {
    int code;
    int price;
    int has_cp;
    char cp_content_id[128];
    char subject[512];
} BlockEntry;

typedef struct {
    unzip_start_fn start;
    unzip_pwd_fn pwd;
    unzip_progress_fn progress;
    unzip_end_fn end;
    int extract_ext;
} ZipOption;

static char g_lib_dir[TEXT_MAX];
static int64_t g_next_log_id = 1;
static ZipOption g_zip; /* stored only: the stand-in never extracts archives */

/* UTF-16 -> UTF-8; NULL reads as "". Truncates to fit cap bytes and then returns -1. */
static int u16_to_utf8(const uint16_t *s, char *out, size_t cap)
{
    static const unsigned char lead[] = { 0, 0, 0xC0, 0xE0, 0xF0 };
    size_t n = 0;
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= cap) {
            out[n] = '\0';
            return -1;
        }
        if (len == 1) {
            out[n++] = (char)c;
            continue;
        }
        out[n++] = (char)(lead[len] | (c >> (6 * (len - 1))));
        for (int k = len - 2; k >= 0; k--) out[n++] = (char)(0x80 | ((c >> (6 * k)) & 0x3F));
    }
    out[n] = '\0';
    return 0;
}

/* UTF-8 -> UTF-16 into a fixed array of cap units; truncates, always NUL-terminated. */
static void utf8_to_u16(const char *s, uint16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && extra == 0) c = 0xFFFD;
        else if (extra) c &= 0x3F >> extra;
        for (; extra > 0; extra--) {
            if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF)) c = 0xFFFD;
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            if (n + 1 >= cap) break;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
}

static const char *base_name(const char *path)
{
    const char *b = path;
    for (const char *p = path; *p; p++)
        if (*p == '/' || *p == '\\') b = p + 1;
    return b;
}

static int is_blocked(int code)
{
    return code == BTFS_BAN || code == BTFS_MP3_FILE_BAN || code == BTFS_XBAN15 ||
           code == BTFS_BAN_CARTOON || code == BTFS_DETECT_VIRUS || code == BTFS_XBAN19;
}

static int lib_path(const char *name, char *out, size_t cap)
{
    if (!g_lib_dir[0]) return -1;
    int n = snprintf(out, cap, "%s/%s", g_lib_dir, name);
    return n < 0 || (size_t)n >= cap ? -1 : 0;
}

/* Looks the keys up in blocklist.txt; the first matching line wins. Returns 1 on a match. */
static int find_entry(const char *file_key, const char *hash1m, const char *name, BlockEntry *e)
{
    char path[TEXT_MAX], line[2048];
    FILE *f;
    int found = 0;
    if (lib_path("blocklist.txt", path, sizeof path) != 0 || !(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (!line[0] || line[0] == '#') continue;
        char *field[5] = {0};
        int nf = 0;
        for (char *p = line; p && nf < 5; nf++) {
            field[nf] = p;
            if ((p = strchr(p, '\t'))) *p++ = '\0';
        }
        const char *key = field[1];
        if (!key || !key[0]) continue;
        if ((file_key[0] && strcasecmp(key, file_key) == 0) || (hash1m[0] && strcasecmp(key, hash1m) == 0) ||
            (name[0] && strcmp(key, name) == 0)) {
            memset(e, 0, sizeof *e);
            e->code = atoi(field[0]);
            if (nf >= 3) {
                e->has_cp = 1;
                snprintf(e->cp_content_id, sizeof e->cp_content_id, "%s", field[2]);
                e->price = field[3] ? atoi(field[3]) : 0;
                snprintf(e->subject, sizeof e->subject, "%s", field[4] ? field[4] : "");
            }
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static int fill_result(FileCheckResultW *r, const char *file_key, const char *hash1m, const char *name,
                       int64_t size, int compressed)
{
    BlockEntry e = { .code = BTFS_NONE };
    char text[128];
    FileInfoW *fi = calloc(1, sizeof *fi);
    if (!fi) return -2;
    find_entry(file_key, hash1m, name, &e);

    utf8_to_u16(file_key, r->szFileKey, 40);
    utf8_to_u16(hash1m, r->sz1mHash, 40);
    utf8_to_u16(name, r->szFilename, 264);
    r->llFileSize = size;
    r->iCheckResult = e.code;
    r->iNumOfFiles = 1;
    r->iTotalPrice = e.price;
    snprintf(text, sizeof text, "fk-%s", file_key[0] ? file_key : hash1m);
    utf8_to_u16(text, r->szFilteringKey, 96);
    if (is_blocked(e.code)) {
        snprintf(text, sizeof text, "kocsc:%d", e.code);
        utf8_to_u16(text, r->szKocscLog, 256);
    }
    r->llLogId = g_next_log_id++;

    fi->iFileKind = compressed ? 2 : 1;
    fi->iCheckResult = e.code;
    memcpy(fi->szFileKey, r->szFileKey, sizeof fi->szFileKey);
    memcpy(fi->sz1mHash, r->sz1mHash, sizeof fi->sz1mHash);
    memcpy(fi->szFilename, r->szFilename, sizeof fi->szFilename);
    fi->llFileSize = size;
    if (e.has_cp) {
        utf8_to_u16("stand-in CP", fi->szCpName, 32);
        utf8_to_u16(e.cp_content_id, fi->szCpContentId, 64);
        utf8_to_u16("1", fi->szCpGubun, 192);
        utf8_to_u16(e.subject, fi->szSubject, 192);
        fi->iSellPrice = e.price;
        fi->iCpKey = 1;
    }
    r->pFiles = fi;
    return 0;
}

static int has_archive_magic(const unsigned char *b, size_t n)
{
    return (n >= 4 && memcmp(b, "PK\x03\x04", 4) == 0) || (n >= 4 && memcmp(b, "Rar!", 4) == 0) ||
           (n >= 6 && memcmp(b, "7z\xBC\xAF\x27\x1C", 6) == 0);
}

static void to_hex(const unsigned char *d, char *out)
{
    for (int i = 0; i < 16; i++) sprintf(out + 2 * i, "%02x", d[i]);
}

/* Reads the file once: MD5 of the whole file and of its first 1 MB, size and archive magic. */
static int scan_file(const char *path, char *file_key, char *hash1m, int64_t *size, int *compressed)
{
    unsigned char buf[16384];
    unsigned char d[EVP_MAX_MD_SIZE];
    EVP_MD_CTX *all = EVP_MD_CTX_new(), *head = EVP_MD_CTX_new();
    FILE *f = fopen(path, "rb");
    int rc = -1;
    size_t n;
    if (!f || !all || !head || !EVP_DigestInit_ex(all, EVP_md5(), NULL) ||
        !EVP_DigestInit_ex(head, EVP_md5(), NULL))
        goto done;
    *size = 0;
    *compressed = 0;
    while ((n = fread(buf, 1, sizeof buf, f)) > 0) {
        if (*size == 0) *compressed = has_archive_magic(buf, n);
        if (*size < HEAD_BYTES)
            EVP_DigestUpdate(head, buf, *size + (int64_t)n > HEAD_BYTES ? (size_t)(HEAD_BYTES - *size) : n);
        EVP_DigestUpdate(all, buf, n);
        *size += (int64_t)n;
    }
    if (ferror(f)) goto done;
    EVP_DigestFinal_ex(all, d, NULL);
    to_hex(d, file_key);
    EVP_DigestFinal_ex(head, d, NULL);
    to_hex(d, hash1m);
    rc = 0;
done:
    if (f) fclose(f);
    EVP_MD_CTX_free(all);
    EVP_MD_CTX_free(head);
    return rc;
}

static int check_file(FileCheckResultW *r, const uint16_t *pFilePath)
{
    char path[TEXT_MAX], file_key[33], hash1m[33];
    int64_t size;
    int compressed;
    memset(r, 0, sizeof *r);
    if (u16_to_utf8(pFilePath, path, sizeof path) != 0 || !path[0]) return -1;
    if (scan_file(path, file_key, hash1m, &size, &compressed) != 0) return -1;
    return fill_result(r, file_key, hash1m, base_name(path), size, compressed);
}

/* Appends "<kind> <fileKey> <user>[ <deal>]" to btfs.log in the lib directory. */
static int append_log(const char *kind, const uint16_t *file_key, const uint16_t *user, const uint16_t *deal)
{
    char path[TEXT_MAX], key[TEXT_MAX], who[TEXT_MAX], code[TEXT_MAX];
    FILE *f;
    if (lib_path("btfs.log", path, sizeof path) != 0 || !(f = fopen(path, "a"))) return -1;
    u16_to_utf8(file_key, key, sizeof key);
    u16_to_utf8(user, who, sizeof who);
    u16_to_utf8(deal, code, sizeof code);
    fprintf(f, "%s %s %s%s%s\n", kind, key, who, deal ? " " : "", code);
    fclose(f);
    return 0;
}

EXPORT void btfs_SetLibDirectoryW(const uint16_t *pBaseDir)
{
    if (u16_to_utf8(pBaseDir, g_lib_dir, sizeof g_lib_dir) != 0) g_lib_dir[0] = '\0';
}

EXPORT int btfs_InitW(const uint16_t *pSiteInitCode, const uint16_t *pTvSerialNo)
{
    (void)pTvSerialNo;
    if (!g_lib_dir[0]) return 1;
    return pSiteInitCode && pSiteInitCode[0] ? 0 : 2;
}

EXPORT int btfs_DownCheckW(FileCheckResultW *r, const uint16_t *pFileKey, const uint16_t *p1mHash,
                           const uint16_t *pDownloader, const uint16_t *pFilename, int64_t llFileSize,
                           int iBbsIdx, const uint16_t *pBbsTitle)
{
    char file_key[TEXT_MAX], hash1m[TEXT_MAX], name[TEXT_MAX];
    (void)pDownloader, (void)iBbsIdx, (void)pBbsTitle;
    if (!r) return -1;
    memset(r, 0, sizeof *r);
    u16_to_utf8(pFileKey, file_key, sizeof file_key);
    u16_to_utf8(p1mHash, hash1m, sizeof hash1m);
    u16_to_utf8(pFilename, name, sizeof name);
    return fill_result(r, file_key, hash1m, base_name(name), llFileSize, 0);
}

EXPORT int btfs_UploadFileCheckW(FileCheckResultW *r, const uint16_t *pFilePath, const uint16_t *pUploader,
                                 int iBbsIdx, const uint16_t *pBbsTitle)
{
    (void)pUploader, (void)iBbsIdx, (void)pBbsTitle;
    return r ? check_file(r, pFilePath) : -1;
}

EXPORT int btfs_DownFileCheckW(FileCheckResultW *r, const uint16_t *pFilePath, const uint16_t *pDownloader,
                               int iBbsIdx, const uint16_t *pBbsTitle)
{
    (void)pDownloader, (void)iBbsIdx, (void)pBbsTitle;
    return r ? check_file(r, pFilePath) : -1;
}

EXPORT int btfs_BuyCompleteW(FileCheckResultW *r, const uint16_t *pDownloader, const uint16_t *pDealCode)
{
    if (!r || !pDealCode || !pDealCode[0]) return -1;
    if (r->iCheckResult != BTFS_CHARGE) return -2;
    return append_log("buy", r->szFileKey, pDownloader, pDealCode);
}

EXPORT int btfs_BuyCancelW(FileCheckResultW *r, const uint16_t *pDownloader)
{
    return r ? append_log("cancel", r->szFileKey, pDownloader, NULL) : -1;
}

EXPORT int btfs_DownCompleteW(const uint16_t *pFileKey, const uint16_t *pDownloader)
{
    return append_log("down", pFileKey, pDownloader, NULL);
}

EXPORT void btfs_FreeResultW(FileCheckResultW *r)
{
    if (!r) return;
    free(r->pFiles);
    r->pFiles = NULL;
}

EXPORT void btfs_SetZipOption(unzip_start_fn s, unzip_pwd_fn p, unzip_progress_fn pr, unzip_end_fn e,
                              int iExtractExt)
{
    g_zip = (ZipOption){ s, p, pr, e, iExtractExt };
}

EXPORT int btfs_IsCompressedFileW(const uint16_t *pFilePath)
{
    char path[TEXT_MAX];
    unsigned char head[6];
    size_t n;
    FILE *f;
    if (u16_to_utf8(pFilePath, path, sizeof path) != 0 || !(f = fopen(path, "rb"))) return 0;
    n = fread(head, 1, sizeof head, f);
    fclose(f);
    return has_archive_magic(head, n);
}
