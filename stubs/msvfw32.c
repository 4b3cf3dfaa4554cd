/*
 * Stand-in for msvfw32.dll's ICOpen, ICClose and ICSendMessage (libmsvfw32.so), with one
 * installed video codec that keeps its state per handle.  The codec's configure dialog is
 * not rebuilt: when VFW_STUB_CONFIGURE names a file, ICM_CONFIGURE takes that file's bytes
 * as the settings the user chose; otherwise the dialog was cancelled and the state stays.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ICM_GETSTATE	0x5000
#define ICM_SETSTATE	0x5001
#define ICM_CONFIGURE	0x500A
#define ICERR_OK	0
#define ICERR_UNSUPPORTED	-1

typedef struct
{
	intptr_t size;
	char *state;
} Codec;

void *ICOpen(int fccType, int fccHandler, unsigned int wMode)
{
	return calloc(1, sizeof(Codec));
}

int ICClose(Codec *hic)
{
	free(hic->state);
	free(hic);
	return ICERR_OK;
}

static void SetState(Codec *hic, const char *state, intptr_t size)
{
	hic->state = realloc(hic->state, size);
	memcpy(hic->state, state, size);
	hic->size = size;
}

intptr_t ICSendMessage(Codec *hic, unsigned int msg, intptr_t dw1, intptr_t dw2)
{
	const char *file = getenv("VFW_STUB_CONFIGURE");
	FILE *f;
	char buf[65536];

	switch (msg)
	{
	case ICM_GETSTATE:
		if (dw1 == 0)
		{
			return hic->size;
		}
		memcpy((char *)dw1, hic->state, dw2 < hic->size ? dw2 : hic->size);
		return ICERR_OK;
	case ICM_SETSTATE:
		SetState(hic, (const char *)dw1, dw2);
		return dw2;
	case ICM_CONFIGURE:
		if (file != NULL && (f = fopen(file, "rb")) != NULL)
		{
			SetState(hic, buf, fread(buf, 1, sizeof(buf), f));
			fclose(f);
		}
		return ICERR_OK;
	}
	return ICERR_UNSUPPORTED;
}
