/* Stand-in for WinSparkle, the Windows updater library, with only the calls the shell makes. It keeps
   what it is given and prints each call on stderr. A check reads the appcast at the feed, which is a
   local file path here (there is no network), and compares its highest sparkle:version with the build. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include "utf16.h"

static char *feed = "", *build = "0";
static int (*can_shutdown)(void);
static void (*shutdown_request)(void);

void win_sparkle_set_appcast_url(const char *url)
{
    feed = strdup(url);
    fprintf(stderr, "WinSparkle: feed %s\n", feed);
}

/* An Ed25519 public key is 32 bytes: 43 base64 characters and one '='. */
int win_sparkle_set_eddsa_public_key(const char *key)
{
    size_t length = strlen(key), data = strspn(key, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
    int ok = length % 4 == 0 && strspn(key + data, "=") == length - data && length - data <= 2 && data * 6 / 8 == 32;
    fprintf(stderr, "WinSparkle: EdDSA key %s %s\n", key, ok ? "accepted" : "refused");
    return ok;
}

void win_sparkle_set_app_details(const uint16_t *company, const uint16_t *app, const uint16_t *version)
{
    char *c = utf8(company), *a = utf8(app), *v = utf8(version);
    fprintf(stderr, "WinSparkle: company %s, app %s, version %s\n", c, a, v);
    free(c), free(a), free(v);
}

void win_sparkle_set_app_build_version(const uint16_t *version)
{
    build = utf8(version);
    fprintf(stderr, "WinSparkle: build %s\n", build);
}

void win_sparkle_set_automatic_check_for_updates(int on) { fprintf(stderr, "WinSparkle: automatic checks %s\n", on ? "on" : "off"); }
void win_sparkle_set_can_shutdown_callback(int (*callback)(void)) { can_shutdown = callback; }
void win_sparkle_set_shutdown_request_callback(void (*callback)(void)) { shutdown_request = callback; }
void win_sparkle_init(void) { fprintf(stderr, "WinSparkle: init\n"); }
void win_sparkle_cleanup(void) { fprintf(stderr, "WinSparkle: cleanup\n"); }

static void *check(void *unused)
{
    static char appcast[1 << 16];
    FILE *file = fopen(feed, "r");
    if (!file) { fprintf(stderr, "WinSparkle: can't read the appcast %s\n", feed); return NULL; }
    appcast[fread(appcast, 1, sizeof appcast - 1, file)] = 0;
    fclose(file);
    long long newest = -1;
    for (char *at = appcast; (at = strstr(at, "sparkle:version")); ) {
        at += strlen("sparkle:version");
        long long version = strtoll(at + strspn(at, "=\"'> \t\n"), NULL, 10);
        if (version > newest) newest = version;
    }
    if (newest <= atoll(build)) { fprintf(stderr, "WinSparkle: build %s is up to date\n", build); return NULL; }
    fprintf(stderr, "WinSparkle: version %lld is newer than build %s; it would install it\n", newest, build);
    if (can_shutdown && can_shutdown() == 1 && shutdown_request) {
        fprintf(stderr, "WinSparkle: asking the app to shut down\n");
        shutdown_request();
    }
    return NULL;
}

void win_sparkle_check_update_with_ui(void)
{
    pthread_t thread;
    fprintf(stderr, "WinSparkle: checking %s\n", feed);
    if (pthread_create(&thread, NULL, check, NULL) == 0) pthread_detach(thread);
}
