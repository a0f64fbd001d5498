/*
 * Turns an argument array into a case-insensitive map from option name to value. Parse walks the
 * array once, and IsOption decides where each option begins: anything starting with "--", plus a
 * bare "authtoken" or "authtoken=...". Names in SingleValueOptions take exactly one following
 * argument. Every other option takes all the following non-option arguments, joined with spaces. A
 * repeated option overwrites the earlier value, except that the proxy and transport options throw
 * ArgumentException when they appear a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoRio.Helpers
{
    /// <summary>Turns the command line into option values.</summary>
    public static class CliArguments
    {
        /// <summary>
        /// Being in this set makes Parse take exactly one following argument as the value, and that
        /// argument may not itself start with "--". The set's comparer makes the lookup
        /// case-insensitive.
        /// </summary>
        private static readonly HashSet<string> SingleValueOptions = new(StringComparer.OrdinalIgnoreCase)
        {
            "--authtoken",
            "--authtoken-file",
            "--proxy",
            "--proxy-user",
            "--http-transport",
            "--http-transport-url",
            "--ip",
            // The device terminal options.
            "--terminal",
            "--terminal-user",
            "--pairing-key",
            "--file-drop",
            "--file-drop-dir"
        };

        public static Dictionary<string, string> Parse(string[] args)
        {
            // Keys ignore case, so "--Proxy" and "--proxy" fill one entry, and the repeat check
            // below sees them as the same option.
            var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < args.Length; i++)
            {
                // Arguments that are neither options nor consumed as a value, such as a leading
                // positional word, are skipped without error.
                if (!IsOption(args[i]))
                    continue;

                // The name ends at the first "=", so "--ip=a=b" gives name "--ip" and value "a=b".
                int equalsIndex = args[i].IndexOf('=');
                string name = equalsIndex < 0
                    ? args[i]
                    : args[i].Substring(0, equalsIndex);

                // "authtoken=TOK" and "--authtoken TOK" mean the same token.
                if (name.Equals("authtoken", StringComparison.OrdinalIgnoreCase))
                    name = "--authtoken";

                // Only the "=" form is rejected here; "--debug" followed by plain words falls into
                // the multi-word branch below and stores them.
                if (name.Equals("--debug", StringComparison.OrdinalIgnoreCase)
                    && equalsIndex >= 0)
                    throw new ArgumentException("--debug is a flag; use it without a value.");

                // These take exactly one value; listing them keeps
                // "--proxy-user user --proxy http..." apart.
                bool singleValue = SingleValueOptions.Contains(name);

                // This runs on the normalized name before any value is read, so "authtoken" and
                // "--authtoken" are already one key; other options simply overwrite.
                if ((name.Equals("--proxy", StringComparison.OrdinalIgnoreCase)
                     || name.Equals("--proxy-user", StringComparison.OrdinalIgnoreCase)
                     || name.Equals("--http-transport", StringComparison.OrdinalIgnoreCase)
                     || name.Equals("--http-transport-url", StringComparison.OrdinalIgnoreCase))
                    && arguments.ContainsKey(name))
                    throw new ArgumentException($"Specify {name} only once.");

                string value;
                if (equalsIndex >= 0)
                {
                    // An empty value after "=" is kept for now and is rejected below only for
                    // single-value options.
                    value = args[i].Substring(equalsIndex + 1);
                }
                else if (singleValue)
                {
                    // The next argument is this option's value whatever it looks like.
                    if (++i >= args.Length || args[i].StartsWith("--", StringComparison.Ordinal))
                        throw new ArgumentException($"{name} requires a value.");
                    value = args[i];
                }
                else
                {
                    // One value or several words (a command):
                    // take everything up to the next option.
                    int valueStart = i + 1;
                    // Example: for "--run a b --ip x" with i at "--run", i stops on "b", the value
                    // is "a b", and the loop's i++ moves on to "--ip". With no words after the
                    // option, the range is empty and the value is "".
                    while (i + 1 < args.Length && !IsOption(args[i + 1]))
                        i++;
                    value = string.Join(" ", args[valueStart..(i + 1)]).Trim();
                }

                // This catches "--ip=" and a whitespace-only next argument, which the branches
                // above accept.
                if (singleValue && string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException($"{name} requires a value.");
                arguments[name] = value;
            }

            return arguments;
        }

        /// <summary>
        /// A bare "authtoken" counts as an option name, so "authtoken TOK" is parsed like
        /// "--authtoken TOK".
        /// </summary>
        private static bool IsOption(string value) =>
            value.StartsWith("--", StringComparison.Ordinal) || value.Equals("authtoken", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("authtoken=", StringComparison.OrdinalIgnoreCase);
    }
}
