/* Stand-in for PX1x64, the native library behind Library.Hardware.PhysicalMemory that reads physical memory.
 * A plain stand-in: its "memory" is the file that the environment variable PX1X64_MEMORY names,
 * byte for byte from address 0; no file, or a read past its end, gives zeros. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* A2: copies count x unitSize bytes from the address into the buffer. */
void A2(uint64_t address, uint8_t *buffer, uint64_t count, uint64_t unitSize)
{
    uint64_t size = count * unitSize;
    memset(buffer, 0, size);
    const char *path = getenv("PX1X64_MEMORY");
    FILE *memory = path ? fopen(path, "rb") : NULL;
    if (!memory)
        return;
    if (fseek(memory, (long)address, SEEK_SET) == 0)
        fread(buffer, 1, size, memory);
    fclose(memory);
}

/* A1: the same bytes as a little-endian number; only the first of them goes to the out byte. */
int64_t A1(uint64_t address, uint8_t *buffer, uint64_t count, uint64_t unitSize)
{
    uint8_t bytes[8];
    uint64_t size = count * unitSize > 8 ? 8 : count * unitSize;
    int64_t value = 0;
    A2(address, bytes, 1, size);
    for (uint64_t i = size; i > 0; i--)
        value = (value << 8) | bytes[i - 1];
    *buffer = bytes[0];
    return value;
}
