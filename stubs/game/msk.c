/* Stand-in for the game client MSK.exe, which can't run here. A native program, so that the launcher's
 * Process.GetProcessesByName("MSK") finds it under Mono. In its working folder it consumes the launcher's
 * handoff file AzureAutoLogin.tmp ("user<TAB>hash": read, then deleted), appends to MSK.log the login it
 * read and the Width and Height it finds in Kaotic.ini, and stays up for MSK_SECONDS seconds (90 when
 * unset), as a game that keeps running would. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

/* The value of "key=value" in the ini, keys matched in any case, spaces around both trimmed. */
static int ini_value(const char *path, const char *key, char *out, size_t size)
{
    char line[512];
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        char *k = line, *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        while (*k == ' ' || *k == '\t') k++;
        for (char *e = eq - 1; e >= k && (*e == ' ' || *e == '\t'); e--) *e = 0;
        if (strcasecmp(k, key) != 0) continue;
        char *v = eq + 1;
        while (*v == ' ' || *v == '\t') v++;
        v[strcspn(v, "\r\n")] = 0;
        snprintf(out, size, "%s", v);
        fclose(f);
        return 1;
    }
    fclose(f);
    return 0;
}

int main(void)
{
    char login[256] = "", width[32] = "-", height[32] = "-", stamp[32];
    FILE *handoff = fopen("AzureAutoLogin.tmp", "r");
    if (handoff) {
        if (!fgets(login, sizeof login, handoff)) login[0] = 0;
        fclose(handoff);
        remove("AzureAutoLogin.tmp");
        login[strcspn(login, "\r\n")] = 0;
        char *tab = strchr(login, '\t');
        if (tab) *tab = ' ';
    }
    ini_value("Kaotic.ini", "Width", width, sizeof width);
    ini_value("Kaotic.ini", "Height", height, sizeof height);

    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    FILE *log = fopen("MSK.log", "a");
    if (log) {
        fprintf(log, "%s started, login: %s, Width=%s Height=%s\n", stamp, login[0] ? login : "(none)", width, height);
        fclose(log);
    }

    const char *seconds = getenv("MSK_SECONDS");
    sleep(seconds ? (unsigned)atoi(seconds) : 90);
    return 0;
}
