/*
 * Small shared helpers: the program's version string, HTML escaping and a short Russian rendering
 * of a time span.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Wolf
{
    public static class WolfInfo
    {
        public static string Version
        {
            get
            {
                try
                {
                    Version v = Assembly.GetExecutingAssembly().GetName().Version;
                    return v == null ? "?" : v.ToString(3);
                }
                catch { return "?"; }
            }
        }

        /// <summary>
        /// Replaces &amp;, &lt;, &gt;, double and single quotes with entities so text fits HTML
        /// content or quoted attributes; null or empty gives "".
        /// </summary>
        public static string HtmlEscape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length + 16);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&#39;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows the largest unit plus one smaller, truncating: 30 seconds gives &lt;1 мин, 90
        /// minutes 1 ч 30 мин, 26.5 hours 1 д 2 ч.
        /// </summary>
        public static string HumanDuration(TimeSpan span)
        {
            if (span.TotalMinutes < 1) return "<1 мин";
            if (span.TotalDays >= 1)
                return string.Format(CultureInfo.InvariantCulture, "{0} д {1} ч", (int)span.TotalDays, span.Hours);
            if (span.TotalHours >= 1)
                return string.Format(CultureInfo.InvariantCulture, "{0} ч {1} мин", (int)span.TotalHours, span.Minutes);
            return string.Format(CultureInfo.InvariantCulture, "{0} мин", (int)span.TotalMinutes);
        }
    }
}
