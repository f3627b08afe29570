/*
 * Stand-in for wn_bin2wni.exe, the outside converter that the Models dialog
 * (EditModelForm.ProcessCRC) runs. It is not the maker's tool: a small replacement written from
 * its caller, taking only the options the program passes. It reads the Intel HEX file named after
 * -filein and writes the file named after -fileout: a 512-byte header (lowest address and image
 * size as 32-bit little-endian words, the rest zero), then the image from the lowest to the
 * highest address the records fill, gaps filled with the -fillout byte (HFF is 0xFF).
 * On an error it writes nothing, prints one line on standard output and exits 1.
 * Build: cc -o wn_bin2wni.exe wn_bin2wni.c
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HEADER_SIZE 512

struct record
{
    unsigned long address;
    unsigned int length;
    unsigned char data[255];
};

static const char *option(int argc, char **argv, const char *name)
{
    for (int i = 1; i + 1 < argc; i++)
        if (strcmp(argv[i], name) == 0)
            return argv[i + 1];
    return NULL;
}

static int hexbyte(const char *s)
{
    unsigned int value;
    if (!isxdigit((unsigned char)s[0]) || !isxdigit((unsigned char)s[1]) || sscanf(s, "%2x", &value) != 1)
        return -1;
    return (int)value;
}

static void put32(unsigned char *p, unsigned long v)
{
    for (int i = 0; i < 4; i++)
        p[i] = (unsigned char)(v >> (8 * i));
}

int main(int argc, char **argv)
{
    const char *filein = option(argc, argv, "-filein");
    const char *fileout = option(argc, argv, "-fileout");
    const char *fillout = option(argc, argv, "-fillout");
    const char *report = option(argc, argv, "-report");
    int fill = fillout && (fillout[0] == 'H' || fillout[0] == 'h') ? (int)strtol(fillout + 1, NULL, 16) : 0xFF;

    if (!filein || !fileout)
    {
        printf("usage: -filein <hex file> -fileout <wni file> [-fillout Hxx] [-report on]\n");
        return 1;
    }
    FILE *in = fopen(filein, "r");
    if (!in)
    {
        printf("cannot open input file %s\n", filein);
        return 1;
    }

    struct record *records = NULL;
    size_t count = 0, capacity = 0;
    unsigned long base = 0, low = 0, high = 0;
    char line[1024];
    int lineno = 0, done = 0;
    while (!done && fgets(line, sizeof line, in))
    {
        lineno++;
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        size_t n = strlen(line);
        unsigned char bytes[260];
        int ok = line[0] == ':' && n >= 11 && n % 2 == 1 && (n - 1) / 2 <= sizeof bytes;
        for (size_t i = 0; ok && i < (n - 1) / 2; i++)
        {
            int b = hexbyte(line + 1 + 2 * i);
            ok = b >= 0;
            bytes[i] = (unsigned char)b;
        }
        if (!ok || (n - 1) / 2 != bytes[0] + 5u || ((bytes[3] == 0x02 || bytes[3] == 0x04) && bytes[0] != 2))
        {
            printf("%s: bad record at line %d\n", filein, lineno);
            fclose(in);
            return 1;
        }
        unsigned char sum = 0;
        for (size_t i = 0; i < (n - 1) / 2; i++)
            sum += bytes[i];
        if (sum != 0)
        {
            printf("%s: bad checksum at line %d\n", filein, lineno);
            fclose(in);
            return 1;
        }

        unsigned int length = bytes[0];
        unsigned long offset = ((unsigned long)bytes[1] << 8) | bytes[2];
        unsigned long value = ((unsigned long)bytes[4] << 8) | bytes[5];
        switch (bytes[3])
        {
        case 0x00:
            if (length == 0)
                break;
            if (count == capacity)
            {
                capacity = capacity ? capacity * 2 : 64;
                records = realloc(records, capacity * sizeof *records);
            }
            records[count].address = base + offset;
            records[count].length = length;
            memcpy(records[count].data, bytes + 4, length);
            if (count == 0 || base + offset < low)
                low = base + offset;
            if (count == 0 || base + offset + length > high)
                high = base + offset + length;
            count++;
            break;
        case 0x01:
            done = 1;
            break;
        case 0x02:
            base = value << 4;
            break;
        case 0x04:
            base = value << 16;
            break;
        case 0x03:
        case 0x05:
            break;
        default:
            printf("%s: bad record type %02X at line %d\n", filein, bytes[3], lineno);
            fclose(in);
            return 1;
        }
    }
    fclose(in);

    unsigned long size = high - low;
    unsigned char *image = malloc(HEADER_SIZE + size);
    if (!image)
    {
        printf("%s: image of %lu bytes is too large\n", filein, size);
        return 1;
    }
    memset(image, 0, HEADER_SIZE);
    memset(image + HEADER_SIZE, fill, size);
    put32(image, low);
    put32(image + 4, size);
    for (size_t i = 0; i < count; i++)
        memcpy(image + HEADER_SIZE + (records[i].address - low), records[i].data, records[i].length);

    FILE *out = fopen(fileout, "wb");
    if (!out || fwrite(image, 1, HEADER_SIZE + size, out) != HEADER_SIZE + size || fclose(out) != 0)
    {
        printf("cannot write output file %s\n", fileout);
        return 1;
    }
    if (report && strcmp(report, "on") == 0)
        printf("%s -> %s: %lu bytes from 0x%08lX\n", filein, fileout, size, low);
    return 0;
}
