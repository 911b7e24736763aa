/* Stand-in for Int386w.dll, the Prolog server interface that IntServer.cs
   calls: the host's Windows DLL can't be had here, so this library serves
   the five calls that the program makes (LoadProlog, InitGoal, CallGoal,
   ExitGoal, HaltProlog) and hands the Prolog work to SWI-Prolog.
   Each answer is a zero-terminated UTF-16 string: index 0 is 'T', 'F' or
   'E', and from index 8 on comes what the goal wrote during that solution
   (for 'E', the error). */

#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <SWI-Stream.h>
#include <SWI-Prolog.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static PL_engine_t engine;
static fid_t frame;
static qid_t query;
static uint16_t *answer;
static size_t answer_size;

static void enter(void) { pthread_mutex_lock(&lock); PL_set_engine(engine, NULL); }

static uint16_t *leave(uint16_t *result)
{
  PL_set_engine(NULL, NULL);
  pthread_mutex_unlock(&lock);
  return result;
}

/* Builds the answer: the status, padding up to index 8, then the UTF-8 text as UTF-16. */
static uint16_t *reply(char status, const char *text, size_t len)
{
  if (answer_size < len + 9)
    answer = realloc(answer, (answer_size = len + 9) * sizeof(uint16_t));
  size_t n = 0;
  answer[n++] = status;
  while (n < 8)
    answer[n++] = ' ';
  for (size_t i = 0; i < len; )
  {
    unsigned char c = text[i];
    uint32_t cp = c;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more)
      cp = c & (0x3F >> more);
    for (i++; more-- > 0 && i < len; i++)
      cp = (cp << 6) | (text[i] & 0x3F);
    if (cp >= 0x10000)
    {
      cp -= 0x10000;
      answer[n++] = 0xD800 | (cp >> 10);
      cp = 0xDC00 | (cp & 0x3FF);
    }
    answer[n++] = cp;
  }
  answer[n] = 0;
  return answer;
}

static uint16_t *reply_term(char status, term_t t)
{
  char *s;
  size_t len;
  if (!PL_get_nchars(t, &len, &s, CVT_WRITEQ|BUF_STACK|REP_UTF8))
    return reply(status, "", 0);
  return reply(status, s, len);
}

static void close_query(void)
{
  if (query)
  {
    PL_close_query(query);
    PL_discard_foreign_frame(frame);
    query = 0;
  }
}

int LoadProlog(const uint16_t *command, unsigned buf, unsigned unicode, unsigned tickle)
{
  pthread_mutex_lock(&lock);
  if (!engine)
  {
    char *argv[] = { "executeLPA", "-q", "--no-signals", "--no-packs", NULL };
    Dl_info info;
    char dir[PATH_MAX] = ".";
    if (!PL_initialise(4, argv))
    {
      pthread_mutex_unlock(&lock);
      return 0;
    }
    if (dladdr((void *)LoadProlog, &info) && realpath(info.dli_fname, dir))
      dirname(dir);
    engine = PL_create_engine(NULL);
    PL_set_engine(engine, NULL);
    fid_t f = PL_open_foreign_frame();
    term_t t = PL_new_term_ref();
    if (PL_unify_term(t, PL_FUNCTOR_CHARS, "asserta", 1,
                        PL_FUNCTOR_CHARS, "file_search_path", 2,
                          PL_CHARS, "prolog", PL_UTF8_CHARS, dir))
      PL_call(t, NULL);
    PL_discard_foreign_frame(f);
    PL_set_engine(NULL, NULL);
  }
  pthread_mutex_unlock(&lock);
  return 1;
}

/* The goal's text runs up to the first '.' followed by white space outside quotes. */
uint16_t *InitGoal(unsigned id, const uint16_t *goal)
{
  size_t n = 0, len = 0;
  uint16_t quote = 0;
  for (; goal[n]; n++)
  {
    uint16_t c = goal[n];
    if (quote)
      quote = c == quote ? 0 : quote;
    else if (c == '\'' || c == '"' || c == '`')
      quote = c;
    else if (c == '.' && (goal[n+1] == ' ' || goal[n+1] == '\t' || goal[n+1] == '\r' || goal[n+1] == '\n'))
      break;
  }
  pl_wchar_t *text = malloc((n + 1) * sizeof(pl_wchar_t));
  for (size_t i = 0; i < n; i++)
  {
    uint32_t c = goal[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
      c = 0x10000 + ((c - 0xD800) << 10) + (goal[++i] - 0xDC00);
    text[len++] = c;
  }
  text[len] = 0;

  enter();
  close_query();
  frame = PL_open_foreign_frame();
  term_t t = PL_new_term_ref();
  uint16_t *result;
  if (!PL_wchars_to_term(text, t))
  {
    result = reply_term('E', t);
    PL_discard_foreign_frame(frame);
  }
  else
  {
    query = PL_open_query(NULL, PL_Q_CATCH_EXCEPTION,
                          PL_predicate("call", 1, "system"), t);
    result = reply('T', "", 0);
  }
  free(text);
  return leave(result);
}

/* The next solution, with what the goal wrote to its current output meanwhile. */
uint16_t *CallGoal(unsigned id)
{
  enter();
  if (!query)
    return leave(reply('F', "", 0));
  char *buf = NULL;
  size_t size = 0;
  IOSTREAM *out = Sopenmem(&buf, &size, "w");
  out->encoding = ENC_UTF8;
  IOSTREAM *old = Scurrent_output;
  Scurrent_output = out;
  int rc = PL_next_solution(query);
  Scurrent_output = old;
  Sclose(out);
  uint16_t *result;
  term_t ex;
  if (rc)
    result = reply('T', buf, size);
  else if ((ex = PL_exception(query)))
    result = reply_term('E', ex);
  else
    result = reply('F', buf, size);
  Sfree(buf);
  return leave(result);
}

unsigned ExitGoal(unsigned id)
{
  enter();
  close_query();
  leave(NULL);
  return 1;
}

/* The engine serves the whole process and every VisiruleAnalyzer in it, so
   halting, which a finalizer may call from its own thread amid another
   analyzer's query, leaves the engine and its query as they are. */
unsigned HaltProlog(unsigned id)
{
  return 1;
}
