/* Stand-in for the native defragmentation engine behind MyDefrag: it reads the script of a
 * command line and walks its zones in timed steps, but moves no data. Every FileSelect of the
 * script is one zone; the environment serves as the engine's macros. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    pthread_mutex_t lock;
    int zoneCount;
    int zoneNumber;
    int percentage;
    int stop;
} Context;

void *MydInit(void) {
    Context *context = calloc(1, sizeof(Context));
    if (context) pthread_mutex_init(&context->lock, NULL);
    return context;
}

void MydCleanup(Context *context) {
    pthread_mutex_destroy(&context->lock);
    free(context);
}

/* Appends a line to the file named by MYDEFRAG_LOG, when it is set. */
static void appendLog(const char *line) {
    const char *name = getenv("MYDEFRAG_LOG");
    FILE *log = name ? fopen(name, "a") : NULL;
    if (log) {
        fprintf(log, "%s\n", line);
        fclose(log);
    }
}

/* Runs the script of "-r path" (quoted or not) on the volumes of each "-v X:". */
int MydRunCommandline(Context *context, const char *commandline) {
    char volumes[64], script[4096] = "", line[1024];
    int volumeCount = 0, zoneCount = 0;
    const char *p = commandline;
    while (*p) {
        while (*p == ' ') p++;
        if (!strncmp(p, "-v ", 3)) {
            for (p += 3; *p == ' '; p++) {}
            if (*p && volumeCount < (int)sizeof volumes) volumes[volumeCount++] = *p;
        } else if (!strncmp(p, "-r ", 3)) {
            for (p += 3; *p == ' '; p++) {}
            char end = *p == '"' ? '"' : ' ';
            if (end == '"') p++;
            const char *close = strchr(p, end);
            size_t length = close ? (size_t)(close - p) : strlen(p);
            if (length >= sizeof script) length = sizeof script - 1;
            memcpy(script, p, length);
            script[length] = '\0';
            p += length + (p[length] != '\0');
            continue;
        }
        while (*p && *p != ' ') p++;
    }

    FILE *file = fopen(script, "r");
    if (!file) return 1;
    while (fgets(line, sizeof line, file)) {
        for (char *found = strstr(line, "FileSelect"); found; found = strstr(found + 1, "FileSelect")) zoneCount++;
    }
    fclose(file);
    appendLog(commandline);

    pthread_mutex_lock(&context->lock);
    context->zoneCount = zoneCount;
    pthread_mutex_unlock(&context->lock);
    for (int volume = 0; volume < volumeCount; volume++) {
        for (int zone = 1; zone <= zoneCount; zone++) {
            for (int percentage = 0; percentage <= 100; percentage++) {
                pthread_mutex_lock(&context->lock);
                context->zoneNumber = zone;
                context->percentage = percentage;
                int stop = context->stop;
                pthread_mutex_unlock(&context->lock);
                if (stop) {
                    appendLog("stopped");
                    return 0;
                }
                usleep(30000);
            }
        }
    }
    return 0;
}

/* Copies input to output, at most size - 1 characters and a NUL, with each !NAME! replaced by
 * its value; a macro without a value stays as written. */
int MydReplaceMacros(Context *context, const char *input, char *output, int size) {
    char name[256], value[32];
    int length = 0;
    if (size <= 0) return 0;
    pthread_mutex_lock(&context->lock);
    while (*input) {
        const char *end = *input == '!' ? strchr(input + 1, '!') : NULL;
        const char *text = input;
        size_t textLength = end ? (size_t)(end - input + 1) : 1;
        if (end && textLength - 2 < sizeof name) {
            memcpy(name, input + 1, textLength - 2);
            name[textLength - 2] = '\0';
            int number = !strcmp(name, "ZoneCount") ? context->zoneCount
                : !strcmp(name, "ZoneNumber") ? context->zoneNumber
                : !strcmp(name, "ProgressPercentage") ? context->percentage : -1;
            if (number >= 0) snprintf(value, sizeof value, "%d", number);
            const char *found = number >= 0 ? value : getenv(name);
            if (found) {
                text = found;
                textLength = strlen(found);
            }
        }
        for (size_t i = 0; i < textLength && length < size - 1; i++) output[length++] = text[i];
        input += end ? end - input + 1 : 1;
    }
    output[length] = '\0';
    pthread_mutex_unlock(&context->lock);
    return length;
}

/* Asks the run in progress to stop and returns at once. */
int MydStop(Context *context, int timeout) {
    pthread_mutex_lock(&context->lock);
    context->stop = 1;
    pthread_mutex_unlock(&context->lock);
    return 0;
}
