/*
 * Stand-in for the product's native runtime library Cryptlib.dll, which can't be had, built as
 * libCryptlib.so. NativeLibraryLoader calls ab with the calling assembly's path (a BSTR, which
 * Mono passes as a UTF-16 string); there is nothing for it to do here.
 */
#include <stdint.h>

void ab(const uint16_t *assembly_path)
{
    (void)assembly_path;
}
