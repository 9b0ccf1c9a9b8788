// The field vocabulary Kiln.GameIds knows about, and the checks built on it.
//
// Everything returned is derived from a brand's structure file. Nothing here is a
// hand-kept list.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Kiln.GameIds
{
    //--- the records the JSON reader fills in ------------------------------------

    sealed class FieldRow
    {
        /// <summary>
        /// The enum lists are kept as given and may be null. From passes null when a record has no
        /// list under that key, and EffectiveKind and FieldIndex.IsPlain treat any non-null
        /// EnumNames, even an empty one, as marking an enum.
        /// </summary>
        public FieldRow(string path, string type, string kind, bool writable,
                        List<string> names, List<double> numbers)
        {
            Path = path;
            Type = type;
            Kind = kind;
            Writable = writable;
            EnumNames = names;
            EnumNumbers = numbers;
        }

        /// <summary>
        /// A dotted path with bracketed indices, such as "pos[3].x". FieldNode.Build splits it with
        /// FieldPathToken.Parse to place the row in the trie.
        /// </summary>
        public string Path { get; }
        public string Type { get; }

        // Null where the attribute is absent.
        public string Kind { get; }
        /// <summary>
        /// From sets this true unless the record's "writable" value is exactly the boolean false.
        /// </summary>
        public bool Writable { get; }

        /// <summary>
        /// Only the string elements of the record's "enum" list survive here, and only the double
        /// elements of "enumNumbers". So the two lists can differ in length from the source and
        /// from each other.
        /// </summary>
        public List<string> EnumNames { get; }
        public List<double> EnumNumbers { get; }

        // From the kind where there is one; otherwise from the type the game gave it.
        public string EffectiveKind =>
            Kind ?? (EnumNames != null ? "enum"
                   : FieldCatalog.ScalarOfType(Type) ?? "struct");
    }

    /// <summary>
    /// One entry of the "configs" section. Its Names feed FieldIndex's set of known config names.
    /// From always supplies a list, so Names is never null.
    /// </summary>
    sealed class ConfigRow
    {
        public ConfigRow(string id, string name, List<string> names, bool shared, string type,
                         string kind, List<string> enumNames, List<double> enumNumbers)
        {
            Id = id;
            Name = name;
            Names = names;
            Shared = shared;
            Type = type;
            Kind = kind;
            EnumNames = enumNames;
            EnumNumbers = enumNumbers;
        }

        /// <summary>
        /// From skips any config entry whose "id" is missing or is not a string, so Id is never
        /// null here.
        /// </summary>
        public string Id { get; }
        public string Name { get; }
        public List<string> Names { get; }
        /// <summary>
        /// True only when the entry's "shared" value is the boolean true; a missing key or any
        /// other value gives false.
        /// </summary>
        public bool Shared { get; }

        public string Type { get; }
        public string Kind { get; }
        public List<string> EnumNames { get; }
        public List<double> EnumNumbers { get; }
    }

    //--- the catalog -------------------------------------------------------------

    sealed class FieldCatalog
    {
        // The primitive type names a brand uses.
        static readonly HashSet<string> PlainScalars = new HashSet<string>(StringComparer.Ordinal)
        {
            "bool",
            "uint8", "sint8",
            "uint16", "sint16",
            "uint32", "sint32",
            "uint64", "sint64",
            "float32", "float64",
            "float",
        };

        /// <summary>
        /// Keyed by section name, with each list in the order the records were read. A section
        /// whose value was not a list is absent, and FieldIndex.Check then accepts every path in
        /// it.
        /// </summary>
        public Dictionary<string, List<FieldRow>> Fields { get; } =
            new Dictionary<string, List<FieldRow>>(StringComparer.Ordinal);

        /// <summary>
        /// Filled only from a "configs" section, in source order.
        /// </summary>
        public List<ConfigRow> Configs { get; } = new List<ConfigRow>();

        /// <summary>
        /// Copied unchanged from the generator's catalog by From.
        /// </summary>
        public int Recipe { get; set; }

        /// <summary>
        /// Maps "float" to "float32", so both spellings give one kind. Other names in PlainScalars
        /// come back as themselves. Any other name, including the "" that From stores for a missing
        /// type, gives null, which makes the row a struct unless it has an enum list.
        /// </summary>
        public static string ScalarOfType(string type)
        {
            if (type == "float")
            {
                return "float32";
            }
            return PlainScalars.Contains(type) ? type : null;
        }

        /// <summary>
        /// From later looks for a "configs" entry in Sections, the one name in the set passed here.
        /// </summary>
        public static FieldCatalog Read(string text)
        {
            var onlyConfigs = new HashSet<string>(StringComparer.Ordinal) { "configs" };
            return From(GameIdsGenerator.Catalog.Read(text, onlyConfigs, true));
        }

        public static FieldCatalog From(GameIdsGenerator.Catalog cat)
        {
            // Recipe is carried over as is; nothing below reads it.
            var result = new FieldCatalog { Recipe = cat.Recipe };

            foreach (var kv in cat.Fields)
            {
                // A section whose value is not a list is left out of Fields entirely, rather than
                // stored as empty.
                var list = kv.Value as List<object>;
                if (list == null)
                {
                    continue;
                }
                var rows = new List<FieldRow>(list.Count);
                foreach (var e in list)
                {
                    // Entries that are not objects, or that lack a string "path", are dropped
                    // without any diagnostic.
                    var o = e as Dictionary<string, object>;
                    if (o == null)
                    {
                        continue;
                    }
                    if (!o.TryGetValue("path", out object pathObj) || !(pathObj is string path))
                    {
                        continue;
                    }
                    // A "kind" that is present but not a string becomes null, the same as an
                    // absent one.
                    string kind = o.TryGetValue("kind", out object k) ? k as string : null;
                    // Example: no "writable" key gives true, "writable": false gives false, and
                    // "writable": "no" still gives true.
                    bool writable = !o.TryGetValue("writable", out object wObj) || !(wObj is false);
                    // A missing or non-string type becomes "", never null.
                    string type = o.TryGetValue("type", out object typeObj) ? typeObj as string ?? "" : "";
                    rows.Add(new FieldRow(path, type, kind, writable,
                                          Strings(o, "enum"), Numbers(o, "enumNumbers")));
                }
                result.Fields[kv.Key] = rows;
            }

            List<Dictionary<string, object>> configSection;
            // The configs section is optional; without it Configs stays empty and FieldIndex
            // checks no config names.
            if (cat.Sections.TryGetValue("configs", out configSection))
            {
                foreach (var e in configSection)
                {
                    if (!e.TryGetValue("id", out object idObj) || !(idObj is string id))
                    {
                        continue;
                    }
                    // Only the boolean true counts; a string "true" or the number 1 does not.
                    bool shared = e.TryGetValue("shared", out object v) && v is true;
                    // Defaulting to an empty list lets the FieldIndex constructor loop over Names
                    // without a null check.
                    List<string> names = Strings(e, "names") ?? new List<string>();
                    result.Configs.Add(new ConfigRow(
                        id,
                        e.TryGetValue("name", out object name) ? name as string : null,
                        names,
                        shared,
                        e.TryGetValue("type", out object type) ? type as string : null,
                        e.TryGetValue("kind", out object kind) ? kind as string : null,
                        Strings(e, "enum"),
                        Numbers(e, "enumNumbers")));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a list. Otherwise it keeps only
        /// the string elements, so a list holding no strings yields an empty, non-null list.
        /// </summary>
        static List<string> Strings(Dictionary<string, object> d, string key)
        {
            object v;
            List<object> list;
            if (!d.TryGetValue(key, out v) || (list = v as List<object>) == null)
            {
                return null;
            }
            return list.OfType<string>().ToList();
        }

        /// <summary>
        /// Same shape as Strings, but it keeps only elements that are boxed doubles and drops every
        /// other element.
        /// </summary>
        static List<double> Numbers(Dictionary<string, object> d, string key)
        {
            object v;
            List<object> list;
            if (!d.TryGetValue(key, out v) || (list = v as List<object>) == null)
            {
                return null;
            }
            return list.OfType<double>().ToList();
        }
    }

    //--- the trie, and the subsequence walk over it -------------------------------

    sealed class FieldNode
    {
        /// <summary>
        /// Exact-case lookup. GetOrAdd uses only this map, so "Pos" and "pos" become two separate
        /// children.
        /// </summary>
        readonly Dictionary<string, FieldNode> _byName =
            new Dictionary<string, FieldNode>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive fallback used by Child. When two spellings differ only in case, the
        /// first one added keeps this key.
        /// </summary>
        readonly Dictionary<string, FieldNode> _byLower =
            new Dictionary<string, FieldNode>(StringComparer.OrdinalIgnoreCase);

        public FieldNode(string name)
        {
            Name = name;
        }

        public string Name { get; }
        /// <summary>
        /// The first row whose path ends at this node. It stays null for group nodes that exist
        /// only because longer paths pass through them.
        /// </summary>
        public FieldRow Row { get; set; }
        /// <summary>
        /// Children are kept in insertion order, which is the order FieldIndex.Missing offers them
        /// to FieldSuggest.
        /// </summary>
        public List<FieldNode> Children { get; } = new List<FieldNode>();
        /// <summary>
        /// One node is shared by every index of a list, so "a[0].x" and "a[3].y" both hang their
        /// fields under the same element node.
        /// </summary>
        public FieldNode Element { get; set; }
        /// <summary>
        /// One more than the largest numeric index seen in any path. Example: paths with a[0] and
        /// a[2] give 3. It stays 0 when no index parsed as a number, such as "[*]" or "[]".
        /// </summary>
        public int FixedCount { get; set; }

        /// <summary>
        /// True when the node has neither named fields nor list elements under it.
        /// </summary>
        public bool IsLeaf => Children.Count == 0 && Element == null;

        /// <summary>
        /// Tries the exact spelling first, then any case. So "Pos" finds "pos" when no "Pos"
        /// exists.
        /// </summary>
        public FieldNode Child(string name)
        {
            FieldNode child;
            return _byName.TryGetValue(name, out child) || _byLower.TryGetValue(name, out child)
                   ? child : null;
        }

        FieldNode GetOrAdd(string name)
        {
            FieldNode child;
            if (_byName.TryGetValue(name, out child))
            {
                return child;
            }
            child = new FieldNode(name);
            _byName[name] = child;
            if (!_byLower.ContainsKey(name))
            {
                _byLower[name] = child;
            }
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// Walks each row's tokens from the root, creating nodes as needed. Name tokens go to a
        /// named child and index tokens go into the shared Element. A path that fails to parse
        /// yields no tokens, so its row is attached to the root itself if the root has none.
        /// </summary>
        public static FieldNode Build(IEnumerable<FieldRow> rows)
        {
            var root = new FieldNode("");
            foreach (var row in rows)
            {
                var node = root;
                foreach (var token in FieldPathToken.Parse(row.Path))
                {
                    if (!token.IsIndex)
                    {
                        node = node.GetOrAdd(token.Text);
                        continue;
                    }

                    // The element node is created the first time any index appears at this level.
                    if (node.Element == null)
                    {
                        node.Element = new FieldNode("[]");
                    }
                    int fixedIndex;
                    // Non-numeric index text such as "*" leaves FixedCount unchanged.
                    if (int.TryParse(token.Text, out fixedIndex))
                    {
                        node.FixedCount = Math.Max(node.FixedCount, fixedIndex + 1);
                    }
                    node = node.Element;
                }
                // When two rows reach the same node, the first one keeps it and later ones are
                // ignored.
                if (node.Row == null)
                {
                    node.Row = row;
                }
            }
            return root;
        }
    }

    /// <summary>
    /// Either a field name or the raw text between a pair of brackets.
    /// </summary>
    readonly struct FieldPathToken
    {
        public FieldPathToken(bool isIndex, string text)
        {
            IsIndex = isIndex;
            Text = text;
        }

        public bool IsIndex { get; }
        /// <summary>
        /// For index tokens this is the bracket content verbatim, which may be empty or
        /// non-numeric.
        /// </summary>
        public string Text { get; }

        /// Null on a path with a "[" that never closes, which no real path has —
        /// but a checker should not throw on one a user typed.
        public static List<FieldPathToken> TryParse(string path)
        {
            // Example: "pos[3].x" gives the tokens name "pos", index "3" and name "x".
            var tokens = new List<FieldPathToken>();
            var cur = new StringBuilder();

            // Empty runs produce no token, so "a..b" and ".a.b" parse the same as "a.b".
            void Flush()
            {
                if (cur.Length == 0)
                {
                    return;
                }
                tokens.Add(new FieldPathToken(false, cur.ToString()));
                cur.Clear();
            }

            for (var i = 0; i < path.Length; i++)
            {
                char c = path[i];
                if (c == '.')
                {
                    Flush();
                }
                else if (c == '[')
                {
                    Flush();
                    // The search starts at the "[" itself and finds the first "]" after it.
                    // Everything between, even another "[", becomes one index token.
                    var end = path.IndexOf(']', i);
                    if (end < 0)
                    {
                        return null;
                    }
                    tokens.Add(new FieldPathToken(true, path.Substring(i + 1, end - i - 1)));
                    // Jumping to the "]" makes the loop's increment resume on the character after
                    // it.
                    i = end;
                }
                else
                {
                    cur.Append(c);
                }
            }
            Flush();
            return tokens;
        }

        /// The tokens of a path, or none where it does not parse.
        public static List<FieldPathToken> Parse(string path) =>
            TryParse(path) ?? new List<FieldPathToken>();
    }

    /// What FieldIndex.Check makes of a path.
    enum PathVerdict
    {
        /// <summary>
        /// Also given where the checker cannot judge a path, for example an unknown section or an
        /// empty path.
        /// </summary>
        Ok,
        Unknown,
        /// <summary>
        /// Only ConfigName produces this verdict.
        /// </summary>
        UnknownConfig,
    }

    readonly struct PathResult
    {
        public PathResult(PathVerdict verdict, string what = null, string suggestion = null, FieldRow row = null)
        {
            Verdict = verdict;
            What = what;
            Suggestion = suggestion;
            Row = row;
        }

        public PathVerdict Verdict { get; }

        /// What is wrong with the path, as the diagnostic says it.
        public string What { get; }

        /// The path's nearest spelling, if any is close enough to offer.
        public string Suggestion { get; }

        /// Where the walk ended — the catalog's record for it, if it is one it
        /// records. Null is most walks, which end on a group or where the catalog
        /// runs out.
        public FieldRow Row { get; }
    }

    sealed class FieldIndex
    {
        /// <summary>
        /// One trie per catalog section, built once in the constructor and read by every Check.
        /// </summary>
        readonly Dictionary<string, FieldNode> _roots =
            new Dictionary<string, FieldNode>(StringComparer.Ordinal);

        /// <summary>
        /// Raw catalog paths per section, in record order. Missing uses them for whole-path and
        /// suffix suggestions.
        /// </summary>
        readonly Dictionary<string, List<string>> _paths =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Case-insensitive, so config names match whatever their case. An empty set makes
        /// ConfigName accept any name.
        /// </summary>
        readonly HashSet<string> _configNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public FieldIndex(FieldCatalog cat)
        {
            foreach (var kv in cat.Fields)
            {
                _roots[kv.Key] = FieldNode.Build(kv.Value);
                _paths[kv.Key] = kv.Value.Select(r => r.Path).ToList();
            }
            foreach (var c in cat.Configs)
            {
                foreach (var n in c.Names)
                {
                    _configNames.Add(n);
                }
            }
        }

        /// <summary>
        /// True only for sections the catalog read as a list of fields.
        /// </summary>
        public bool HasSection(string section) => _roots.ContainsKey(section);

        /// <summary>
        /// Walks the path's tokens down the section's trie. It returns at the first token it can
        /// judge, or Ok with the final node's row once every token matches. Along the way it builds
        /// done, the matched prefix as the user spelled it, which messages and suggestions reuse.
        /// </summary>
        public PathResult Check(string section, string path)
        {
            FieldNode root;
            if (!_roots.TryGetValue(section, out root))
            {
                // A section the catalog does not describe is accepted rather than flagged.
                return new PathResult(PathVerdict.Ok);
            }

            var tokens = FieldPathToken.TryParse(path);
            if (tokens == null)
            {
                return new PathResult(PathVerdict.Unknown, "'" + path + "' has an unclosed '['");
            }
            // An empty path, or one made only of dots, is accepted.
            if (tokens.Count == 0)
            {
                return new PathResult(PathVerdict.Ok);
            }

            var node = root;
            var done = "";
            for (var i = 0; i < tokens.Count; i++)
            {
                var tok = tokens[i];

                // Below a field whose kind is "configs", a token that matches no real child names
                // a config. ConfigName then decides the whole result, and the tokens after it are
                // not checked.
                if (node.Row?.EffectiveKind == "configs"
                    && (tok.IsIndex || node.Child(tok.Text) == null))
                {
                    return ConfigName(section, tok, done, tokens, i);
                }

                if (tok.IsIndex)
                {
                    var element = node.Element;
                    if (element != null)
                    {
                        int n;
                        // Only numeric indices are bounded, and only when the catalog recorded
                        // some. Example: with FixedCount 3, "a[5].x" gives "a has 3 entries" and
                        // the suggestion "a[2].x".
                        if (int.TryParse(tok.Text, out n) && node.FixedCount > 0 && n >= node.FixedCount)
                        {
                            return new PathResult(PathVerdict.Unknown,
                                string.Format("{0} has {1} entries", done, node.FixedCount),
                                suggestion: Join(tokens, i, done + "[" + (node.FixedCount - 1) + "]"));
                        }
                        node = element;
                        done += "[" + tok.Text + "]";
                        continue;
                    }

                    // An index on a node with no element. A group, scalar or enum cannot take one;
                    // "the entry" names the root when nothing has matched yet.
                    var here = node.Row;
                    if (here == null || IsPlain(here))
                    {
                        return new PathResult(PathVerdict.Unknown,
                            (done.Length == 0 ? "the entry" : done) + " is not a list");
                    }
                    // A struct whose own fields the game never reported: the game knows
                    // its size, not its shape, so which entries exist is the game's to say.
                    return new PathResult(PathVerdict.Ok);
                }

                var name = tok.Text;
                var nth = "";
                // The first token of a template path may carry a "#n" suffix. Example: "Light#2"
                // is looked up as "Light", and "#2" is put back on any spelling suggestion.
                // Because hash must be above 0, a leading "#" is never split off.
                if (i == 0 && section == "templates")
                {
                    var hash = name.IndexOf('#');
                    if (hash > 0 && int.TryParse(name.Substring(hash + 1), out _))
                    {
                        nth = name.Substring(hash);
                        name = name.Substring(0, hash);
                    }
                }

                FieldNode child;
                if ((child = node.Child(name)) != null)
                {
                    node = child;
                    // done gets the token as typed, including any "#n" suffix and the user's case.
                    done += (done.Length == 0 ? "" : ".") + tok.Text;
                    continue;
                }

                // A recorded leaf with no match for the name: a scalar or enum has no fields, so
                // this is an error. A struct whose fields were never listed is accepted unchecked.
                if (node.IsLeaf && node.Row != null)
                {
                    if (IsPlain(node.Row))
                    {
                        return new PathResult(PathVerdict.Unknown,
                            done + " is a " + node.Row.Type + ": it has no field '" + tok.Text + "'");
                    }
                    return new PathResult(PathVerdict.Ok);
                }
                // A list with no named fields, reached by a name instead of an index. Example:
                // "pts.x" gives "pts is a list: it needs an index before 'x'" and the suggestion
                // "pts[0].x".
                if (node.Element != null && node.Row != null && node.Children.Count == 0)
                {
                    return new PathResult(PathVerdict.Unknown,
                        done + " is a list: it needs an index before '" + tok.Text + "'",
                        Join(tokens, i - 1, done + "[0]"));
                }

                return Missing(section, tokens, i, done, node, name, nth);
            }

            // Row is null when the walk ends on a group.
            return new PathResult(PathVerdict.Ok, row: node.Row);
        }

        /// <summary>
        /// The decision uses the row's type and enum list only; Kind is not consulted.
        /// </summary>
        static bool IsPlain(FieldRow r)
        {
            return FieldCatalog.ScalarOfType(r.Type) != null || r.EnumNames != null;
        }

        /// <summary>
        /// Accepts index tokens, names beginning "0x" in any case, any name when no config names
        /// are known, and known names in any case. Otherwise it offers the nearest known name in
        /// place of this token, keeping the rest of the path.
        /// </summary>
        PathResult ConfigName(string section, FieldPathToken tok, string done, List<FieldPathToken> tokens, int at)
        {
            var name = tok.Text;
            if (tok.IsIndex || name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || _configNames.Count == 0 || _configNames.Contains(name))
            {
                return new PathResult(PathVerdict.Ok);
            }
            var near = FieldSuggest.Best(name, _configNames);
            return new PathResult(PathVerdict.UnknownConfig,
                "no Impact program of this game names a config '" + name + "'",
                near == null ? null : Join(tokens, at, done + "." + near));
        }

        /// <summary>
        /// Suggestion attempts run in order, and the first that succeeds wins. First comes a
        /// respelling of this one name among the node's children. Next comes the whole path, with
        /// indices made generic, matched against every path in the section. Last comes the single
        /// catalog path ending in this name. _paths always has the section here, because Check
        /// returned early for unknown ones.
        /// </summary>
        PathResult Missing(string section, List<FieldPathToken> tokens, int at, string done,
                           FieldNode node, string name, string nth)
        {
            var what = done.Length == 0
                ? (section == "templates" ? "no template has a component or field" : section + " have no field")
                : done + " has no field";

            string near = null;
            var spell = FieldSuggest.Best(name, node.Children.Select(c => c.Name));
            if (spell != null)
            {
                near = Join(tokens, at, (done.Length == 0 ? "" : done + ".") + spell + nth);
            }

            // Every index token, numeric or not, becomes "[*]". Example: "pos[3].xx" becomes
            // "pos[*].xx". A suggestion found this way is a catalog path in that generic form, not
            // the user's indices.
            var whole = Normal(string.Concat(tokens.Select(t => t.IsIndex ? "[*]" : "." + t.Text)).TrimStart('.'));
            if (near == null)
            {
                near = FieldSuggest.Best(whole, _paths[section].Select(Normal));
            }

            if (near == null)
            {
                var tail = "." + name;
                // Two matches are enough to know the suffix is ambiguous, and then no suggestion
                // is made. A catalog path with no dot before the name never matches.
                var ends = _paths[section].Where(p => p.EndsWith(tail, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
                if (ends.Count == 1)
                {
                    near = ends[0];
                }
            }

            // The message quotes the token as typed, including any "#n" suffix.
            return new PathResult(PathVerdict.Unknown, what + " '" + tokens[at].Text + "'", near);
        }

        /// <summary>
        /// Example: "a[12].b" becomes "a[*].b". Index text that is not all digits is left as it is.
        /// </summary>
        static string Normal(string path) => Regex.Replace(path, @"\[\d+\]", "[*]");

        /// <summary>
        /// head stands in for tokens 0 through at, and the later tokens are rendered back after it.
        /// Example: tokens a, b, c with at 1 and head "a.bb" give "a.bb.c".
        /// </summary>
        static string Join(List<FieldPathToken> tokens, int at, string head)
        {
            var s = head;
            for (var i = at + 1; i < tokens.Count; i++)
            {
                s += tokens[i].IsIndex ? "[" + tokens[i].Text + "]" : "." + tokens[i].Text;
            }
            return s;
        }
    }

    /// <summary>
    /// Given a misspelling, picks one candidate close enough to offer, or none.
    /// </summary>
    static class FieldSuggest
    {
        /// <summary>
        /// The closest candidate to `word` by Damerau-Levenshtein distance, within a
        /// third of its length (at least 1, at most 4). Null where candidates tie or
        /// none is close enough.
        ///
        /// The distance counts a reversed pair as one mistake, which ordinary
        /// Levenshtein charges for as two. Where candidates tie, Null says so rather
        /// than guessing.
        /// </summary>
        public static string Best(string word, IEnumerable<string> candidates)
        {
            if (word.Length == 0)
            {
                return null;
            }

            // Example: a 9-character word allows 3 edits, a 2-character word still allows 1, and a
            // 15-character word is capped at 4.
            var limit = Math.Max(1, Math.Min(4, word.Length / 3));
            string best = null;
            var bestDist = int.MaxValue;
            var tie = false;

            foreach (var c in candidates)
            {
                // The distance can never be less than the length difference, so those candidates
                // are skipped without computing it. An exact ordinal match is skipped so a word
                // never suggests itself, but a case-only variant scores 0 and can be offered.
                if (Math.Abs(c.Length - word.Length) > limit || c == word)
                {
                    continue;
                }
                var d = Distance(word, c);
                if (d > limit)
                {
                    continue;
                }
                // A strictly closer candidate clears any earlier tie.
                if (d < bestDist)
                {
                    best = c;
                    bestDist = d;
                    tie = false;
                }
                else if (d == bestDist && !string.Equals(best, c, StringComparison.Ordinal))
                {
                    tie = true;
                }
            }
            return tie ? null : best;
        }

        /// Damerau-Levenshtein, ignoring case: insert, delete and replace cost one,
        /// and so does swapping two adjacent characters — what someone mistyping
        /// `potisions` for `positions` has actually done.
        public static int Distance(string a, string b)
        {
            // Cell [i, j] holds the distance between the first i characters of a and the first j
            // of b. The border rows give the cost of building either prefix from nothing.
            var d = new int[a.Length + 1, b.Length + 1];
            for (var i = 0; i <= a.Length; i++)
            {
                d[i, 0] = i;
            }
            for (var j = 0; j <= b.Length; j++)
            {
                d[0, j] = j;
            }

            for (var i = 1; i <= a.Length; i++)
            {
                for (var j = 1; j <= b.Length; j++)
                {
                    // Comparison is case-insensitive through invariant lowercasing.
                    var cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);

                    // An adjacent swap costs one edit. Example: "form" against "from" scores 1,
                    // not 2. A pair once swapped is not edited again, which is the restricted form
                    // of the distance.
                    if (i > 1 && j > 1
                        && char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 2])
                        && char.ToLowerInvariant(a[i - 2]) == char.ToLowerInvariant(b[j - 1]))
                    {
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                    }
                }
            }
            return d[a.Length, b.Length];
        }
    }
}
