using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FenveTix.Core
{
    /// <summary>
    /// Decides which git commands are destructive, so that the operator has to type them out
    /// before they run.
    /// </summary>
    public static class TypedCommand
    {
        /// <summary>Splits a command line into tokens for the flag checks. Double quotes keep a
        /// token whole and are dropped.</summary>
        public static List<string> Split(string text)
        {
            var tokens = new List<string>();
            var token = new StringBuilder();
            bool quoted = false, started = false;
            foreach (char c in text)
            {
                // A quote marks the token as started, so "" produces an empty token. Quotes inside
                // a token join text around them: a"b c"d gives ab cd.
                if (c == '"') { quoted = !quoted; started = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted) { if (started) { tokens.Add(token.ToString()); token.Clear(); started = false; } continue; }
                token.Append(c);
                started = true;
            }
            // An unterminated quote keeps everything up to the end in one token.
            if (started) tokens.Add(token.ToString());
            return tokens;
        }

        /// <summary>Every git invocation inside a typed line: for the git shell it is the whole line
        /// as tokens (with the git prefix supplied when missing); otherwise every statement beginning
        /// with git, each split off at a separator — 'git status && git reset --hard' is judged as
        /// two invocations, never as one.</summary>
        public static IEnumerable<List<string>> GitCalls(string shell, string text)
        {
            if (shell == "git")
            {
                var all = Split(text);
                // In the git shell the user may omit the verb git, so it is prefixed.
                if (all.Count > 0 && all[0] != "git") all.Insert(0, "git");
                if (all.Count > 0) yield return all;
                yield break;
            }
            foreach (var part in Regex.Split(text, @"&&|\|\||[;|\r\n]"))
            {
                var call = Split(part.Trim());
                // A full path to git.exe counts as git and is renamed so Cost sees the same shape.
                if (call.Count > 0 && (call[0].Equals("git", StringComparison.OrdinalIgnoreCase)
                    || call[0].EndsWith("git.exe", StringComparison.OrdinalIgnoreCase)))
                {
                    call[0] = "git";
                    yield return call;
                }
            }
        }

        /// <summary>The verdict for a token run that starts with the git verb: is it destructive,
        /// and for some commands a reason key that describes it.</summary>
        public static (bool Destructive, string Reason) Cost(List<string> argv)
        {
            // Skips global options before the verb. -C and -c take their value as the next token,
            // so both are skipped: in git -C repo reset --hard the verb is reset.
            int at = 1;
            while (at < argv.Count && argv[at].StartsWith('-'))
                at += argv[at] is "-C" or "-c" ? 2 : 1;
            if (at >= argv.Count) return (false, null);
            string verb = argv[at].ToLowerInvariant();
            var rest = argv.Skip(at + 1).ToList();

            // Positional arguments before the pathspec separator, used to spot a revision.
            var positionals = rest.TakeWhile(a => a != "--").Where(a => !a.StartsWith('-')).ToList();
            switch (verb)
            {
                case "reset":
                    if (Has(rest, "--hard")) return (true, "reset_hard");
                    if (Has(rest, "--soft")) return (true, "reset_soft");
                    // A revision such as HEAD~1 or a 7 to 40 digit lowercase hex id moves the
                    // branch. A plain git reset path only unstages and is not flagged.
                    if (Has(rest, "--mixed", "--merge", "--keep")
                        || positionals.Any(a => a.Contains('~') || a.Contains('^')
                                || a.StartsWith("HEAD", StringComparison.Ordinal)
                                || Regex.IsMatch(a, @"^[0-9a-f]{7,40}$")))
                        return (true, null);
                    break;
                case "commit":
                    if (Has(rest, "--amend")) return (true, "amend");
                    break;
                case "restore":
                    // Without --staged the work tree is overwritten. With --staged plus --worktree
                    // it is flagged too.
                    if ((!Has(rest, "--staged") && !Short(rest, 'S'))
                        || Has(rest, "--worktree") || Short(rest, 'W'))
                        return (true, "restore");
                    break;
                case "checkout":
                    // A pathspec after -- or . replaces files in the work tree.
                    if (rest.Contains("--") || rest.Contains(".") || Has(rest, "--force") || Short(rest, 'f'))
                        return (true, null);
                    break;
                case "switch":
                    if (Has(rest, "--discard-changes", "--force") || Short(rest, 'f')) return (true, null);
                    break;
                case "clean":
                    if (Has(rest, "--force") || Short(rest, 'f')) return (true, null);
                    break;
                case "push":
                    if (Has(rest, "--force", "--force-with-lease", "--force-if-includes",
                                  "--delete", "--mirror", "--prune")
                        || Short(rest, 'f', 'd')
                        || rest.Any(a => a.StartsWith('+') || a.StartsWith(':')))
                        return (true, null);
                    break;
                case "branch":
                    // -d alone only deletes merged branches, so it counts only together with a
                    // force flag.
                    if (Short(rest, 'D', 'M', 'C') || ((Has(rest, "--delete") || Short(rest, 'd'))
                        && (Has(rest, "--force") || Short(rest, 'f'))))
                        return (true, null);
                    break;
                case "stash":
                    var sub = rest.FirstOrDefault();
                    if (sub == "drop" || sub == "clear") return (true, null);
                    break;
                case "rebase":
                    // Every rebase except --abort and --continue rewrites history, including
                    // --skip.
                    if (!Has(rest, "--abort", "--continue")) return (true, "rebase");
                    break;
                case "filter-branch":
                case "filter-repo":
                    return (true, null);
                case "reflog":
                    var reflogAction = rest.FirstOrDefault();
                    if (reflogAction == "expire" || reflogAction == "delete") return (true, null);
                    break;
                case "gc":
                    if (Has(rest, "--prune")) return (true, null);
                    break;
                case "update-ref":
                    if (Short(rest, 'd')) return (true, null);
                    break;
                case "rm":
                    if (!Has(rest, "--cached")) return (true, null);
                    break;
                case "tag":
                    if (Has(rest, "--delete", "--force") || Short(rest, 'd', 'f')) return (true, null);
                    break;
            }
            return (false, null);
        }

        /// <summary>
        /// Matches the exact flag or its --flag=value form.
        /// </summary>
        static bool Has(List<string> tokens, params string[] flags) =>
            tokens.Any(a => flags.Any(f => a == f || a.StartsWith(f + "=", StringComparison.Ordinal)));
        // A short-flag cluster ('-Df', '-fd') that holds any of the letters.
        static bool Short(List<string> tokens, params char[] letters) =>
            tokens.Any(a => a.Length > 1 && a[0] == '-' && a[1] != '-'
                            && letters.Any(l => a.IndexOf(l, 1) > 0));
    }
}
