/* Stand-in for the Windows kernel32 library: GetPrivateProfileString as IniFile calls it,
 * reading a real ini file. Backslashes in the path are taken as folder separators;
 * section and key names match without regard to case, as on Windows. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
	char *end;
	while (isspace((unsigned char)*s))
		s++;
	end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = '\0';
	return s;
}

static int copy_out(const char *value, char *ret, int size)
{
	int len = (int)strlen(value);
	if (size <= 0)
		return 0;
	if (len > size - 1)
		len = size - 1;
	memcpy(ret, value, len);
	ret[len] = '\0';
	return len;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *filePath)
{
	char path[4096], line[4096];
	int inSection = 0;
	FILE *f;
	char *p;

	snprintf(path, sizeof(path), "%s", filePath);
	for (p = path; *p; p++)
		if (*p == '\\')
			*p = '/';
	f = fopen(path, "r");
	if (f != NULL)
	{
		while (fgets(line, sizeof(line), f) != NULL)
		{
			char *s = trim(line);
			char *eq;
			if (*s == '[')
			{
				char *close = strchr(s, ']');
				if (close != NULL)
					*close = '\0';
				inSection = strcasecmp(trim(s + 1), section) == 0;
				continue;
			}
			eq = strchr(s, '=');
			if (!inSection || *s == ';' || eq == NULL)
				continue;
			*eq = '\0';
			if (strcasecmp(trim(s), key) == 0)
			{
				fclose(f);
				return copy_out(trim(eq + 1), ret, size);
			}
		}
		fclose(f);
	}
	return copy_out(def != NULL ? def : "", ret, size);
}
