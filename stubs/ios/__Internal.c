/* Stand-in for the iOS side of IosMgr's [DllImport("__Internal")] (built into lib__Internal.so):
   each function prints its name and arguments; IosLastCall gives the last one to the host. */
#include <stdio.h>

static char last_call[1024];

static void record(void)
{
    printf("%s\n", last_call);
    fflush(stdout);
}

const char *IosLastCall(void) { return last_call; }

void IosStartLocationServer(void)
{
    snprintf(last_call, sizeof last_call, "IosStartLocationServer()");
    record();
}

void IosStopLocationServer(void)
{
    snprintf(last_call, sizeof last_call, "IosStopLocationServer()");
    record();
}

void ShareByIos(int scene, int type, const char *content, const char *description)
{
    snprintf(last_call, sizeof last_call, "ShareByIos(%d, %d, %s, %s)", scene, type, content, description);
    record();
}

void IosChoosePhoto(void)
{
    snprintf(last_call, sizeof last_call, "IosChoosePhoto()");
    record();
}

void registerToken(void)
{
    snprintf(last_call, sizeof last_call, "registerToken()");
    record();
}
