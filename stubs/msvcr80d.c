/* Stand-in for the debug C runtime's OrphanAll (msvcr80d.dll), built into libmsvcr80d.so.
   It detaches every iterator registered with a container: the container starts with a pointer
   to its proxy, the proxy holds the container and the first iterator, and each iterator holds
   the proxy and the next iterator. */
#include <stddef.h>

struct iterator { void *proxy; struct iterator *next; };
struct proxy { void *container; struct iterator *first; };

void OrphanAll(struct proxy **container)
{
    struct proxy *proxy = *container;
    if (proxy == NULL)
        return;
    for (struct iterator *it = proxy->first; it != NULL; it = it->next)
        it->proxy = NULL;
    proxy->first = NULL;
}
