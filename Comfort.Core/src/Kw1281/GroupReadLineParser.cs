using System;

namespace Comfort.Core.Kw1281
{
    public static class GroupReadLineParser
    {
        /// <summary>Field values of a group display line (after the leading block title).</summary>
        public static string[] SplitFields(string line)
        {
            int colon = line.IndexOf(':');
            // Only the first colon separates the title, so colons inside values are kept.
            string content = (colon >= 0 ? line.Substring(colon + 1) : line).Trim();
            // Without the " | " separator the whole content is one field.
            if (!content.Contains(" | ", StringComparison.Ordinal))
                return new[] { content };

            return content.Split(new[] { " | " }, StringSplitOptions.TrimEntries);
        }
    }
}
