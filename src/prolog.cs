/*
 * Builds Prolog source text from C# strings: quoted atoms and strings, comma-separated lists and
 * compound terms.
 */
using System.Collections.Generic;

namespace executeLPA
{
    public static class prolog
    {
        public static string str(string p)
        {
            // Backticks inside the text are doubled, so a`b becomes `a``b`.
            return "`" + p.Replace("`", "``") + "`";
        }

        public static string atom(string p)
        {
            // Single quotes inside the text are doubled, so it's becomes 'it''s'.
            return "'" + p.Replace("'", "''") + "'";
        }

        public static string lst(string p)
        {
            return "[" + p + "]";
        }

        public static string lst(List<string> args)
        {
            return lst(arglist(args));
        }

        public static string arglist(List<string> args)
        {
            // An empty list yields "", so lst gives [] and term gives f().
            string retval = args.Count > 0 ? args[0] : "";
            for (int i = 1; i < args.Count; i++)
            {
                retval = retval + ", " + args[i];
            }
            return retval;
        }

        public static string term(string functor, List<string> args)
        {
            return functor + "(" + arglist(args) + ")";
        }
    }

}
