/* Stand-in for the native PDF engine (recpdf), which cannot be had here: the entry points that
   src/PInvoke.cs declares, doing the PDF work through libqpdf. Strings from .NET arrive as
   UTF-16, except in rPdfUndoLastUpdate, and return codes are RECERR's numbers. */
#define _GNU_SOURCE
#include <ctype.h>
#include <iconv.h>
#include <qpdf/qpdf-c.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

enum { OK = 0, STARTED_WARN = 0x10001, NOT_STARTED = 0x80010001u, FILE_ERR, PASSWORD_ERR, PARAM_ERR, NO_MORE_FILES, NOTHING_TO_UNDO };

typedef struct { int refs, cmds; qpdf_data q; char *path, *pw; uint16_t *wpath; } Doc;

static int started;
static const char *commands[] = { "linearize", "compress" };

static size_t wlen(const uint16_t *s)
{
	size_t n = 0;
	while (s[n]) n++;
	return n;
}

static char *u8(const uint16_t *s)
{
	if (!s) return NULL;
	size_t in = 2 * wlen(s), out = 2 * in;
	char *o = calloc(out + 1, 1), *i = (char *)s, *p = o;
	iconv_t c = iconv_open("UTF-8", "UTF-16LE");
	iconv(c, &i, &in, &p, &out);
	iconv_close(c);
	return o;
}

static char *slurp(const char *path, long *n)
{
	FILE *f = fopen(path, "rb");
	if (!f) return NULL;
	fseek(f, 0, SEEK_END);
	*n = ftell(f);
	rewind(f);
	char *b = malloc(*n + 1);
	*n = fread(b, 1, *n, f);
	fclose(f);
	return b;
}

/* Reads a PDF from its file, or from buf when given; the caller cleans up *q either way. */
static unsigned rd(qpdf_data *q, const char *path, const char *pw, const char *buf, long n)
{
	*q = qpdf_init();
	qpdf_silence_errors(*q);
	qpdf_set_suppress_warnings(*q, 1);
	if (!((buf ? qpdf_read_memory(*q, path, buf, n, pw) : qpdf_read(*q, path, pw)) & QPDF_ERRORS)) return OK;
	return qpdf_get_error_code(*q, qpdf_get_error(*q)) == qpdf_e_password ? PASSWORD_ERR : FILE_ERR;
}

/* cmds is a bit set over commands[]. */
static unsigned wr(qpdf_data q, const char *path, int cmds)
{
	if (qpdf_init_write(q, path) & QPDF_ERRORS) return FILE_ERR;
	qpdf_set_linearization(q, cmds & 1);
	if (cmds & 2) qpdf_set_object_stream_mode(q, qpdf_o_generate);
	return qpdf_write(q) & QPDF_ERRORS ? FILE_ERR : OK;
}

static long long num(qpdf_data q, qpdf_oh dict, const char *key, long long fallback)
{
	qpdf_oh_get_value_as_longlong(q, qpdf_oh_get_key_if_dict(q, dict, key), &fallback);
	return fallback;
}

static size_t pages(Doc *d)
{
	return qpdf_get_num_pages(d->q);
}

static void unref(Doc *d)
{
	if (--d->refs) return;
	qpdf_cleanup(&d->q);
	free(d->path);
	free(d->pw);
	free(d->wpath);
	free(d);
}

unsigned rPdfInit(void)
{
	if (started) return STARTED_WARN;
	started = 1;
	return OK;
}

unsigned rPdfQuit(void)
{
	if (!started) return NOT_STARTED;
	started = 0;
	return OK;
}

unsigned rPdfOpenW(const uint16_t *file, const uint16_t *pw, Doc **out)
{
	*out = NULL;
	if (!started) return NOT_STARTED;
	Doc *d = calloc(1, sizeof *d);
	size_t n = 2 * wlen(file) + 2;
	d->refs = 1;
	d->path = u8(file);
	d->pw = u8(pw);
	d->wpath = memcpy(malloc(n), file, n);
	unsigned rc = rd(&d->q, d->path, d->pw, NULL, 0);
	if (rc) unref(d);
	else *out = d;
	return rc;
}

unsigned rPdfOptOpenW(const uint16_t *file, const uint16_t *pw, Doc **out)
{
	return rPdfOpenW(file, pw, out);
}

unsigned rPdfClose(Doc *d)
{
	if (!d) return PARAM_ERR;
	unref(d);
	return OK;
}

unsigned rPdfGetPageCount(Doc *d, size_t *n)
{
	*n = pages(d);
	return OK;
}

unsigned rPdfFileHasText(Doc *d, size_t pos, uint8_t *has)
{
	unsigned char *b = NULL;
	size_t n = 0;
	if (pos >= pages(d)) return PARAM_ERR;
	qpdf_oh_get_page_content_data(d->q, qpdf_get_page_n(d->q, pos), &b, &n);
	/* A text-showing operator: Tj or TJ standing as a token of its own. */
	*has = 0;
	for (size_t i = 0; i + 1 < n; i++)
		if (b[i] == 'T' && (b[i + 1] == 'j' || b[i + 1] == 'J') && (!i || !isalnum(b[i - 1])) && (i + 2 == n || !isalnum(b[i + 2]))) *has = 1;
	free(b);
	return OK;
}

unsigned rPdfGetPathW(Doc *d, uint16_t *buf, size_t size)
{
	size_t n = wlen(d->wpath) + 1;
	if (n > size) return PARAM_ERR;
	memcpy(buf, d->wpath, 2 * n);
	return OK;
}

unsigned rPdfCompactW(const uint16_t *src, const uint16_t *dst)
{
	if (!started) return NOT_STARTED;
	char *s = u8(src), *o = u8(dst);
	qpdf_data q;
	unsigned rc = rd(&q, s, NULL, NULL, 0);
	if (!rc) rc = wr(q, o, 2);
	qpdf_cleanup(&q);
	free(s);
	free(o);
	return rc;
}

/* Cuts the file just after the %%EOF before the last one. */
unsigned rPdfUndoLastUpdate(const char *file, const char *pw)
{
	if (!started) return NOT_STARTED;
	qpdf_data q;
	long n, i, last = -1;
	unsigned rc = rd(&q, file, pw, NULL, 0);
	qpdf_cleanup(&q);
	if (rc) return rc;
	char *b = slurp(file, &n);
	if (!b) return FILE_ERR;
	for (i = n - 5; i >= 0; i--)
		if (!memcmp(b + i, "%%EOF", 5)) {
			if (last >= 0) break;
			last = i;
		}
	free(b);
	if (i < 0) return NOTHING_TO_UNDO;
	return truncate(file, i + 5) ? FILE_ERR : OK;
}

unsigned rPdfGetPDFSecurityInfoW(const uint16_t *file, int *encryption, size_t *keySize, int *restrictions, uint8_t *master, uint8_t *user)
{
	if (!started) return NOT_STARTED;
	char *path = u8(file), *b;
	long n;
	qpdf_data q, t;
	unsigned rc = FILE_ERR;
	if ((b = slurp(path, &n))) {
		/* The /Encrypt dictionary is itself never encrypted: renaming its key in the trailer lets
		   libqpdf read the file as unencrypted, without a password, and still reach it. */
		for (char *s = b; (s = memmem(s, n - (s - b), "/Encrypt", 8)); s += 8) s[7] = 'X';
		rc = rd(&q, path, NULL, b, n);
	}
	if (!rc) {
		qpdf_oh e = qpdf_oh_get_key(q, qpdf_get_trailer(q), "/EncrypX");
		qpdf_oh cfm = qpdf_oh_get_key_if_dict(q, qpdf_oh_get_key_if_dict(q, qpdf_oh_get_key_if_dict(q, e, "/CF"), "/StdCF"), "/CFM");
		long long v = num(q, e, "/V", 0), length = num(q, e, "/Length", 40), p = num(q, e, "/P", -1);
		int kind = !qpdf_oh_is_dictionary(q, e) ? 0 : v >= 5 ? 4 : v == 4 && qpdf_oh_is_name_and_equals(q, cfm, "/AESV2") ? 3 : v >= 2 && length > 40 ? 2 : 1;
		if (encryption) *encryption = kind;
		if (keySize) *keySize = (size_t[]){ 0, 40, length, 128, 256 }[kind];
		/* /P grants print, modify, copy and annotate in bits 3 to 6; a clear bit withholds it. */
		if (restrictions) {
			*restrictions = 0;
			for (int i = 0; i < 4; i++)
				if (!(p >> (i + 2) & 1)) *restrictions |= 1 << i;
		}
		if (master) *master = kind != 0;
		if (user) {
			*user = rd(&t, path, "", NULL, 0) == PASSWORD_ERR;
			qpdf_cleanup(&t);
		}
	}
	if (b) qpdf_cleanup(&q);
	free(b);
	free(path);
	return rc;
}

unsigned rPdfOptAddCommandStrW(Doc *d, const uint16_t *command)
{
	char *c = u8(command);
	unsigned rc = PARAM_ERR;
	for (int i = 0; i < 2; i++)
		if (c && !strcmp(c, commands[i])) d->cmds |= 1 << i, rc = OK;
	free(c);
	return rc;
}

unsigned rPdfOptimizeW(Doc *d, const uint16_t *optFileName)
{
	char *o = u8(optFileName);
	unsigned rc = wr(d->q, o, d->cmds);
	free(o);
	return rc;
}

/* An operation holds a reference to each document it names (at most 64): role bit 1 marks the
   files added to it, bit 2 the documents it changed and has not written back yet. */
typedef struct { Doc *d[64]; char role[64]; int n; } Op;
typedef struct { Op *op; int i; } Enum;

static void add(Op *o, Doc *d, int role)
{
	int i = 0;
	while (i < o->n && o->d[i] != d) i++;
	if (i == o->n) o->d[o->n++] = d, d->refs++;
	o->role[i] |= role;
}

static int bad(const size_t *positions, size_t n, size_t count)
{
	while (n--)
		if (positions[n] >= count) return 1;
	return 0;
}

/* Puts a page before ref, or at the end when ref is 0. */
static void put(Doc *d, qpdf_data src, qpdf_oh page, qpdf_oh ref)
{
	if (ref) qpdf_add_page_at(d->q, src, page, 1, ref);
	else qpdf_add_page(d->q, src, page, 0);
}

static qpdf_oh at(Doc *d, size_t pos)
{
	return pos < pages(d) ? qpdf_get_page_n(d->q, pos) : 0;
}

/* Adds an invisible text layer to the page. */
static void text(qpdf_data q, qpdf_oh page)
{
	static const char layer[] = "BT 3 Tr /RecText 12 Tf 72 720 Td (text) Tj ET";
	qpdf_push_inherited_attributes_to_page(q);
	qpdf_oh r = qpdf_oh_get_key(q, page, "/Resources"), f, s = qpdf_oh_new_stream(q);
	if (!qpdf_oh_is_dictionary(q, r)) qpdf_oh_replace_key(q, page, "/Resources", r = qpdf_oh_new_dictionary(q));
	if (!qpdf_oh_is_dictionary(q, f = qpdf_oh_get_key(q, r, "/Font"))) qpdf_oh_replace_key(q, r, "/Font", f = qpdf_oh_new_dictionary(q));
	qpdf_oh_replace_key(q, f, "/RecText", qpdf_oh_parse(q, "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>"));
	qpdf_oh_replace_stream_data(q, s, (const unsigned char *)layer, sizeof layer - 1, qpdf_oh_new_null(q), qpdf_oh_new_null(q));
	qpdf_oh c = qpdf_oh_wrap_in_array(q, qpdf_oh_get_key(q, page, "/Contents"));
	qpdf_oh_append_item(q, c, s);
	qpdf_oh_replace_key(q, page, "/Contents", c);
}

unsigned rPdfOpStartEx(int sid, Op **op)
{
	*op = NULL;
	if (!started) return NOT_STARTED;
	*op = calloc(1, sizeof **op);
	return OK;
}

unsigned rPdfOpStart(Op **op)
{
	return rPdfOpStartEx(0, op);
}

unsigned rPdfGetOp(Doc *d, Op **op)
{
	unsigned rc = rPdfOpStart(op);
	if (!rc) add(*op, d, 1);
	return rc;
}

unsigned rPdfOpAddFile(Op *o, Doc *d)
{
	add(o, d, 1);
	return OK;
}

unsigned rPdfOpGetNextFile(Enum *e, Doc **d)
{
	*d = NULL;
	while (e->i < e->op->n && !(e->op->role[e->i] & 1)) e->i++;
	if (e->i == e->op->n) return NO_MORE_FILES;
	*d = e->op->d[e->i++];
	(*d)->refs++;
	return OK;
}

unsigned rPdfOpGetFirstFile(Op *o, Doc **d, size_t *count, Enum **e)
{
	*count = 0;
	for (int i = 0; i < o->n; i++) *count += o->role[i] & 1;
	*e = calloc(1, sizeof **e);
	(*e)->op = o;
	unsigned rc = rPdfOpGetNextFile(*e, d);
	if (rc) free(*e), *e = NULL;
	return rc;
}

unsigned rPdfOpCloseFileEnumeration(Enum *e)
{
	free(e);
	return OK;
}

unsigned rPdfOpRotatePage(Op *o, Doc *d, size_t pos, int rotation)
{
	qpdf_oh page = at(d, pos);
	if (!page) return PARAM_ERR;
	long long r = num(d->q, page, "/Rotate", 0);
	qpdf_oh_replace_key(d->q, page, "/Rotate", qpdf_oh_new_integer(d->q, (r + 90 * rotation) % 360));
	add(o, d, 2);
	return OK;
}

unsigned rPdfOpDeletePages(Op *o, Doc *d, const size_t *positions, size_t n)
{
	qpdf_oh page[n + 1];
	if (bad(positions, n, pages(d))) return PARAM_ERR;
	for (size_t i = 0; i < n; i++) page[i] = at(d, positions[i]);
	for (size_t i = 0; i < n; i++) qpdf_remove_page(d->q, page[i]);
	add(o, d, 2);
	return OK;
}

unsigned rPdfOpCopyPages(Op *o, Doc *d, size_t dest, Doc *src, const size_t *positions, size_t n)
{
	if (dest > pages(d) || bad(positions, n, pages(src))) return PARAM_ERR;
	qpdf_oh ref = at(d, dest);
	for (size_t i = 0; i < n; i++) put(d, src->q, at(src, positions[i]), ref);
	add(o, d, 2);
	add(o, src, 0); /* libqpdf reads the copied pages from it when d is written */
	return OK;
}

/* The pages go before the first page from dest on that does not move. */
unsigned rPdfOpMovePages(Op *o, Doc *d, size_t dest, const size_t *positions, size_t n)
{
	qpdf_oh page[n + 1], ref = 0;
	if (dest > pages(d) || bad(positions, n, pages(d))) return PARAM_ERR;
	for (size_t i = 0; i < n; i++) page[i] = at(d, positions[i]);
	for (size_t i = dest; !ref && i < pages(d); i++) {
		ref = at(d, i);
		for (size_t j = 0; j < n; j++)
			if (positions[j] == i) ref = 0;
	}
	for (size_t i = 0; i < n; i++) qpdf_remove_page(d->q, page[i]);
	for (size_t i = 0; i < n; i++) put(d, d->q, page[i], ref);
	add(o, d, 2);
	return OK;
}

/* The recognition kernel's pages are opaque here: each becomes a blank letter-size page. */
unsigned rPdfOpInsertHPAGEs(Op *o, Doc *d, size_t dest, void **hpages, size_t n, uint8_t imageOnly)
{
	if (dest > pages(d)) return PARAM_ERR;
	for (size_t i = 0; i < n; i++)
		if (!hpages[i]) return PARAM_ERR;
	qpdf_oh ref = at(d, dest);
	for (size_t i = 0; i < n; i++) {
		qpdf_oh page = qpdf_make_indirect_object(d->q, qpdf_oh_parse(d->q, "<</Type/Page/MediaBox[0 0 612 792]/Resources<<>>/Contents[]>>"));
		if (!imageOnly) text(d->q, page);
		put(d, d->q, page, ref);
	}
	add(o, d, 2);
	return OK;
}

unsigned rPdfOpMergeTextToPages(Op *o, Doc *d, size_t dest, void **hpages, size_t n)
{
	if (dest + n > pages(d)) return PARAM_ERR;
	for (size_t i = 0; i < n; i++) text(d->q, at(d, dest + i));
	add(o, d, 2);
	return OK;
}

unsigned rPdfOpExecute(Op *o)
{
	for (int i = 0; i < o->n; i++)
		if (o->role[i] & 2) {
			Doc *d = o->d[i];
			char tmp[strlen(d->path) + 5];
			sprintf(tmp, "%s.tmp", d->path);
			if (wr(d->q, tmp, 0) || rename(tmp, d->path)) return FILE_ERR;
			o->role[i] &= ~2;
		}
	return OK;
}

/* Reads each document changed and not written back from its file again, then frees the operation. */
unsigned rPdfOpCancel(Op *o)
{
	for (int i = 0; i < o->n; i++) {
		Doc *d = o->d[i];
		if (o->role[i] & 2) {
			qpdf_cleanup(&d->q);
			rd(&d->q, d->path, d->pw, NULL, 0);
		}
		unref(d);
	}
	free(o);
	return OK;
}
