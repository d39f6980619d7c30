/* Stand-in for Windows' wintrust.dll, for runs on Linux: the nine functions that
 * SignatureCheck.cs declares. It computes file hashes and finds catalogs for real,
 * but checks no certificate chain: WinVerifyTrust trusts every signer. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>

#define TRUST_E_NOSIGNATURE 0x800B0100
#define TRUST_E_BAD_DIGEST 0x80096010
#define CRYPT_E_FILE_ERROR 0x80092003

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile; uint32_t dwStateAction; void *hWVTStateData, *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext;
} WINTRUST_DATA;
typedef struct { uint32_t cbStruct; uint16_t wszCatalogFile[260]; } CATALOG_INFO;
typedef struct { const EVP_MD *md; } ADMIN;
typedef struct { char path[4096]; } CATINFO;
typedef struct { uint32_t off, len; } RANGE;

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* Converts between UTF-8 and UTF-16LE; the length written, or -1 when it fails or doesn't fit. */
static ssize_t conv(const char *to, const char *from, const void *in, size_t inlen, void *out, size_t outlen)
{
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) return -1;
    char *i = (char *)in, *o = out;
    size_t left = outlen, r = iconv(cd, &i, &inlen, &o, &left);
    iconv_close(cd);
    return r == (size_t)-1 ? -1 : (ssize_t)(outlen - left);
}

/* The whole file, read with pread so that the descriptor's offset stays where it was. */
static uint8_t *slurp(int fd, size_t *n)
{
    struct stat st;
    if (fstat(fd, &st) != 0) return NULL;
    uint8_t *b = malloc(st.st_size ? st.st_size : 1);
    size_t got = 0;
    while (b && got < (size_t)st.st_size) {
        ssize_t r = pread(fd, b + got, st.st_size - got, got);
        if (r <= 0) { free(b); return NULL; }
        got += r;
    }
    *n = got;
    return b;
}

static uint8_t *slurp_path(const char *path, size_t *n)
{
    int fd = open(path, O_RDONLY);
    uint8_t *b = fd < 0 ? NULL : slurp(fd, n);
    if (fd >= 0) close(fd);
    return b;
}

static uint16_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const uint8_t *p) { return u16(p) | (uint32_t)u16(p + 2) << 16; }
static int by_offset(const void *a, const void *b) { uint32_t x = ((const RANGE *)a)->off, y = ((const RANGE *)b)->off; return (x > y) - (x < y); }

/* Hashes b as the catalog admin API does: the Authenticode ranges of a PE file, with the
 * checksum, the certificate directory entry and the certificate table left out, else the
 * whole file. Returns 1 for a PE, with its certificate table in *cert, else 0. */
static int digest(const uint8_t *b, size_t n, const EVP_MD *md, uint8_t *out, RANGE *cert)
{
    EVP_MD_CTX *h = EVP_MD_CTX_new();
    EVP_DigestInit_ex(h, md, NULL);
    size_t e = n >= 64 && b[0] == 'M' && b[1] == 'Z' ? u32(b + 0x3C) : n;
    int pe = e + 256 <= n && memcmp(b + e, "PE\0\0", 4) == 0;
    size_t coff = e + 24, magic = pe ? u16(b + coff) : 0;
    size_t cs = coff + 64, dir = coff + (magic == 0x20b ? 112 : 96) + 32, headers = pe ? u32(b + coff + 60) : 0;
    size_t nsec = pe ? u16(b + e + 6) : 0, sec = pe ? coff + u16(b + e + 20) : 0;
    pe = pe && (magic == 0x10b || magic == 0x20b) && headers > dir + 8 && headers <= n && sec + 40 * nsec <= n;
    RANGE *r = pe ? calloc(nsec + 1, sizeof *r) : NULL;
    size_t done = headers, k = 0;
    for (size_t i = 0; r && i < nsec; i++) {
        RANGE s = { u32(b + sec + 40 * i + 20), u32(b + sec + 40 * i + 16) };
        if (!s.len) continue;
        if ((size_t)s.off + s.len > n) { free(r); r = NULL; }
        else { r[k++] = s; done += s.len; }
    }
    pe = r != NULL;
    if (pe) {
        *cert = (RANGE){ u32(b + dir), u32(b + dir + 4) };
        qsort(r, k, sizeof *r, by_offset);
        EVP_DigestUpdate(h, b, cs);
        EVP_DigestUpdate(h, b + cs + 4, dir - cs - 4);
        EVP_DigestUpdate(h, b + dir + 8, headers - dir - 8);
        for (size_t i = 0; i < k; i++) EVP_DigestUpdate(h, b + r[i].off, r[i].len);
        if (n > done + cert->len) EVP_DigestUpdate(h, b + done, n - done - cert->len);
        free(r);
    } else EVP_DigestUpdate(h, b, n);
    EVP_DigestFinal_ex(h, out, NULL);
    EVP_MD_CTX_free(h);
    return pe;
}

static int calc(const EVP_MD *md, intptr_t fd, uint32_t *cb, uint8_t *hash)
{
    uint32_t size = EVP_MD_get_size(md);
    if (!hash || *cb < size) { *cb = size; return 0; }
    size_t n;
    uint8_t *b = slurp((int)fd, &n);
    if (!b) return 0;
    RANGE cert;
    digest(b, n, md, hash, &cert);
    free(b);
    *cb = size;
    return 1;
}

int CryptCATAdminAcquireContext(ADMIN **ctx, void *subsystem, uint32_t flags)
{
    *ctx = malloc(sizeof **ctx);
    (*ctx)->md = EVP_sha1();
    return 1;
}

int CryptCATAdminAcquireContext2(ADMIN **ctx, void *subsystem, const uint16_t *hashAlg, void *policy, uint32_t flags)
{
    char name[16];
    ssize_t n = hashAlg ? conv("UTF-8", "UTF-16LE", hashAlg, 2 * wlen(hashAlg), name, sizeof name - 1) : -1;
    if (n < 0) return 0;
    name[n] = 0;
    const EVP_MD *md = !strcasecmp(name, "SHA256") ? EVP_sha256() : !strcasecmp(name, "SHA1") ? EVP_sha1() : NULL;
    if (!md) return 0;
    *ctx = malloc(sizeof **ctx);
    (*ctx)->md = md;
    return 1;
}

int CryptCATAdminReleaseContext(ADMIN *ctx, uint32_t flags) { free(ctx); return 1; }

int CryptCATAdminCalcHashFromFileHandle(intptr_t fd, uint32_t *cb, uint8_t *hash, uint32_t flags)
{
    return calc(EVP_sha1(), fd, cb, hash);
}

int CryptCATAdminCalcHashFromFileHandle2(ADMIN *ctx, intptr_t fd, uint32_t *cb, uint8_t *hash, uint32_t flags)
{
    return calc(ctx->md, fd, cb, hash);
}

static int cat_file(const struct dirent *d)
{
    size_t n = strlen(d->d_name);
    return n > 4 && !strcasecmp(d->d_name + n - 4, ".cat");
}

/* The catalog store is the folder CATROOT, else CatRoot beside this library; the first
 * catalog, by name, whose bytes hold the hash is the match. */
CATINFO *CryptCATAdminEnumCatalogFromHash(ADMIN *ctx, const uint8_t *hash, uint32_t cb, uint32_t flags, CATINFO **prev)
{
    char root[4096];
    Dl_info self;
    if (getenv("CATROOT")) snprintf(root, sizeof root, "%s", getenv("CATROOT"));
    else if (dladdr((void *)CryptCATAdminEnumCatalogFromHash, &self) && strrchr(self.dli_fname, '/'))
        snprintf(root, sizeof root, "%.*s/CatRoot", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname);
    else snprintf(root, sizeof root, "CatRoot");
    struct dirent **names;
    int count = scandir(root, &names, cat_file, alphasort);
    CATINFO *found = NULL;
    for (int i = 0; i < count; i++) {
        CATINFO c;
        snprintf(c.path, sizeof c.path, "%s/%s", root, names[i]->d_name);
        free(names[i]);
        size_t n;
        uint8_t *b = found ? NULL : slurp_path(c.path, &n);
        if (b && memmem(b, n, hash, cb)) *(found = malloc(sizeof c)) = c;
        free(b);
    }
    if (count >= 0) free(names);
    return found;
}

int CryptCATAdminReleaseCatalogContext(ADMIN *ctx, CATINFO *cat, uint32_t flags) { free(cat); return 1; }

int CryptCATCatalogInfoFromContext(CATINFO *cat, CATALOG_INFO *info, uint32_t flags)
{
    ssize_t n = conv("UTF-16LE", "UTF-8", cat->path, strlen(cat->path), info->wszCatalogFile, 2 * 259);
    if (n < 0) return 0;
    info->wszCatalogFile[n / 2] = 0;
    return 1;
}

/* Embedded signature: a certificate table that holds the file's Authenticode SHA-256 or SHA-1 digest. */
int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    const uint16_t *wpath = data->pFile->pcwszFilePath;
    char path[4096];
    ssize_t len = conv("UTF-8", "UTF-16LE", wpath, 2 * wlen(wpath), path, sizeof path - 1);
    if (len < 0) return (int32_t)CRYPT_E_FILE_ERROR;
    path[len] = 0;
    size_t n;
    uint8_t *b = slurp_path(path, &n);
    if (!b) return (int32_t)CRYPT_E_FILE_ERROR;
    uint8_t d256[32], d1[20];
    RANGE cert = { 0, 0 };
    uint32_t result = TRUST_E_NOSIGNATURE;
    if (digest(b, n, EVP_sha256(), d256, &cert) && cert.len && (size_t)cert.off + cert.len <= n) {
        /* The SHA-1 digest is only computed when the table doesn't hold the SHA-256 one. */
        int found = memmem(b + cert.off, cert.len, d256, 32) != NULL;
        if (!found) found = digest(b, n, EVP_sha1(), d1, &cert) && memmem(b + cert.off, cert.len, d1, 20);
        result = found ? 0 : TRUST_E_BAD_DIGEST;
    }
    free(b);
    return (int32_t)result;
}
