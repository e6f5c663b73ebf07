/* 替身：代替原生的 ZipDLL.dll（Delphi，本机无法获得）。
 * GetSqlData：用 zlib 压缩 ASource，压缩后的字节以 Base64 文本写入 ADest，以 NUL 结尾，
 * 连同 NUL 不超过 ADestSize 字节；放不下时写入空串。 */
#include <stdlib.h>
#include <string.h>
#include <zlib.h>

void GetSqlData(const char *ASource, char *ADest, int ADestSize)
{
    static const char table[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    uLong size = strlen(ASource);
    uLongf zsize = compressBound(size);
    unsigned char *z = malloc(zsize);
    long i, n = 0;

    if (ADestSize < 1) return;
    ADest[0] = 0;
    if (z == NULL || compress2(z, &zsize, (const Bytef *)ASource, size, Z_BEST_COMPRESSION) != Z_OK
        || (long)(zsize + 2) / 3 * 4 + 1 > ADestSize) {
        free(z);
        return;
    }
    for (i = 0; i < (long)zsize; i += 3) {
        unsigned long v = (unsigned long)z[i] << 16 | (i + 1 < (long)zsize ? z[i + 1] << 8 : 0) | (i + 2 < (long)zsize ? z[i + 2] : 0);
        ADest[n++] = table[v >> 18 & 63];
        ADest[n++] = table[v >> 12 & 63];
        ADest[n++] = i + 1 < (long)zsize ? table[v >> 6 & 63] : '=';
        ADest[n++] = i + 2 < (long)zsize ? table[v & 63] : '=';
    }
    ADest[n] = 0;
    free(z);
}
