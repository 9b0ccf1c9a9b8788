using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Kiln.GameIds
{
    internal sealed partial class GameFieldsEmitter
    {
        /// <summary>Writes the ConfigValues structure: a member per config name, the configs that share
        /// a name (ignoring case) becoming one member.</summary>
        private void ConfigStruct(StringBuilder sb)
        {
            sb.AppendLine("        /// <summary>Config values by the names the game's Impact programs give them. A name several config ids share resolves to the one the entry holds; if it holds none, use <see cref=\"ById{T}\"/>.</summary>");
            sb.AppendLine("        public readonly struct ConfigValues");
            sb.AppendLine("        {");
            sb.AppendLine("            private readonly string _s, _p;");
            sb.AppendLine("            public ConfigValues(string section, string path) { _s = section; _p = path; }");
            sb.AppendLine("            /// <summary>The path of this list of configs.</summary>");
            sb.AppendLine("            public string Path => _p;");
            sb.AppendLine("            public override string ToString() => _p;");
            sb.AppendLine("            /// <summary>This list as one value (JSON, as in a data pack).</summary>");
            sb.Append("            public ").Append(FieldType).Append('<').Append(JsonNodeType).AppendLine("> Self => new(_s, _p);");
            sb.AppendLine("            /// <summary>A config by a name this game does not list, such as one your own Impact program declares (<c>mymod.Radius</c>).</summary>");
            sb.Append("            public ").Append(FieldType).AppendLine("<T> Named<T>(string name) => new(_s, _p + \"[\" + name + \"]\");");
            sb.AppendLine("            /// <summary>A config by its id.</summary>");
            sb.Append("            public ").Append(FieldType).AppendLine("<T> ById<T>(uint id) => new(_s, _p + \".0x\" + id.ToString(\"x8\"));");
            var used = Reserved("ConfigValues");
            // Configs are grouped by their first name ignoring case, so RADIUS and Radius share
            // one member; a config with no names is reached only by ById or Named.
            foreach (var members in _cat.Configs
                .Where(c => c.Names.Count > 0)
                .GroupBy(c => c.Names[0], StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // The group key's spelling depends on order, so the first member's own name is
                // used for both the identifier and the path.
                var canonical = members.First().Names[0];
                var name = Unique(used, Pascal(canonical));
                var type = ConfigValueType(members.ToList());
                var ids = string.Join(", ", members.Select(c => c.Id));
                var also = members.SelectMany(c => c.Names).Where(n => !string.Equals(n, canonical, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
                sb.Append("            /// <summary>").Append(GameIdsGenerator.Xml($"{members.First().Type ?? "a value"}, {ids}{(also.Count > 0 ? "; also called " + string.Join(", ", also) : "")}.")); sb.AppendLine("</summary>");
                sb.Append("            public ").Append(FieldType).Append('<').Append(type).Append("> ").Append(name)
                    .Append(" => new(_s, _p + ").Append(GameIdsGenerator.Lit(canonical.IndexOf('.') >= 0 ? "[" + canonical + "]" : "." + canonical)).AppendLine(");");
            }
            sb.AppendLine("        }");
        }

        private string ConfigValueType(List<ConfigRow> configs)
        {
            // A config with no kind is treated as a number, which maps to double.
            var types = configs.Select(c => ValueType(c.Kind ?? "number", c.Type, c.EnumNames)).Distinct(StringComparer.Ordinal).ToList();
            if (types.Count == 1) return types[0];
            // Mixed numeric kinds all fit in double, such as byte with float; a mix with any other
            // type falls back to JSON.
            if (types.All(t => t == "byte" || t == "uint" || t == "sbyte" || t == "short" || t == "float" || t == "ushort" || t == "double" || t == "int")) return "double";
            return JsonNodeType;
        }

        /// <summary>Records the enums of the catalog's fields and configs and gives each the identifier
        /// it's emitted under: its short name, or its full name where two types share the short one.</summary>
        private void CollectEnums()
        {
            foreach (var section in Sections)
                foreach (var row in section.Value)
                    AddEnum(row.Type, row.EffectiveKind, row.EnumNames, row.EnumNumbers);
            foreach (var config in _cat.Configs)
                AddEnum(config.Type, config.Kind, config.EnumNames, config.EnumNumbers);
            // Counts are by short name, so two types ending in ::Mode are both emitted under their
            // full names, as Ui_Mode and Ai_Mode.
            var sizes = _enums.Values.GroupBy(e => ShortEnumName(e.Type), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            var used = new HashSet<string>(StringComparer.Ordinal) { "GameEnums" };
            foreach (var e in _enums.Values.OrderBy(x => x.Type, StringComparer.Ordinal))
            {
                var own = ShortEnumName(e.Type);
                // Full names have :: replaced by _ to form one identifier.
                var ident = sizes[own] > 1 ? Pascal(GameIdsGenerator.Ident(e.Type.Replace("::", "_"))) : GameIdsGenerator.Ident(own);
                // Unique still guards against a full name colliding with another type's short
                // name.
                e.Ident = Unique(used, ident);
            }
        }

        /// <summary>The last part of an enum type's name (a <c>Bitmask&lt;T&gt;</c> as T's with
        /// <c>Mask</c> appended).</summary>
        private static string ShortEnumName(string type)
        {
            if (type.StartsWith("Bitmask", StringComparison.Ordinal))
            {
                var b = type.IndexOf('<');
                // Bitmask<Game::Flag> becomes FlagMask, set apart from the enum Flag itself.
                if (b > 0) return ShortEnumName(type.Substring(b + 1).TrimEnd('>')) + "Mask";
            }
            var i = type.LastIndexOf("::", StringComparison.Ordinal);
            return i < 0 ? type : type.Substring(i + 2);
        }

        /// <summary>The source of the enums and flag sets the catalog names; a flag set's members are
        /// bit positions.</summary>
        private string EnumsSource(StringBuilder sb, string build)
        {
            sb.AppendLine("namespace Kiln.GameIds");
            sb.AppendLine("{");
            sb.Append("    /// <summary>").Append(GameIdsGenerator.Xml($"The game's enums and flag sets, from the local catalog of {build}.")); sb.AppendLine("</summary>");
            sb.AppendLine("    public static partial class GameEnums");
            sb.AppendLine("    {");
            foreach (var e in _enums.Values.OrderBy(e => e.Ident, StringComparer.Ordinal))
            {
                sb.Append("        /// <summary>").Append(GameIdsGenerator.Xml((e.Flags ? "Flags of " : "") + e.Type)); sb.AppendLine("</summary>");
                if (e.Flags) sb.AppendLine("        [global::System.Flags]");
                // A flag set is always ulong because its members can reach 1UL << 63; a plain enum
                // widens only for a number above int.MaxValue.
                var wide = e.Flags || (e.Numbers != null && e.Numbers.Any(n => n > int.MaxValue));
                sb.Append("        public enum ").Append(e.Ident).AppendLine(wide ? " : ulong" : "");
                sb.AppendLine("        {");
                var used = new HashSet<string>(StringComparer.Ordinal);
                for (int k = 0; k < e.Names.Count; k++)
                {
                    var name = e.Names[k];
                    var member = Unique(used, GameIdsGenerator.Ident(name));
                    // When the identifier differs from the catalog name (escaped, suffixed or
                    // changed by Ident), EnumMember keeps the original name for serialization.
                    if (member.TrimStart('@') != name)
                        sb.Append("            [global::System.Runtime.Serialization.EnumMember(Value = ").Append(GameIdsGenerator.Lit(name)).AppendLine(")]");
                    // Without a number list, or past its end, a member takes its position; a flag
                    // set's number is a bit position, so 3 emits 1UL << 3. A negative number, such as -1
                    // for none, stays negative.
                    var n = e.Numbers != null && k < e.Numbers.Count ? e.Numbers[k] : k;
                    var number = n < 0 ? ((long)n).ToString(CultureInfo.InvariantCulture) : ((ulong)n).ToString(CultureInfo.InvariantCulture);
                    sb.Append("            ").Append(member).Append(" = ");
                    if (e.Flags) sb.Append($"1UL << {number}"); else sb.Append(number);
                    sb.AppendLine(",");
                }
                sb.AppendLine("        }");
            }
            sb.AppendLine("    }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>Capitalizes a catalog name (a section name like <c>items</c> becomes the C# name
        /// <c>Items</c>), leaves a name that's already capitalized or begins with a digit alone, and
        /// drops a verbatim <c>@</c> one introduced for being a keyword.</summary>
        internal static string Pascal(string name)
        {
            var s = GameIdsGenerator.Ident(name);
            if (s.Length > 0 && s[0] == '@') s = s.Substring(1);
            // Only the first character changes, using the invariant culture so the output doesn't
            // depend on the build machine's locale.
            return s.Length > 0 && char.IsLower(s[0]) ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        }

        /// <summary>Records one enum type's members for emission, once per type; a flag set with more
        /// than 64 members or a bit of 64 or more is left out.</summary>
        private void AddEnum(string? type, string? kind, List<string>? names, List<double>? numbers)
        {
            // The first occurrence of a type wins; later rows naming the same type are ignored
            // even if their members differ.
            if (type == null || names == null || names.Count == 0 || _enums.ContainsKey(type)) return;
            var flags = kind == "flags";
            if (flags)
            {
                // 64 members need bits 0 to 63, all that fits in ulong; any more, or a bit of 64
                // or above, would overflow the shift.
                if (names.Count > 64 || numbers != null && numbers.Any(n => n >= 64)) return;
            }
            _enums[type] = new EnumDef(type, flags, names, numbers);
        }

        /// <summary>An enum or flag set to emit.</summary>
        private sealed class EnumDef
        {
            public EnumDef(string type, bool flags, List<string> names, List<double>? numbers)
            {
                Type = type;
                Flags = flags;
                Names = names;
                Numbers = numbers;
            }
            public string Type { get; }
            public bool Flags { get; }
            public List<string> Names { get; }
            public List<double>? Numbers { get; }
            /// <summary>The identifier it's emitted under.</summary>
            public string Ident { get; set; } = "";
        }
    }
}
