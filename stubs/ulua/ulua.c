/* Stand-in for ulua's native plugin: the LZMA and file-saving requests that AsyncUtil imports.
   Each *_async call does its work before it returns and keeps the result under a new key. */
#include <lzma.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int *results = NULL;
static int capacity = 0;

/* Stores a result and returns its key (index + 1); a freed slot holds -1000. */
static int keep_result(int result)
{
    int i;
    for (i = 0; i < capacity; i++)
    {
        if (results[i] == -1000)
        {
            results[i] = result;
            return i + 1;
        }
    }
    results = realloc(results, sizeof(int) * (capacity + 16));
    for (i = capacity; i < capacity + 16; i++)
    {
        results[i] = -1000;
    }
    results[capacity] = result;
    capacity += 16;
    return capacity - 15;
}

/* The input is PIPLZ: "PIPLZ", the raw length (4 bytes), then an LZMA-alone stream. */
static int decompress(const unsigned char *indata, unsigned int inlen, unsigned char *outdata, unsigned int outlen)
{
    lzma_stream strm = LZMA_STREAM_INIT;
    lzma_ret ret;
    if (inlen < 9 || memcmp(indata, "PIPLZ", 5) != 0)
    {
        return -1;
    }
    if (lzma_alone_decoder(&strm, UINT64_MAX) != LZMA_OK)
    {
        return -2;
    }
    strm.next_in = indata + 9;
    strm.avail_in = inlen - 9;
    strm.next_out = outdata;
    strm.avail_out = outlen;
    do
    {
        ret = lzma_code(&strm, LZMA_FINISH);
    } while (ret == LZMA_OK && strm.avail_out > 0);
    lzma_end(&strm);
    if ((ret != LZMA_OK && ret != LZMA_STREAM_END) || strm.total_out != outlen)
    {
        return -3;
    }
    return 0;
}

int lzma_decompress_async(const unsigned char *indata, unsigned int inlen, unsigned char *outdata, unsigned int outlen)
{
    return keep_result(decompress(indata, inlen, outdata, outlen));
}

int lzma_decompress_check_finished(int reqKey)
{
    return 1;
}

int lzma_decompress_get_result(int reqKey)
{
    return results[reqKey - 1];
}

void lzma_decompress_free_request(int reqKey)
{
    results[reqKey - 1] = -1000;
}

int save_file_async(const char *path, const unsigned char *data, unsigned int len)
{
    FILE *f = fopen(path, "wb");
    int result = -1;
    if (f != NULL)
    {
        result = fwrite(data, 1, len, f) == len ? 0 : -2;
        if (fclose(f) != 0)
        {
            result = -3;
        }
    }
    return keep_result(result);
}

int save_file_check_finished(int reqKey)
{
    return 1;
}

int save_file_get_result(int reqKey)
{
    return results[reqKey - 1];
}

void save_file_free_request(int reqKey)
{
    results[reqKey - 1] = -1000;
}
