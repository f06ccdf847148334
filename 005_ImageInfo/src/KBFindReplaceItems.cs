/*
 * Holds an ordered list of knowledge-base find/replace rules and applies them to a string.
 * FindReplace walks the rules in insertion order and returns the result of the first rule that
 * matches, or the input unchanged when none does. The ICollection members pass straight through to
 * the private list, so the order of Add calls sets rule priority and duplicate rules are kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KnowledgeBase;

namespace ImageInfo
{
    public class KBFindReplaceItems : ICollection<KBFindReplace>, IEnumerable<KBFindReplace>,IEnumerable
    {
        private readonly List<KBFindReplace> _findReplaceItems;

        public KBFindReplaceItems()
        {
            _findReplaceItems = new List<KBFindReplace>();
        }

        /// <summary>
        /// Only one rule ever applies, and later rules never see the output of an earlier one. A
        /// rule of any type other than the five handled cases throws ArgumentOutOfRangeException
        /// when the loop reaches it.
        /// </summary>
        public string FindReplace(string find)
        {
            foreach (var findReplace in _findReplaceItems)
            {
                switch (findReplace.FindReplaceType)
                {
                    case FindReplaceType.RegexMatch:
                        // A regex item returns only when its pattern matches the input.
                        if (Regex.IsMatch(find, findReplace.Find))
                        {
                            // Replace goes to Regex.Replace unchanged, so it may use substitutions
                            // such as $1, and every match in the input is replaced.
                            return Regex.Replace(find, findReplace.Find, findReplace.Replace);
                        }

                        break;
                    case FindReplaceType.PartialMatch:
                    case FindReplaceType.PartialMatchIgnoreCase:
                    {
                        var compareType = findReplace.FindReplaceType == FindReplaceType.PartialMatch
                            ? StringComparison.Ordinal
                            : StringComparison.OrdinalIgnoreCase;
                        // The match test and the replace both honour ignore case.
                        if (find.IndexOf(findReplace.Find, compareType) >= 0)
                        {
                            // Ordinal mode uses string.Replace on every exact occurrence.
                            // Ignore-case mode escapes Find and doubles each $ in Replace so both
                            // are taken literally; e.g. input "Foo-FOO", Find "foo", Replace "$x"
                            // gives "$x-$x".
                            return compareType == StringComparison.Ordinal
                                ? find.Replace(findReplace.Find, findReplace.Replace)
                                : Regex.Replace(find, Regex.Escape(findReplace.Find), findReplace.Replace.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        }

                        break;
                    }
                    case FindReplaceType.FullMatch:
                    case FindReplaceType.FullMatchIgnoreCase:
                    {
                        var compareType = findReplace.FindReplaceType == FindReplaceType.FullMatch
                            ? StringComparison.Ordinal
                            : StringComparison.OrdinalIgnoreCase;
                        // A full match yields Replace itself.
                        if (find.Equals(findReplace.Find, compareType))
                        {
                            return findReplace.Replace;
                        }

                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            return find;
        }
        public int Count => _findReplaceItems.Count;

        public bool IsReadOnly => false;

        public void Add(KBFindReplace item)
        {
            _findReplaceItems.Add(item);
        }

        public void Clear()
        {
            _findReplaceItems.Clear();
        }

        public bool Contains(KBFindReplace item)
        {
            return _findReplaceItems.Contains(item);
        }

        public void CopyTo(KBFindReplace[] array, int arrayIndex)
        {
            _findReplaceItems.CopyTo(array,arrayIndex);
        }

        public IEnumerator<KBFindReplace> GetEnumerator()
        {
            return _findReplaceItems.GetEnumerator();
        }

        public bool Remove(KBFindReplace item)
        {
            return _findReplaceItems.Remove(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _findReplaceItems.GetEnumerator();
        }

        /// <summary>
        /// The indexer is get-only; rules change only through Add, Remove and Clear.
        /// </summary>
        public KBFindReplace this[int i] { get { return _findReplaceItems[i]; } } 
    }
}
