/*
 * Works out how much runtime support a mod folder's JSON data needs, on a scale of "none" < "kiln"
 * < "mod", with null meaning nothing was found. OfFolder runs a set of per-file scorers over fixed
 * subfolders, reading each file through Read, and folds the results into a running maximum with
 * Max. It stops at the first "mod", since nothing ranks higher. For blocks, the section's entry in
 * Sections is combined with per-section special cases in OfBlock and with a recursive walk of
 * field names in Fields. The small helpers Text, Entries and Gltf are shared by all the scorers.
 */
using System.IO;
using System.Text.Json;

namespace Kiln.Sdk;

/// <summary>
/// What running a mod's data demands: nothing, Kiln, or a mod client.
/// </summary>
internal static class DataClients {
    /// <summary>
    /// Demands nothing.
    /// </summary>
    public const string None = "none";

    /// <summary>
    /// Demands Kiln, but no mod client.
    /// </summary>
    public const string Kiln = "kiln";

    /// <summary>
    /// Demands a mod client.
    /// </summary>
    public const string Mod = "mod";

    /// <summary>
    /// Keeps a on a tie. Null and unknown strings rank -1, so Max(null, "kiln") returns "kiln",
    /// Max("none", null) returns "none", and Max(null, null) stays null.
    /// </summary>
    public static string Max(string a, string b)
        => Rank(a) < Rank(b) ? b : a;

    /// <summary>
    /// A null level matches no constant case and falls to default, which places null below "none".
    /// </summary>
    private static int Rank(string level) {
        switch (level) {
            case None:
                return 0;
            case Kiln:
                return 1;
            case Mod:
                return 2;
            default:
                return -1;
        }
    }

    /// <summary>
    /// What each block section demands of its own. An unlisted section
    /// demands nothing of its own.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Sections = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["statuses"] = Kiln,
        ["spells"] = Kiln,
        ["weapons"] = Kiln,
        ["perks"] = Kiln,
        ["items"] = Kiln,
        ["wands"] = Kiln,
        ["armor"] = Kiln,
        ["stations"] = Kiln,
        ["cosmetics"] = Kiln,
        ["wornLooks"] = Kiln,
        ["looks"] = Kiln,
        ["weaponStats"] = Kiln,
        ["armorStats"] = Kiln,
        ["weaponClasses"] = Kiln,
        ["armorSlots"] = Kiln,
        ["armorSets"] = Kiln,
        ["onHits"] = Kiln,
        ["props"] = Kiln,
        ["placements"] = Kiln,
        ["comforts"] = Kiln,
        ["processing"] = Kiln,
        ["menus"] = Kiln,
        ["containers"] = Kiln,
        ["doors"] = Kiln,
        ["beds"] = Kiln,
        ["seats"] = Kiln,
        ["interactions"] = Kiln,
        ["hair"] = Kiln,
        ["beards"] = Kiln,
        ["recipes"] = Kiln,
        ["effects"] = None,
        ["abilities"] = None,
        ["triggers"] = None,
        ["screenEffects"] = None,
        ["materialTweaks"] = None,
        ["strengths"] = None,
        ["surfaces"] = None,
        ["lootTables"] = None,
        ["creatures"] = None,
        ["bodies"] = None,
        ["animations"] = None,
        ["ais"] = None,
        ["behaviours"] = None,
        ["attacks"] = None,
        ["rules"] = None,
        ["vfx"] = Mod,
        ["windows"] = Mod,
        ["hudLines"] = Mod,
        ["keyBindings"] = Mod,
        ["sounds"] = Mod,
        ["materials"] = Mod,
        ["talents"] = Mod,
        ["talentTrees"] = Mod,
        ["buildingMaterials"] = Mod,
        ["blueprints"] = Mod,
        ["npcs"] = Mod,
        ["terrainMaterials"] = Mod,
        ["quests"] = Mod,
        ["dialogues"] = Mod
    };

    /// <summary>
    /// Fields that load an asset or name one.
    /// </summary>
    public static readonly IReadOnlyCollection<string> ModFields = [
        "vfx",
        "light",
        "sound",
        "icon",
        "model",
        "female",
        "clips",
        "key"
    ];

    /// <summary>
    /// Skipping comments and allowing trailing commas lets hand-edited files parse instead of being
    /// logged as unreadable.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// What running a mod folder's data demands.
    /// 
    /// Files that cannot be read are logged and count for nothing.
    /// </summary>
    public static string OfFolder(string dir, Action<string>? log = null) {
        // Starting at null rather than None means a folder with no relevant files returns null.
        string best = null;
        // Each subfolder is paired with its scorer. Generated quests reuse OfQuests, and
        // Path.Combine accepts the slash in "quests/generated".
        foreach (var (sub, of) in new (string Dir, Func<JsonElement, string> Of)[] {
            ("blocks", OfBlocks),
            ("skills", OfSkills),
            ("quests", OfQuests),
            ("quests/generated", OfQuests),
            ("content", OfContent)
        }) {
            var d = Path.Combine(dir, sub);
            if (!Directory.Exists(d)) {
                continue;
            }
            // Only top-level *.json files are read. The ordinal sort fixes the scan order, and
            // with it which unreadable files get logged before an early return.
            foreach (var file in Directory.GetFiles(d, "*.json").OrderBy(f => f, StringComparer.Ordinal)) {
                // The assignment inside the condition updates best and returns as soon as it
                // reaches Mod.
                if ((best = Max(best, Read(file, of, log))) == Mod) {
                    return Mod;
                }
            }
        }
        // The assets and cook files are scored only when no earlier file returned Mod. A missing
        // file gives null, which leaves best unchanged.
        best = Max(best, Read(Path.Combine(dir, "assets", "assets.json"), OfAssets, log));
        return Max(best, Read(Path.Combine(dir, "assets", "cook.json"), OfCook, log));
    }

    /// <summary>
    /// Returns null for an absent file or one that fails with an IO, JSON or access error. Any
    /// other exception propagates. Scorers return strings only, so nothing they return depends on
    /// the document disposed here.
    /// </summary>
    private static string Read(string file, Func<JsonElement, string> of, Action<string> log) {
        if (!File.Exists(file)) {
            return null;
        }
        try {
            using var document = JsonDocument.Parse(File.ReadAllText(file), Options);
            return of(document.RootElement);
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
            log?.Invoke($"cannot read {file}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// What a blocks file demands: the most any of its blocks does, by
    /// the section it sits in.
    /// </summary>
    public static string OfBlocks(JsonElement root) {
        // A root that is not an object, such as a top-level array, demands nothing.
        if (root.ValueKind != JsonValueKind.Object) {
            return null;
        }
        string best = null;
        foreach (var section in root.EnumerateObject()) {
            // Sections whose value is not an object are skipped, so their contents are never
            // scored.
            if (section.Value.ValueKind != JsonValueKind.Object) {
                continue;
            }
            foreach (var block in section.Value.EnumerateObject()) {
                if ((best = Max(best, OfBlock(section.Name, block.Value))) == Mod) {
                    return Mod;
                }
            }
        }
        return best;
    }

    public static string OfBlock(string section, JsonElement b) {
        // None and unlisted sections both start at null. For example, an "effects" block with no
        // asset fields returns null, not "none".
        var own = Sections.TryGetValue(section, out var level) && level != None ? level : null;
        // A Mod section needs no further inspection.
        if (own == Mod) {
            return Mod;
        }

        // A non-object block gets its section's level and skips the field walk.
        if (b.ValueKind != JsonValueKind.Object) {
            return own;
        }
        switch (section) {
            case "abilities":
                // For abilities, a non-empty "key" string needs a mod. An "item", a non-plain
                // delivery or a cast animation each raise the block to Kiln. For example,
                // {"type":"self"} is plain, while the same delivery with "tweak":{"x":1} is not.
                if (Text(b, "key").Length > 0) {
                    return Mod;
                }
                if (b.TryGetProperty("item", out _)) {
                    own = Max(own, Kiln);
                }

                if (b.TryGetProperty("delivery", out var delivery) && !PlainSelf(delivery)) {
                    own = Max(own, Kiln);
                }

                if (b.TryGetProperty("cast", out var cast) && cast.ValueKind == JsonValueKind.Object && cast.TryGetProperty("animation", out _)) {
                    own = Max(own, Kiln);
                }
                break;
            // A top-level "model" or "clips" has parent null inside Fields, which checks them only
            // under "body" or "animation", so these two sections test them here.
            case "bodies":
                if (Text(b, "model").Length > 0) {
                    return Mod;
                }
                break;
            case "animations":
                if (Text(b, "clips").Length > 0) {
                    return Mod;
                }
                break;
            // An attack block without a "sequence" property needs Kiln.
            case "attacks":
                if (!b.TryGetProperty("sequence", out _)) {
                    own = Max(own, DataClients.Kiln);
                }
                break;
        }

        // The block's own fields are walked with parent null, and the higher of that and the
        // section level wins.
        return Max(own, Fields(b, section, null));
    }

    /// <summary>
    /// A delivery of type "self" with no vfx and no tweak.
    /// </summary>
    private static bool PlainSelf(JsonElement d)
        => d.ValueKind == JsonValueKind.Object && Text(d, "type") == "self"
            && !d.TryGetProperty("vfx", out _) && (!d.TryGetProperty("tweak", out var tweak) || tweak.ValueKind != JsonValueKind.Object || !tweak.EnumerateObject().Any());

    /// <summary>
    /// One block's references, by their field names, through nested
    /// objects and arrays.
    /// </summary>
    private static string Fields(JsonElement e, string section, string parent) {
        string best = null;
        // Array elements keep the parent name of the array, so a list under "body" is still
        // treated as under body.
        if (e.ValueKind == JsonValueKind.Array) {
            foreach (var v in e.EnumerateArray()) {
                if ((best = Max(best, Fields(v, section, parent))) == Mod) {
                    return Mod;
                }
            }
            return best;
        }
        // Scalars demand nothing on their own; their meaning comes from the property name, which
        // is handled in the loop below.
        if (e.ValueKind != JsonValueKind.Object) {
            return null;
        }
        foreach (var property in e.EnumerateObject()) {
            // Non-string values become "", so each string check below treats them as absent.
            var value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? "" : "";
            switch (property.Name) {
                case "vfx":
                case "light": {
                    // The id is either the object's "name" or the plain string. "game:fire" or a
                    // GUID raises to Kiln, while "sparks" returns Mod.
                    var id = property.Value.ValueKind == JsonValueKind.Object ? Text(property.Value, "name") : value;
                    if (id.Length > 0) {
                        if (!id.StartsWith("game:", StringComparison.Ordinal) && !Guid.TryParse(id, out _)) {
                            return Mod;
                        }
                        best = Max(best, Kiln);
                    }
                    break;
                }
                case "sound":
                    // A GUID sound adds nothing, while any other non-empty string needs a mod.
                    if (value.Length > 0 && !Guid.TryParse(value, out _)) {
                        return Mod;
                    }
                    break;
                case "icon":
                    // The .png match ignores case, so "Icon.PNG" also needs a mod.
                    if (value.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
                        return Mod;
                    }
                    break;
                case "model":
                case "female":
                    // Only under a "body" parent does a non-empty value that is neither a GUID nor
                    // a .glb/.gltf path need a mod.
                    if (!Guid.TryParse(value, out _) && !Gltf(value)) {
                        if (parent == "body" && value.Length > 0) {
                            return Mod;
                        }
                    }
                    break;
                case "clips":
                    // Clips count only inside an "animation" object.
                    if (parent == "animation" && value.Length > 0) {
                        return Mod;
                    }
                    break;
                case "provides":
                    // Only a top-level "provides": true in one of the six listed sections needs a
                    // mod. Nested values and other sections are ignored.
                    if (parent == null && property.Value.ValueKind == JsonValueKind.True
                        && section is "props" or "stations" or "containers" or "doors" or "beds" or "seats") {
                        return Mod;
                    }
                    break;
                // On creatures and behaviours, an attacks array holding any object without a
                // "sequence" raises to Kiln.
                case "attacks":
                    // Attacks without a sequence, on a creature or a behaviour.
                    if ((section == "creatures" || section == "behaviours") && property.Value.ValueKind == JsonValueKind.Array
                        && property.Value.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.Object && !a.TryGetProperty("sequence", out _))) {
                        best = Max(best, Kiln);
                    }

                    break;
            }
            // Nested objects and arrays are walked with their field name as parent.
            if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array && (best = Max(best, Fields(property.Value, section, property.Name))) == Mod) {
                return Mod;
            }
        }
        return best;
    }

    /// <summary>
    /// What a skills file demands: a non-empty game tree, or any trees,
    /// need a mod.
    /// </summary>
    public static string OfSkills(JsonElement root) {
        // A root that is not an object demands nothing.
        if (root.ValueKind != JsonValueKind.Object) {
            return null;
        }
        // gameTree may be an object holding a "nodes" array or the array itself. When gameTree is
        // absent, the default element is Undefined and fails the array test below.
        var tree = root.TryGetProperty("gameTree", out var gameTree)
            ? gameTree.ValueKind == JsonValueKind.Object && gameTree.TryGetProperty("nodes", out var nodes) ? nodes : gameTree
            : default;
        if (tree.ValueKind == JsonValueKind.Array && tree.GetArrayLength() > 0) {
            return Mod;
        }
        // When the game tree is missing or empty, the file needs a mod only if it has a non-empty
        // "trees" array.
        return root.TryGetProperty("trees", out var trees) && trees.ValueKind == JsonValueKind.Array && trees.GetArrayLength() > 0 ? Mod : null;
    }

    /// <summary>
    /// What a quest/npc file demands.
    /// 
    /// Quests outside the chat journal, cloned npcs, dialogues that are
    /// not native and nodes whose voice is not a GUID all need a mod.
    /// </summary>
    public static string OfQuests(JsonElement root) {
        if (root.ValueKind != JsonValueKind.Object) {
            return null;
        }
        // A quest whose "journal" is missing or not a string gives "", which fails the "chat" test
        // and returns Mod.
        foreach (var q in Entries(root, "quests")) {
            if (Text(q, "journal") != "chat") {
                return Mod;
            }
        }
        foreach (var n in Entries(root, "npcs")) {
            // Any "clone" value except false, including null or true, needs a mod.
            if (n.TryGetProperty("clone", out var c) && c.ValueKind != JsonValueKind.False) {
                return Mod;
            }
        }
        foreach (var d in Entries(root, "dialogues")) {
            // A dialogue goes on to the voice check only when "native" is present and literally
            // false. Any other value, or no "native" at all, returns Mod.
            if (!d.TryGetProperty("native", out var native) || native.ValueKind != JsonValueKind.False) {
                return Mod;
            }
            foreach (var node in Entries(d, "nodes")) {
                var voice = Text(node, "voice");
                // Text never returns null, so in practice this means any non-empty voice that does
                // not parse as a GUID.
                if (voice != null && voice.Length > 0 && !Guid.TryParse(voice, out _)) {
                    return Mod;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// What a content file demands: any added entry needs Kiln, an added
    /// item with a .png icon needs a mod.
    /// </summary>
    public static string OfContent(JsonElement root) {
        if (root.ValueKind != JsonValueKind.Object) {
            return null;
        }
        string best = null;
        // Each kind counts only when it is an object holding an "add" array.
        foreach (var kind in new[] { "items", "recipes", "templates", "sequences", "perks", "buffs" }) {
            if (!root.TryGetProperty(kind, out var set) || set.ValueKind != JsonValueKind.Object || !set.TryGetProperty("add", out var add) || add.ValueKind != JsonValueKind.Array) {
                continue;
            }
            foreach (var e in add.EnumerateArray()) {
                // An added item with a .png icon returns Mod. Every other added entry, even a
                // non-object one, sets Kiln.
                if (kind == "items" && e.ValueKind == JsonValueKind.Object && Text(e, "icon").EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
                    return Mod;
                }
                best = Kiln;
            }
        }
        return best;
    }

    /// <summary>
    /// A root that is not an object, or has no "entries" array, demands nothing.
    /// </summary>
    public static string OfAssets(JsonElement root) {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array) {
            return null;
        }
        foreach (var a in entries.EnumerateArray()) {
            if (a.ValueKind != JsonValueKind.Object) {
                continue;
            }
            var kind = Text(a, "kind");
            var type = Text(a, "type");
            // Because && binds tighter than ||, the type substrings are checked only for
            // "resource" entries. Icon and texture entries need a mod whatever their type.
            if (kind == "icon" || kind == "texture" || kind == "resource" && (type.Contains("RenderModel") || type.Contains("UiTexture") || type.Contains("RenderMaterial"))) {
                return Mod;
            }
        }
        return null;
    }

    public static string OfCook(JsonElement root) {
        // A missing "tool" gives "", which counts as not "impact", so the steps are still checked.
        if (root.ValueKind == JsonValueKind.Object && Text(root, "tool") != "impact" && root.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array) {
            foreach (var s in steps.EnumerateArray()) {
                if (s.ValueKind == JsonValueKind.Object && Text(s, "op") is "model" or "sound" or "cue" or "voiceover") {
                    return Mod;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts either a map of entries or an array and keeps only object values. A missing or
    /// scalar property yields an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Entries(JsonElement e, string name) {
        if (!e.TryGetProperty(name, out var set)) {
            return [];
        }
        switch (set.ValueKind) {
            case JsonValueKind.Object:
                return set.EnumerateObject().Select(p => p.Value).Where(v => v.ValueKind == JsonValueKind.Object);
            case JsonValueKind.Array:
                return set.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.Object);
            default:
                return [];
        }
    }

    /// <summary>
    /// Returns "" rather than null for a missing, non-string or non-object source, so callers can
    /// use Length and EndsWith directly.
    /// </summary>
    private static string Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// The extension match ignores case, so "Body.GLB" counts.
    /// </summary>
    private static bool Gltf(string s)
        => s.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase);
}
