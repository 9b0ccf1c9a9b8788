using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Kiln.Sdk;

/// <summary>
/// Stamps a mod with kiln.gametypes.json: the Kiln.Game layout table's
/// entries for the game types the mod references, and the members of them
/// it uses. A mod that uses no game types gets no stamp.
/// </summary>
public sealed class KilnGameTypes : Microsoft.Build.Utilities.Task
{
  /// <summary>
  /// The stamp's file name, written into OutputDirectory next to the
  /// assembly.
  /// </summary>
  public const string FileName = "kiln.gametypes.json";

  /// <summary>
  /// The manifest resource Kiln.Game embeds the table as, inside its own
  /// assembly.
  /// </summary>
  public const string TableResource = "Kiln.Game.layouts";

  /// <summary>The compiled mod assembly being stamped.</summary>
  [Required]
  public string AssemblyPath { get; set; } = "";

  /// <summary>
  /// The Kiln.Game reference; when empty, no stamp is written.
  /// </summary>
  public string GameReference { get; set; } = "";

  /// <summary>The directory the stamp is written to.</summary>
  [Required]
  public string OutputDirectory { get; set; } = "";

  /// <summary>The stamp this build emitted, empty when there was none.</summary>
  [Output]
  public string StampFile { get; private set; } = "";

  public override bool Execute()
  {
    string target = Path.Combine(OutputDirectory, FileName);

    // NoStamp still runs here so a stamp from an earlier build with a reference is removed.
    if (GameReference.Length == 0) return NoStamp(target);
    if (!File.Exists(GameReference))
    {
      Log.LogWarning(null, "KILN020", null, null, 0, 0, 0, 0,
        $"the Kiln.Game reference '{GameReference}' does not exist: no layout stamp ({FileName})");
      return NoStamp(target);
    }

    string? text;
    try { text = ReadTable(GameReference); }
    catch (Exception e) when (e is IOException or BadImageFormatException or
      InvalidOperationException or UnauthorizedAccessException)
    {
      Log.LogError(null, "KILN021", null, GameReference, 0, 0, 0, 0,
        "cannot read the Kiln.Game reference: " + e.Message);
      // A reference that exists but cannot be read fails the build, unlike a missing one, which
      // only warns.
      return false;
    }

    if (text == null)
    {
      // A Kiln.Game without the table is an older one: the mod gets no
      // stamp.
      Log.LogWarning(null, "KILN020", null, GameReference, 0, 0, 0, 0,
        $"this Kiln.Game has no layout table (resource {TableResource}; an " +
        $"older Kiln.Game): {Path.GetFileName(AssemblyPath)} gets no layout stamp ({FileName}), " +
        "so Kiln cannot tell before it loads whether a game update broke it");
      return NoStamp(target);
    }

    LayoutTable table = LayoutTable.Parse(text, out string error);
    if (table == null)
    {
      Log.LogError(null, "KILN021", null, GameReference, 0, 0, 0, 0,
        "the Kiln.Game layout table is unreadable: " + error);
      return false;
    }

    Dictionary<string, SortedSet<string>> used;
    Guid mvid;
    try { used = References(AssemblyPath, table, out mvid); }
    catch (Exception e) when (e is IOException or BadImageFormatException or
      InvalidOperationException or UnauthorizedAccessException)
    {
      Log.LogError(null, "KILN021", null, AssemblyPath, 0, 0, 0, 0,
        "cannot read the mod assembly: " + e.Message);
      return false;
    }

    // A mod that references no game type gets no stamp either: a Kiln.Game
    // update can't break anything it doesn't reference.
    if (used.Count == 0) return NoStamp(target);

    string json = Write(Path.GetFileName(AssemblyPath), mvid, table, used);
    try
    {
      // Rewritten only when the content changed.
      Directory.CreateDirectory(OutputDirectory);
      // Comparing content first leaves the timestamp alone on an unchanged stamp, so incremental
      // builds that depend on it are not retriggered.
      if (!File.Exists(target) || File.ReadAllText(target) != json)
        File.WriteAllText(target, json, new UTF8Encoding(false));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Log.LogError(null, "KILN021", null, target, 0, 0, 0, 0,
        "cannot write the layout stamp: " + e.Message);
      return false;
    }

    StampFile = target;
    Log.LogMessage(MessageImportance.Low,
      $"{Path.GetFileName(AssemblyPath)}: layout stamp {FileName} for {used.Count} generated " +
      $"Kiln.Game type(s) (layout set {table.Set})");
    return true;
  }

  /// <summary>
  /// Removes a stamp left by an earlier build of a mod that now has nothing
  /// to stamp, so a mod that stops referencing Kiln.Game stops carrying one.
  /// Returns false, failing the build, when the stale stamp cannot be
  /// removed.
  /// </summary>
  private bool NoStamp(string target)
  {
    try
    {
      if (File.Exists(target))
      {
        File.Delete(target);
        Log.LogMessage(MessageImportance.Low, Path.GetFileName(AssemblyPath) +
          ": references no generated Kiln.Game type; removed the stale " + FileName);
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Log.LogError(null, "KILN021", null, target, 0, 0, 0, 0,
        "cannot remove the stale layout stamp: " + e.Message);
      return false;
    }
    return true;
  }

  internal static string? ReadTable(string path)
  {
    using var pe = new PEReader(File.OpenRead(path));
    var md = pe.GetMetadataReader();
    foreach (var handle in md.ManifestResources)
    {
      var r = md.GetManifestResource(handle);
      if (!md.StringComparer.Equals(r.Name, TableResource)) continue;

      // An embedded resource lives in the host file, as a 4-byte length
      // followed by the bytes; one that lives in another file contributes
      // nothing here.
      if (r.Implementation.IsNil == false) continue;

      var entry = pe.PEHeaders.CorHeader?.ResourcesDirectory ?? default;
      // A metadata entry for the resource with no resources directory to hold it is treated like a
      // missing table.
      if (entry.Size == 0) return null;

      var block = pe.GetSectionData(entry.RelativeVirtualAddress);
      var reader = block.GetReader();
      // checked: an offset past int range throws OverflowException, which Execute does not catch
      // and so fails the task outright.
      reader.Offset = checked((int)r.Offset);
      // The length prefix is trusted as written; a length running past the block makes ReadBytes
      // throw, reported by Execute as KILN021.
      int length = reader.ReadInt32();
      return Encoding.UTF8.GetString(reader.ReadBytes(length));
    }
    return null;
  }

  /// <summary>
  /// The Kiln.Game types the assembly references that the layout table
  /// lists, each mapped to the listed members it refers to: fields through
  /// field signatures, methods through method signatures. Only Kiln.Game
  /// references count; a mod's own type happening to share a name does not.
  /// </summary>
  internal static Dictionary<string, SortedSet<string>> References(
    string path, LayoutTable table, out Guid mvid)
  {
    using var pe = new PEReader(File.OpenRead(path));
    var md = pe.GetMetadataReader();
    mvid = md.GetGuid(md.GetModuleDefinition().Mvid);

    var names = new Dictionary<TypeReferenceHandle, string?>();

    var used = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
    // Only types the table lists enter the map; its keys decide which members the second pass
    // looks at.
    foreach (var h in md.TypeReferences)
      if (Game(md, h, 0, ref names) is { } name && table.Types.ContainsKey(name) &&
          !used.ContainsKey(name))
        used[name] = new SortedSet<string>(StringComparer.Ordinal);

    foreach (var mh in md.MemberReferences)
    {
      var m = md.GetMemberReference(mh);
      if (m.Parent.Kind != HandleKind.TypeReference) continue;
      // Resolving the parent through Game again keeps a mod's own type of the same name, or a
      // member of a non-Kiln.Game type, out of the stamp.
      if (Game(md, (TypeReferenceHandle)m.Parent, 0, ref names) is not { } type) continue;
      if (!used.TryGetValue(type, out var members)) continue;

      var sig = md.GetBlobReader(m.Signature);
      var kind = sig.ReadSignatureHeader().Kind;
      string name = md.GetString(m.Name);
      var t = table.Types[type];
      // A member the layout doesn't list stays out of the stamp.
      if (t.Fields == null || !t.Fields.ContainsKey(name)) continue;
      bool method = table.Methods.Contains((type, name));
      // A name counts only when its signature kind agrees with the table: a field signature for a
      // member not marked method, a method signature for one that is. A field and a method sharing
      // a name never cross over.
      if (!(kind == SignatureKind.Field ? !method :
        kind == SignatureKind.Method && method)) continue;
      members.Add(name);
    }
    return used;
  }

  /// <summary>
  /// The full name of a type reference that resolves to Kiln.Game, nested
  /// types joined with '+', or null if any link is outside Kiln.Game.
  /// </summary>
  private static string? Game(MetadataReader md, TypeReferenceHandle h, int depth,
    ref Dictionary<TypeReferenceHandle, string?> names)
  {
    // Memoized per handle, null included, so every type reference is resolved once however many
    // member references point at it.
    if (names.TryGetValue(h, out var memo)) return memo;

    var r = md.GetTypeReference(h);
    string? name = null;
    string type = md.GetString(r.Name);
    switch (r.ResolutionScope.Kind)
    {
      case HandleKind.AssemblyReference:
      {
        var a = md.GetAssemblyReference(
          (AssemblyReferenceHandle)r.ResolutionScope);
        if (md.StringComparer.Equals(a.Name, "Kiln.Game"))
        {
          string ns = md.GetString(r.Namespace);
          // A global-namespace type keeps its bare name, e.g. Foo rather than .Foo, matching the
          // table's keys.
          name = ns.Length > 0 ? ns + "." + type : type;
        }
        break;
      }
      case HandleKind.TypeReference:
        // Nesting deeper than 32 yields null rather than recursing further, which bounds the walk
        // on a cyclic or malformed scope chain.
        if (depth < 32 && Game(md, (TypeReferenceHandle)r.ResolutionScope,
          depth + 1, ref names) is { } o) name = o + "+" + type;
        break;
    }
    names[h] = name;
    return name;
  }

  /// <summary>
  /// The stamp's JSON: the assembly, its MVID, the layout set, and for each
  /// used type its layout with either the fields it uses or its values.
  /// </summary>
  internal static string Write(string assembly, Guid mvid, LayoutTable table,
    Dictionary<string, SortedSet<string>> used)
  {
    using var stream = new MemoryStream();
    using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true,
      NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    json.WriteStartObject();
    json.WriteNumber("schema", 1);
    json.WriteString("assembly", assembly);
    json.WriteString("mvid", mvid.ToString("D"));
    json.WriteString("layoutSet", table.Set);
    json.WriteStartObject("types");
    // Ordinal ordering plus SortedSet members makes the output deterministic, so identical inputs
    // give byte-identical stamps.
    foreach (string type in used.Keys.Order(StringComparer.Ordinal))
    {
      var t = table.Types[type];
      json.WriteStartObject(type);
      json.WriteString("layout", t.Layout);
      if (t.Fields is { } fields)
      {
        json.WriteString("role", t.Role);
        json.WriteString("attribute", t.Attribute);
        json.WriteStartObject("fields");
        foreach (string name in used[type]) json.WriteString(name, fields[name]);
        json.WriteEndObject();
      }
      else
      {
        json.WriteStartObject("values");
        foreach ((string value, string text) in t.Values!)
        {
          json.WritePropertyName(value);
          // Written as the table spells it; Parse checked it is a decimal.
          json.WriteRawValue(text, skipInputValidation: false);
        }
        json.WriteEndObject();
      }
      json.WriteEndObject();
    }
    json.WriteEndObject();
    json.WriteEndObject();
    json.Flush();
    // The trailing newline is part of the string compared against the existing file, so the two
    // must stay identical in form.
    return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
  }

  /// <summary>The stamp's input, one type per row: layout 1</summary>
  internal sealed class LayoutTable
  {
    /// <summary>Each qualified type name to its layout and members.</summary>
    public readonly Dictionary<string, Entry> Types =
      new(StringComparer.Ordinal);
    /// <summary>
    /// Each type-with-member pair the table marks as a method.
    /// </summary>
    public readonly HashSet<(string Type, string Name)> Methods = new();

    public string Set = "";

    public static LayoutTable? Parse(string text, out string error)
    {
      error = null!;
      var table = new LayoutTable();
      bool header = false;

      foreach (string read in text.Split('\n'))
      {
        string line = read.TrimEnd('\r');
        if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
          continue;

        string[] cells = line.Split('\t');
        if (!header)
        {
          // The first non-blank, non-comment line must be the header; any row before it fails the
          // parse.
          if (cells.Length < 2 || cells[0] != "kiln.game.layouts" || cells[1] != "1")
          {
            error = "no 'kiln.game.layouts 1' header";
            return null;
          }
          foreach (string cell in cells.Skip(2))
            if (cell.StartsWith("set=", StringComparison.Ordinal))
              table.Set = cell[4..];
          if (table.Set.Length == 0)
          {
            error = "the header has no set";
            return null;
          }
          header = true;
          continue;
        }

        // Rows with too few cells or an unknown tag fail the whole table instead of being skipped;
        // cells 3 and 4 are never read.
        if (cells.Length < 6 || cells[0] is not ("S" or "E" or "F"))
        {
          // Capped at 80 characters to keep the build error short.
          error = "bad line: " + (line.Length > 80 ? line[..80] : line);
          return null;
        }

        var entry = new Entry { Layout = cells[2] };
        if (cells[0] == "S")
        {
          entry.Role = cells[5];
          entry.Fields = new Dictionary<string, string>(StringComparer.Ordinal);
          foreach (string cell in cells.Skip(6))
          {
            // name@kind:signature; a kind of "method" marks a method.
            int at = cell.IndexOf('@');
            int colon = cell.IndexOf(':');
            // Requires a non-empty name and a colon after the @, e.g. Hp@field:int gives name Hp,
            // kind field, signature int.
            if (at <= 0 || colon < at)
            {
              error = "bad field '" + cell + "' of " + cells[1];
              return null;
            }
            // A repeated name in the same row overwrites the earlier signature.
            entry.Fields[cell[..at]] = cell[(colon + 1)..];
            if (cell[(at + 1)..colon] == "method")
              table.Methods.Add((cells[1], cell[..at]));
          }
          // A get_Values member returning Span<T> gives the entry its
          // attribute: T.
          if (entry.Fields.TryGetValue("get_Values", out string? signature) &&
            signature.StartsWith("Span<", StringComparison.Ordinal) && signature.EndsWith('>'))
            entry.Attribute = signature[5..^1];
        }
        else
        {
          entry.Values = new List<(string, string)>();
          foreach (string cell in cells.Skip(6))
          {
            int at = cell.IndexOf('=');
            // Only a leading sign is allowed: no decimal point, exponent or thousands separators,
            // e.g. -3 passes, 1.5 fails.
            if (at <= 0 || !decimal.TryParse(cell[(at + 1)..],
              System.Globalization.NumberStyles.AllowLeadingSign,
              System.Globalization.CultureInfo.InvariantCulture, out _))
            {
              error = "bad value '" + cell + "' of " + cells[1];
              return null;
            }
            entry.Values.Add((cell[..at], cell[(at + 1)..]));
          }
        }
        // A type listed twice keeps its last row, though method marks from the earlier row stay in
        // Methods.
        table.Types[cells[1]] = entry;
      }

      // Text with only blank or comment lines has no header and is rejected.
      if (!header)
      {
        error = "empty";
        return null;
      }
      return table;
    }

    internal sealed class Entry
    {
      public required string Layout;
      public string? Role;
      public string? Attribute;
      public Dictionary<string, string>? Fields;
      public List<(string Value, string Text)>? Values;
    }
  }
}
