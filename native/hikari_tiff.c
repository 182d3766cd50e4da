/*
 * libhikari_tiff: fixed-type wrappers around libtiff's variadic TIFFSetField, so that
 * FaxDocumentConverter can set tags through P/Invoke without passing C varargs from .NET.
 * Integer tags (uint16 or uint32 in libtiff) are read by TIFFSetField as int/uint32 varargs;
 * rational tags (resolutions) are read as double.
 */
#include <stdint.h>
#include <tiffio.h>

int hikari_tiff_set_uint(TIFF *tiff, uint32_t tag, uint32_t value)
{
    if (tiff == NULL)
        return 0;
    return TIFFSetField(tiff, tag, value);
}

int hikari_tiff_set_double(TIFF *tiff, uint32_t tag, double value)
{
    if (tiff == NULL)
        return 0;
    return TIFFSetField(tiff, tag, value);
}
