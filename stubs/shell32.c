/* Stand-in for Windows' shell32.dll: SHChangeNotify tells no shell anything here, it only
   writes the event and flags it got to standard error. */
#include <stdio.h>

void SHChangeNotify(unsigned int wEventId, unsigned int uFlags, void *dwItem1, void *dwItem2)
{
    fprintf(stderr, "SHChangeNotify event 0x%08x flags 0x%x\n", wEventId, uFlags);
}
