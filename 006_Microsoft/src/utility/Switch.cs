/*
 * Command line switches of the form /name or /name:value (a leading '-' works too). A switch
 * matches only its own full name, ignoring case, so "/user:sa" fills "user" and never
 * "userpoolsize"; a switch shorter than minLength never matches.
 */
namespace utility
{
    using System;
    using System.Linq;

    internal class Switch
    {
        readonly string[] args;

        internal Switch(string[] args)
        {
            this.args = args;
        }

        internal bool Is(string name, int minLength)
        {
            return Find(name, minLength) != null;
        }

        /// <summary>
        /// The text after the first ':' of the matching switch, empty when it has none, or null
        /// when the switch is absent.
        /// </summary>
        internal string this[string name, int minLength]
        {
            get
            {
                string arg = Find(name, minLength);
                int colon = arg == null ? -1 : arg.IndexOf(':');
                return arg == null ? null : colon < 0 ? string.Empty : arg.Substring(colon + 1);
            }
        }

        string Find(string name, int minLength)
        {
            return args.FirstOrDefault(arg =>
            {
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
                {
                    return false;
                }
                string key = arg.Substring(1).Split(':')[0];
                return key.Length >= minLength && name.Equals(key, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
