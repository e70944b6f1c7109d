/*
 * Stand-in for the Windows Service Control Manager (advapi32.dll), for machines that have none.
 * It exports only the four functions that NormeTor calls. Opening the manager needs administrator
 * rights, which here means effective user root; no service is really registered or run.
 */
#include <errno.h>
#include <stdlib.h>
#include <unistd.h>

enum { MANAGER_HANDLE = 1, SERVICE_HANDLE = 2 };

typedef struct
{
    int kind;
} Handle;

static void *new_handle(int kind)
{
    Handle *handle = malloc(sizeof(Handle));
    if (handle != NULL)
    {
        handle->kind = kind;
    }
    return handle;
}

void *OpenSCManager(const char *machineName, const char *databaseName, unsigned int desiredAccess)
{
    if (geteuid() != 0)
    {
        errno = EACCES;
        return NULL;
    }
    return new_handle(MANAGER_HANDLE);
}

void *CreateService(void *manager, const char *serviceName, const char *displayName,
                    unsigned int desiredAccess, unsigned int serviceType, unsigned int startType,
                    unsigned int errorControl, const char *binaryPathName, const char *loadOrderGroup,
                    unsigned int *tagId, const char *dependencies, const char *serviceStartName,
                    const char *password)
{
    if (manager == NULL || ((Handle *)manager)->kind != MANAGER_HANDLE)
    {
        errno = EINVAL;
        return NULL;
    }
    return new_handle(SERVICE_HANDLE);
}

int DeleteService(void *service)
{
    if (service == NULL || ((Handle *)service)->kind != SERVICE_HANDLE)
    {
        errno = EINVAL;
        return 0;
    }
    return 1;
}

int CloseServiceHandle(void *handle)
{
    if (handle == NULL)
    {
        errno = EINVAL;
        return 0;
    }
    free(handle);
    return 1;
}
