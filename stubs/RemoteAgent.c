/* Stand-in for RemoteAgent.dll, which logs on to a scanned machine and reads its agent's registry
   values; these machines cannot have it. In place of the network it reads the machines that it
   can reach from the INI file that REMOTEAGENT_HOSTS names: one section per IP, with the keys
   UserName and Password and the values to report, InstallStatus, OSType, OSName, RegID and
   Version. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file);

/* A value no INI line can hold marks a key that the host lacks. */
static const char *missing = "\n";

static void put(char *buffer, const char *text)
{
    snprintf(buffer, 255, "%s", text);
}

static int read_value(const char *hosts, const char *ip, const char *key, char *value)
{
    GetPrivateProfileString(ip, key, missing, value, 255, hosts);
    return strcmp(value, missing) != 0;
}

static void report(const char *hosts, const char *ip, const char *key, char *buffer)
{
    char value[255];
    if (read_value(hosts, ip, key, value))
        put(buffer, value);
}

int CheckSetupInstalled(char *ip, char *userName, char *pwd, char *hostName, char *reg32Path, char *reg64Path,
                        char *regKey, int rrFlag, char *installStatus, char *osType, char *osName, char *regId,
                        char *version, char *errMsg, unsigned short *errCode)
{
    const char *hosts = getenv("REMOTEAGENT_HOSTS");
    char user[255], password[255];
    if (hosts == NULL || !read_value(hosts, ip, "UserName", user)) {
        put(errMsg, "The RPC server is unavailable.");
        *errCode = 1722;
        return 0;
    }
    if (!read_value(hosts, ip, "Password", password) || strcmp(user, userName) != 0 || strcmp(password, pwd) != 0) {
        put(errMsg, "The user name or password is incorrect.");
        *errCode = 1326;
        return 0;
    }
    report(hosts, ip, "InstallStatus", installStatus);
    report(hosts, ip, "OSType", osType);
    report(hosts, ip, "OSName", osName);
    report(hosts, ip, "RegID", regId);
    report(hosts, ip, "Version", version);
    return 1;
}
