/*
 * Stand-in for ads_queueexpr of the CAD host's native acad.exe: the host is a whole program and is
 * not rebuilt here. Nothing is evaluated; each queued AutoLISP expression is appended as one UTF-8
 * line to the file that the environment variable ACAD_QUEUE_LOG names, or else written to standard
 * output.
 */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>

#define RTNORM 5100

/*
 * The expression comes as a UTF-16 string that ends at a NUL character.
 */
int ads_queueexpr(const unsigned char *expr)
{
	size_t length = 0;
	while (expr[length] != 0 || expr[length + 1] != 0)
		length += 2;

	size_t left = length * 2;
	char *text = malloc(left + 1), *end = text;
	char *in = (char *)expr;
	iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
	iconv(utf8, &in, &length, &end, &left);
	iconv_close(utf8);

	const char *logName = getenv("ACAD_QUEUE_LOG");
	FILE *out = logName != NULL ? fopen(logName, "a") : stdout;
	if (out != NULL)
	{
		fwrite(text, 1, end - text, out);
		fputc('\n', out);
		if (out == stdout)
			fflush(out);
		else
			fclose(out);
	}
	free(text);
	return RTNORM;
}
