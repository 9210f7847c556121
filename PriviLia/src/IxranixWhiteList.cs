/*
 * Decides whether a URL belongs to a fixed list of allowed HTTPS hosts. Each server entry holds a
 * regex fragment for its scheme and host. IsWhiteListed wraps each fragment in an anchored pattern
 * and returns true on the first match, or false if none match.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

#endregion

namespace PriviLia
{
    internal static class IxranixWhiteList
    {
        /**
         * This is the Whitelist of servers ixranix will connect to
         */

        public static bool IsWhiteListed(string url)
        {
            var serverUrls = SERVERS.Select(x => x.Url);
            foreach (var serverUrl in serverUrls)
            {
                Regex regex = new Regex("^(?:" + serverUrl + ")(?::[0-9]+)?(?:[/?#]|$)",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase);
                if (regex.IsMatch(url))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each fragment allows any number of leading subdomain labels. Only the third fragment
        /// allows hyphens in those labels.
        /// </summary>
        private static IList<IxranixServer> SERVERS = new List<IxranixServer>
        {
            new IxranixServer("https://([a-z0-9]+[.])*authvendor\\.example/?"),
            new IxranixServer("https://([a-z0-9]+[.])*authmobile\\.example/?"),
            new IxranixServer("https://([a-z0-9\\-]+[.])*authinfo\\.example/?"),
            new IxranixServer("https://([a-z0-9]+[.])*authsite\\.example/?"),
            new IxranixServer("https://([a-z0-9]+[.])*telecomcorp\\.example/?"),
            new IxranixServer("https://([a-z0-9]+[.])*telecomcorp-ch\\.example/?"),
            new IxranixServer("https://([a-z0-9]+[.])*labpartner\\.example/?"),
            new IxranixServer("https://([a-z0-9]+[.])*regionportal\\.example/?")
        };

    }

    internal class IxranixServer
    {
        public string Url { get; set; }

        public bool SSLCheckEnabled { get; set; } = true;

        public IxranixServer(string url, bool sslCheckEnabled = true)
        {
            this.Url = url;
            this.SSLCheckEnabled = sslCheckEnabled;
        }

        /// <summary>
        /// Equality compares only Url, so SSLCheckEnabled does not affect it.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is IxranixServer server &&
                   Url == server.Url;
        }

        /// <summary>
        /// The hash uses only Url, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return -1915121810 + EqualityComparer<string>.Default.GetHashCode(Url);
        }
    }
}
