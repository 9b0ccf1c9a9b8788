/*
 * Generates three C# source files from a FieldCatalog: the GameFields path classes, the
 * GameFieldNodes structs those paths reach, and the GameEnums types their values use. The
 * constructor collects enums first so that ValueType can resolve enum identifiers. Emit then walks
 * each selected section's FieldNode tree through Member, which recurses into Struct for nested
 * nodes. Struct appends each struct's source to the shared _nodes builder. Because Emit is an
 * iterator, the GameFieldNodes file is only assembled after the GameFields file has been yielded
 * and _nodes is complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Kiln.GameIds
{
    /// <summary>Writes the typed field paths, the structures they reach and the enums they name from a
    /// <see cref="FieldCatalog"/>.</summary>
    internal sealed partial class GameFieldsEmitter
    {
        /// <summary>
        /// These names are qualified with global:: so the emitted code binds to these types
        /// whatever names the consuming project declares.
        /// </summary>
        private const string FieldType = "global::Kiln.Field";
        private const string ReadOnlyFieldType = "global::Kiln.ReadOnlyField";
        private const string JsonNodeType = "global::System.Text.Json.Nodes.JsonNode?";
        private const string PathHelper = "global::Kiln.FieldPath";
        /// <summary>
        /// This constant and Nodes end with a dot because they are prefixes to which a type name is
        /// appended.
        /// </summary>
        private const string Enums = "global::Kiln.GameIds.GameEnums.";
        private const string Nodes = "global::Kiln.GameIds.GameFieldNodes.";

        private readonly FieldCatalog _cat;
        /// <summary>
        /// A null value selects every section; otherwise only the listed section keys are emitted.
        /// </summary>
        private readonly HashSet<string>? _only;
        /// <summary>
        /// Keyed by the catalog's enum type name and filled once by CollectEnums; each entry's
        /// Ident is the name ValueType emits.
        /// </summary>
        private readonly Dictionary<string, EnumDef> _enums = new Dictionary<string, EnumDef>(StringComparer.Ordinal);
        /// <summary>
        /// Collects struct sources as Struct writes them during the GameFields pass; they are
        /// appended later into GameFieldNodes.
        /// </summary>
        private readonly StringBuilder _nodes = new StringBuilder();
        /// <summary>
        /// Holds the names taken in GameFieldNodes across all sections; it is seeded with
        /// ConfigValues because ConfigStruct writes that struct, so no generated struct can claim
        /// its name.
        /// </summary>
        private readonly HashSet<string> _nodeNames = new HashSet<string>(StringComparer.Ordinal) { "ConfigValues" };

        public GameFieldsEmitter(FieldCatalog cat, HashSet<string>? only = null)
        {
            _cat = cat;
            _only = only;
            // This call must come after _only is set, because CollectEnums reads Sections, which
            // filters by _only.
            CollectEnums();
        }

        /// <summary>
        /// Sections with no rows are skipped, and ordinal ordering keeps the output deterministic
        /// from run to run.
        /// </summary>
        private IEnumerable<KeyValuePair<string, List<FieldRow>>> Sections =>
            _cat.Fields.Where(k => k.Value.Count > 0 && (_only == null || _only.Contains(k.Key)))
                        .OrderBy(k => k.Key, StringComparer.Ordinal);

        /// <summary>The files the catalog yields: the field paths, the structures they reach, and the
        /// enums they name.</summary>
        public IEnumerable<(string FileName, string Source)> Emit(Func<StringBuilder> header, string build)
        {
            {
                // header() is called once per file, so each file starts from a fresh builder.
                var sb = header();
                sb.AppendLine("namespace Kiln.GameIds");
                sb.AppendLine("{");
                sb.Append("    /// <summary>").Append(GameIdsGenerator.Xml($"Typed paths of the game's data structures, from the local catalog of {build}. Use them with Content.Items.Get(...).Set(field, value) and the other typed overloads; a field's Path is the string a data pack writes."));
                sb.AppendLine("</summary>");
                sb.AppendLine("    public static partial class GameFields");
                sb.AppendLine("    {");

                // Writing the members here also fills _nodes and _nodeNames as a side effect.
                foreach (var section in Sections)
                {
                    var name = Pascal(section.Key);
                    var node = FieldNode.Build(section.Value);
                    sb.Append("        /// <summary>").Append(GameIdsGenerator.Xml($"The paths of `{section.Key}` entries.")); sb.AppendLine("</summary>");
                    sb.Append("        public static partial class ").AppendLine(name);
                    sb.AppendLine("        {");
                    // Each section class gets its own set of used names, so colliding siblings get
                    // suffixes: two children that both become Speed yield Speed and Speed_2, and a
                    // child named path yields Path_2 because Path is reserved.
                    var used = Reserved(name);
                    foreach (var child in node.Children)
                        Member(sb, "            ", child, section.Key, name, null, used);
                    sb.AppendLine("        }");
                }
                sb.AppendLine("    }");
                sb.AppendLine("}");
                yield return ("Kiln.GameIds.GameFields.g.cs", sb.ToString());
            }
            {
                // This block only runs once the caller has taken the first file, by which time
                // every struct is already in _nodes.
                var sb = header();
                sb.AppendLine("namespace Kiln.GameIds");
                sb.AppendLine("{");
                sb.AppendLine("    /// <summary>The structures of <see cref=\"GameFields\"/>: reached through it, not named by hand.</summary>");
                sb.AppendLine("    public static partial class GameFieldNodes");
                sb.AppendLine("    {");
                // ConfigValues is written first, followed by the structs in the order Struct
                // finished them.
                ConfigStruct(sb);
                sb.Append(_nodes);
                sb.AppendLine("    }");
                sb.AppendLine("}");
                yield return ("Kiln.GameIds.GameFieldNodes.g.cs", sb.ToString());
            }
            yield return ("Kiln.GameIds.GameEnums.g.cs", EnumsSource(header(), build));
        }

        /// <summary>Members a struct or a section already has, so a member's name can't collide
        /// with one of its own (they get a numeric suffix instead).</summary>
        private static HashSet<string> Reserved(string own) => new HashSet<string>(StringComparer.Ordinal)
        {
            own, "Path", "Self", "All", "Item", "ToString", "Equals", "GetHashCode", "GetType", "Named", "ById"
        };

        /// <summary>
        /// Tries the name bare, then name_2, name_3 and so on, keeping the first one not yet in
        /// used and recording it there; for example, with used holding Path, the name Path returns
        /// Path_2.
        /// </summary>
        private static string Unique(HashSet<string> used, string name)
        {
            var n = name;
            for (int k = 2; !used.Add(n); k++) n = $"{name}_{k.ToString(CultureInfo.InvariantCulture)}";
            return n;
        }

        /// <summary>
        /// A null at means a section root, where the path is just the literal of the name; inside a
        /// struct, it becomes an expression joining at with the literal of "." plus the name.
        /// </summary>
        private static string PathExpr(string? at, string suffix)
        {
            return at == null ? GameIdsGenerator.Lit(suffix) : at + " + " + GameIdsGenerator.Lit("." + suffix);
        }

        /// <summary>One member of a node: a field handle, a config collection, or a nested
        /// structure.</summary>
        private void Member(StringBuilder sb, string indent, FieldNode n, string section, string prefix, string? at, HashSet<string> used)
        {
            // Only a section class's direct children have no at; they are emitted as static
            // members, while members inside structs are emitted as instance members.
            var rootName = at == null;
            var name = Unique(used, Pascal(n.Name));
            // The raw name is passed only at the root, so a root node without a row still gets a
            // summary.
            Doc(sb, indent, n.Row, rootName ? n.Name : null);
            var expr = PathExpr(at, n.Name);

            // The configs check comes before IsLeaf, so a configs row always becomes a
            // ConfigValues member.
            if (n.Row?.EffectiveKind == "configs")
            {
                sb.Append(indent).Append(rootName ? "public static " : "public ")
                    .Append(Nodes).Append("ConfigValues ").Append(name)
                    .Append(" => new(").Append(GameIdsGenerator.Lit(section)).Append(", ").Append(expr).AppendLine(");");
            }
            else if (n.IsLeaf)
            {
                sb.Append(indent).Append(rootName ? "public static " : "public ")
                    .Append(Leaf(n.Row!)).Append(' ').Append(name)
                    .Append(" => new(").Append(GameIdsGenerator.Lit(section)).Append(", ").Append(expr).AppendLine(");");
            }
            else
            {
                // A nested type is named from the enclosing name plus the member name: member
                // Stats of section class Items gives Items_Stats, and its child Damage gives
                // Items_Stats_Damage.
                var type = Struct(n, section, prefix + "_" + name);
                sb.Append(indent).Append(rootName ? "public static " : "public ")
                    .Append(Nodes).Append(type).Append(' ').Append(name)
                    .Append(" => new(").Append(expr).AppendLine(");");
            }
        }

        /// <summary>Writes struct <paramref name="n"/>'s type (named <paramref name="wanted"/>, or with a
        /// numeric suffix if that name is taken) and its members into the structures file.</summary>
        /// <returns>The type's name.</returns>
        private string Struct(FieldNode n, string section, string wanted)
        {
            // Any @ that Ident adds is dropped, and uniqueness is checked against _nodeNames
            // across all sections, so a repeated nested name gets a suffix.
            var name = Unique(_nodeNames, GameIdsGenerator.Ident(wanted).TrimStart('@'));
            // A separate builder is used because Member may call Struct for child structs, which
            // append to _nodes first; as a result, inner types appear before the struct that holds
            // them.
            var sb = new StringBuilder();
            sb.Append("        public readonly struct ").AppendLine(name);
            sb.AppendLine("        {");
            sb.AppendLine("            private readonly string _p;");
            sb.Append("            public ").Append(name).AppendLine("(string path) { _p = path; }");
            sb.AppendLine("            /// <summary>The path of this structure.</summary>");
            sb.AppendLine("            public string Path => _p;");
            sb.AppendLine("            public override string ToString() => _p;");

            var used = Reserved(name);
            // A row on a non-leaf node means the structure is itself a catalog field, so Self
            // exposes the whole value.
            if (n.Row != null)
            {
                sb.AppendLine("            /// <summary>This structure or list as one value (JSON, as in a data pack).</summary>");
                sb.Append("            public ").Append(Leaf(n.Row)).Append(" Self => new(").Append(GameIdsGenerator.Lit(section)).AppendLine(", _p);");
            }
            foreach (var child in n.Children)
                Member(sb, "            ", child, section, name, "_p", used);
            var elem = n.Element;
            // A non-null Element marks the node as a list, which gets the indexers and All.
            if (elem != null) ListMembers(sb, n, elem, section, name);
            sb.AppendLine("        }");
            _nodes.Append(sb);
            return name;
        }
        private void ListMembers(StringBuilder sb, FieldNode list, FieldNode el, string section, string owner)
        {
            string type, ctor;
            // Leaf and config elements take the section and a path, while struct elements take
            // only the path, matching the constructors emitted elsewhere; {0} receives the path
            // expression.
            if (el.IsLeaf || el.Row?.EffectiveKind == "configs")
            {
                type = el.IsLeaf ? Leaf(el.Row!) : Nodes + "ConfigValues";
                ctor = "new " + type + "(" + GameIdsGenerator.Lit(section) + ", {0})";
            }
            else
            {
                type = Nodes + Struct(el, section, owner + "_Element");
                ctor = "new " + type + "({0})";
            }
            // For a FixedCount of 4, the summary reads "Element 0 to 3."; when FixedCount is 0, it
            // reads "Element by index."
            sb.Append("            /// <summary>Element ").Append($"{(list.FixedCount > 0 ? $"0 to {(list.FixedCount - 1).ToString(CultureInfo.InvariantCulture)}" : "by index")}.</summary>");
            sb.AppendLine();
            // FixedCount is passed to FieldPath.Element as written, and it is 0 for
            // variable-length lists.
            sb.Append("            public ").Append(type).Append(" this[int index] => ")
                .Append(string.Format(CultureInfo.InvariantCulture, ctor, $"{PathHelper}.Element(_p, index, {list.FixedCount.ToString(CultureInfo.InvariantCulture)})"))
                .AppendLine(";");
            sb.AppendLine("            /// <summary>Every element: a write changes them all.</summary>");
            // The [*] suffix addresses every element of the list at once.
            sb.Append("            public ").Append(type).Append(" All => ").Append(string.Format(CultureInfo.InvariantCulture, ctor, "_p + \"[*]\"")).AppendLine(";");
            // The string-selector indexer is only written for lists without a fixed count.
            if (list.FixedCount == 0)
            {
                sb.AppendLine("            /// <summary>An element by what kiln.gamedata selects with: <c>Type</c>, <c>Type#k</c> (the k-th of that type in a list of variants) or the GUID of its <c>guid</c> field.</summary>");
                sb.Append("            public ").Append(type).Append(" this[string selector] => ").Append(string.Format(CultureInfo.InvariantCulture, ctor, "_p + \"[\" + selector + \"]\"")).AppendLine(";");
            }
        }

        private static void Doc(StringBuilder sb, string indent, FieldRow? row, string? rootName)
        {
            // A node without a row gets a summary only at the root, where it shows its name;
            // nested row-less nodes get none.
            if (row == null)
            {
                if (rootName != null) sb.Append(indent).Append("/// <summary><c>").Append(GameIdsGenerator.Xml(rootName)).AppendLine("</c></summary>"); return;
            }
            // The read-only note appears under the same condition that makes Leaf choose
            // ReadOnlyField.
            sb.Append(indent).Append("/// <summary>").Append(GameIdsGenerator.Xml(row.Type))
                .Append(": <c>").Append(GameIdsGenerator.Xml(row.Path)).Append("</c>")
                .Append(row.Writable ? "" : ". Read-only: an identity field or a name.")
                .AppendLine("</summary>");
        }

        /// <summary>The handle an element is.</summary>
        private string Leaf(FieldRow? row)
        {
            // A null row gives a writable Field of JsonNode?.
            var t = row == null ? JsonNodeType : ValueType(row.EffectiveKind, row.Type, row.EnumNames);
            return (row == null || row.Writable ? FieldType : ReadOnlyFieldType) + "<" + t + ">";
        }
        /// <summary>
        /// Maps a catalog kind to a C# type: for example, sint32 becomes int and time becomes
        /// TimeSpan; unknown kinds fall back to JsonNode?.
        /// </summary>
        private string ValueType(string kind, string? type, List<string>? enumNames)
        {
            switch (kind)
            {
                case "bool": return "bool";
                case "uint8": return "byte";
                case "sint8": return "sbyte";
                case "uint16": return "ushort";
                case "sint16": return "short";
                case "uint32": return "uint";
                case "sint32": return "int";
                case "uint64": return "ulong";
                case "sint64": return "long";
                case "float32": return "float";
                // Both number and float64 map to double.
                case "number": case "float64": return "double";
                case "time": return "global::System.TimeSpan";
                case "guid": return "global::System.Guid";
                // A ref value is typed as its string form.
                case "string": case "ref": return "string";
                case "enum": case "flags":
                    // An enum or flag set missing from _enums, such as one AddEnum rejected, falls
                    // back to JsonNode?.
                    if (type == null || enumNames == null || !_enums.TryGetValue(type, out var e)) return JsonNodeType;
                    return Enums + e.Ident;
                default: return JsonNodeType;
            }
        }
    }
}
