/* Stand-in for the two kernel32 calls that src/Program.cs makes, GetUserGeoID and GetGeoInfo,
   for Mono on Linux (src/App.config maps kernel32.dll to this library).
   The user's nation is the territory of the locale, LC_ALL, else LANG: de_DE.UTF-8 gives DE.
   A geo id here holds the territory's two letters, one a byte. */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>

#define GEO_ISO2 4

static int IsGeoLetter(int c)
{
    return c >= 'A' && c <= 'Z';
}

int GetUserGeoID(unsigned int geoClass)
{
    const char *locale = getenv("LC_ALL");
    const char *territory;

    if (locale == NULL || *locale == '\0')
    {
        locale = getenv("LANG");
    }
    if (locale == NULL || (territory = strchr(locale, '_')) == NULL
        || !isalpha((unsigned char)territory[1]) || !isalpha((unsigned char)territory[2]))
    {
        return -1;
    }
    return toupper((unsigned char)territory[1]) << 8 | toupper((unsigned char)territory[2]);
}

int GetGeoInfo(int geoId, unsigned int geoType, char *geoData, int size, int language)
{
    if (geoType != GEO_ISO2 || size < 3 || !IsGeoLetter(geoId >> 8) || !IsGeoLetter(geoId & 0xFF))
    {
        return 0;
    }
    geoData[0] = (char)(geoId >> 8);
    geoData[1] = (char)(geoId & 0xFF);
    geoData[2] = '\0';
    return 3;
}
