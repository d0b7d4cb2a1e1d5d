/* Stand-in for the native recognition kernel (kernelapi), which cannot be had here: only the
   kRecFree that src/PInvoke.cs declares. */
#include <stdlib.h>

unsigned kRecFree(void *p)
{
	free(p);
	return 0;
}
