/*
 * Stand-in for kernel32.dll's GetLongPathName (libkernel32.so, mapped by AGKPal.exe.config).
 * There are no short names here: the path is copied when that file exists.
 */
#include <string.h>
#include <unistd.h>

int GetLongPathName(const char *shortPath, char *longPath, int longPathBufSize)
{
	int len = strlen(shortPath);
	if (access(shortPath, F_OK) != 0 || len >= longPathBufSize)
	{
		return 0;
	}
	strcpy(longPath, shortPath);
	return len;
}
