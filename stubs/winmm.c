/*
 * Stand-in for winmm.dll's mmioStringToFOURCC (libwinmm.so): packs up to four
 * characters, space-padded, first character in the low byte.
 */
#include <ctype.h>
#include <string.h>

#define MMIO_TOUPPER 0x10

int mmioStringToFOURCC(const char *sz, int uFlags)
{
	unsigned int fourcc = 0;
	int len = strlen(sz);
	int i;
	for (i = 0; i < 4; i++)
	{
		int c = i < len ? (unsigned char)sz[i] : ' ';
		fourcc |= (unsigned int)(uFlags & MMIO_TOUPPER ? toupper(c) : c) << (8 * i);
	}
	return (int)fourcc;
}
