using System.Text.RegularExpressions;

namespace ComponentPro.IO
{
    /// <summary>
    /// Selects files by a name mask with * and ? wildcards; "*.*" selects every name.
    /// </summary>
    public class NameSearchCondition
    {
        private readonly Regex _regex;

        public NameSearchCondition(string mask)
        {
            string pattern = mask == "*.*" ? "*" : mask;
            _regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        internal bool IsMatch(string name)
        {
            return _regex.IsMatch(name);
        }
    }

    /// <summary>Whether an operation goes into subdirectories.</summary>
    public enum RecursionMode
    {
        CurrentDirectory,
        AllSubdirectories,
        Disabled = CurrentDirectory,
        Enabled = AllSubdirectories
    }
}
