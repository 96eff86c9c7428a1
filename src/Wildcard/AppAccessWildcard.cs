/*
 * Turns a shell-style file name pattern into a Regex. '*' becomes ".*", '?' becomes ".", and every
 * other character is escaped so it matches literally.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;

namespace AppAccessLog.Wildcard
{
    public class AppAccessWildcard : Regex
    {
        public AppAccessWildcard(String pattern) : base(WildcardToRegex(pattern)) { }
        public AppAccessWildcard(String pattern, RegexOptions options) : base(WildcardToRegex(pattern), options) { }
        static private String WildcardToRegex(string wildcard)
        {
            var builder = new StringBuilder(wildcard.Length + 8);
            for (int i = 0; i < wildcard.Length; i++)
            {
                char ch = wildcard[i];
                switch (ch)
                {
                    case '*':
                        // This translates nicely to regex
                        builder.Append(".*");
                        break;

                    case '?':
                        // Also translates nicely to regex
                        builder.Append(".");
                        break;

                    default:
                        // For example, "ISE*.log" becomes "ISE.*\.log". No anchors are added, so
                        // IsMatch finds that text anywhere in a name.
                        builder.Append(Regex.Escape(ch.ToString()));
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
