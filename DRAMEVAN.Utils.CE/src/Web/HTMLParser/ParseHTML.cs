/*
 * Splits an HTML string into text characters and tags in one forward pass. Parse hands back each
 * text character, and at a tag start it lets ParseTag consume the whole tag into a fresh
 * AttributeList. ParseTag in turn drives ReadName, ReadValue and SkipWhiteSpace, which all advance
 * the one shared index.
 */
using System;
using System.Collections.Generic;

namespace DRAMEVAN.Utils.CE.Web.HTMLParser
{
    public static class HTMLChar
    {
        /// <summary>
        /// What Parse returns in place of a tag.
        /// </summary>
        public const char HT_NULL = (char)0;
    }

    public class Attribute
    {
        public string Name;
        /// <summary>
        /// Empty, not null, for an attribute written without '=', as in &lt;input checked&gt;.
        /// </summary>
        public string Value;
    }

    /// <summary>
    /// The attributes of one tag.
    /// </summary>
    public class AttributeList
    {
        private List<Attribute> _list = new List<Attribute>();

        /// <summary>
        /// Names are matched without regard to case; null when the tag has no such attribute.
        /// </summary>
        public Attribute this[string name]
        {
            // List.Find returns the first match, so when a name is repeated the earlier attribute
            // wins.
            get { return _list.Find(a => String.Compare(a.Name, name, StringComparison.OrdinalIgnoreCase) == 0); }
        }

        internal void Add(string name, string value)
        {
            _list.Add(new Attribute { Name = name, Value = value });
        }
    }

    /// <summary>
    /// Walks HTML text: Parse gives each text character in turn, or HT_NULL for a whole tag, whose
    /// attributes GetTag then gives. Values are left as written, entities included.
    /// </summary>
    public class ParseHTML
    {
        private string _source = String.Empty;
        private int _idx;
        private AttributeList _tag = new AttributeList();

        public string Source
        {
            get { return _source; }
            set
            {
                _source = value;
                _idx = 0;
            }
        }

        public bool Eof()
        {
            return _idx >= _source.Length;
        }

        /// <summary>
        /// Callers must check Eof first, since reading past the end throws. A '&lt;' that is not
        /// followed by a letter, '/' or '!' is returned as text, as in "a &lt; b", and so is a
        /// '&lt;' that is the last character.
        /// </summary>
        public char Parse()
        {
            char ch = _source[_idx++];
            if (ch == '<' && !Eof() && (Char.IsLetter(_source[_idx]) || _source[_idx] == '/' || _source[_idx] == '!'))
            {
                ParseTag();
                return HTMLChar.HT_NULL;
            }
            return ch;
        }

        public AttributeList GetTag()
        {
            return _tag;
        }

        private void ParseTag()
        {
            _tag = new AttributeList();
            // A comment is skipped whole, to just past '-->' or to the end when that never comes,
            // and it leaves the list empty.
            if (String.CompareOrdinal(_source, _idx, "!--", 0, 3) == 0)
            {
                int end = _source.IndexOf("-->", _idx);
                _idx = end < 0 ? _source.Length : end + 3;
                return;
            }
            // Moves past the tag name. A leading '/' counts as part of it, so '</p>' reads '/p'.
            ReadName();
            while (!Eof())
            {
                SkipWhiteSpace();
                if (Eof() || _source[_idx] == '>')
                {
                    break;
                }
                // Skips a '/' standing between attributes, as in '<img src=a />'.
                if (_source[_idx] == '/')
                {
                    _idx++;
                    continue;
                }
                string name = ReadName();
                string value = String.Empty;
                SkipWhiteSpace();
                if (!Eof() && _source[_idx] == '=')
                {
                    _idx++;
                    SkipWhiteSpace();
                    value = ReadValue();
                }
                _tag.Add(name, value);
            }
            // Steps over the '>'. When the tag ran to the end, this puts the index one past
            // Length, which Eof still treats as the end.
            _idx++;
        }

        private string ReadName()
        {
            int start = _idx;
            // A name stops at whitespace, at '=' or '>', or at a '/' that is not its first
            // character, so '<br/>' gives 'br'.
            while (!Eof() && !Char.IsWhiteSpace(_source[_idx]) && "=>".IndexOf(_source[_idx]) < 0 && (_idx == start || _source[_idx] != '/'))
            {
                _idx++;
            }
            return _source.Substring(start, _idx - start);
        }

        private string ReadValue()
        {
            if (Eof())
            {
                return String.Empty;
            }
            char quote = _source[_idx];
            if (quote == '"' || quote == '\'')
            {
                // An unclosed quote takes the rest of the source as the value.
                int end = _source.IndexOf(quote, _idx + 1);
                if (end < 0)
                {
                    end = _source.Length;
                }
                string value = _source.Substring(_idx + 1, end - _idx - 1);
                _idx = end + 1;
                return value;
            }
            int start = _idx;
            // An unquoted value ends only at whitespace or '>', so in '<a href=x/>' it is 'x/'.
            while (!Eof() && !Char.IsWhiteSpace(_source[_idx]) && _source[_idx] != '>')
            {
                _idx++;
            }
            return _source.Substring(start, _idx - start);
        }

        private void SkipWhiteSpace()
        {
            while (!Eof() && Char.IsWhiteSpace(_source[_idx]))
            {
                _idx++;
            }
        }
    }
}
