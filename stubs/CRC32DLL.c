/*
 * Stand-in for CRC32DLL.dll, the native CRC library that src/Crc32.cs imports. It is not the
 * maker's library: a small replacement written from its callers, computing the CRC bit by bit.
 * setParameter keeps the parameters; getCRC computes the CRC of the data from them. Only the
 * direct form of the initial value is used (the program passes nDirect = 1).
 * Build: cc -shared -fPIC -o CRC32DLL.dll CRC32DLL.c
 */
#include <stdint.h>

static int32_t order, direct, refin, refout;
static uint32_t polynom, crcinit, crcxor;

static uint32_t reflect(uint32_t value, int bits)
{
    uint32_t result = 0;
    for (int i = 0; i < bits; i++)
    {
        result = (result << 1) | (value & 1);
        value >>= 1;
    }
    return result;
}

void setParameter(int32_t nOrder, uint32_t nPolynom, int32_t nDirect, uint32_t nCrcinit,
                  uint32_t nCrcxor, int32_t nRefin, int32_t nRefout)
{
    order = nOrder;
    polynom = nPolynom;
    direct = nDirect;
    crcinit = nCrcinit;
    crcxor = nCrcxor;
    refin = nRefin;
    refout = nRefout;
}

uint32_t getCRC(const uint8_t *data, uint32_t length)
{
    uint32_t mask = order >= 32 ? 0xFFFFFFFFu : (1u << order) - 1;
    uint32_t high = 1u << (order - 1);
    uint32_t crc = crcinit & mask;

    for (uint32_t i = 0; i < length; i++)
    {
        uint32_t c = refin ? reflect(data[i], 8) : data[i];
        for (uint32_t j = 0x80; j; j >>= 1)
        {
            uint32_t bit = crc & high;
            crc = (crc << 1) & mask;
            if (c & j)
                bit ^= high;
            if (bit)
                crc ^= polynom;
        }
    }
    if (refout)
        crc = reflect(crc, order);
    return (crc ^ crcxor) & mask;
}
