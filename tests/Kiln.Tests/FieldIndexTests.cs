/*
 * Checks how FieldIndex judges content field paths against a small catalog parsed once by
 * FieldCatalog.Read, and how FieldSuggest picks a correction. Each case is a section and path
 * mapped to a verdict, a reason and a suggested path, all compared at once so a right verdict with
 * a wrong reason fails.
 */
using Kiln.GameIds;

namespace Kiln.Tests;

public class FieldIndexTests
{
    /// <summary>
    /// A fixed-length list appears as separate slots[0] and slots[1] entries; the config table
    /// gives one id with two spellings of its name.
    /// </summary>
    internal const string Catalog = """
        {
          "recipe": 3,
          "fields": {
            "items": [
              { "path": "stats.damage", "type": "float32" },
              { "path": "stats.speed", "type": "float32" },
              { "path": "slots[0].kind", "type": "uint8" },
              { "path": "slots[1].kind", "type": "uint8" },
              { "path": "name", "type": "string", "writable": false },
              { "path": "impact.configs", "type": "ConfigList", "kind": "configs" },
              { "path": "kind", "type": "Game::Kind", "enum": [ "Melee", "Ranged" ], "enumNumbers": [ -1, 1 ] },
              { "path": "tags", "type": "Bitmask<Game::Tag>", "kind": "flags", "enum": [ "Hot", "Cold" ], "enumNumbers": [ 0, 5 ] }
            ],
            "templates": [ { "path": "Health.max", "type": "sint32" } ]
          },
          "configs": [ { "id": "0x00000001", "names": [ "Radius", "radius" ] } ]
        }
        """;

    static readonly FieldIndex Index = new(FieldCatalog.Read(Catalog));

    static void Verdict(PathVerdict verdict, string what, string suggestion, string section, string path)
    {
        var result = Index.Check(section, path);
        Assert.Equal((verdict, what, suggestion), (result.Verdict, result.What, result.Suggestion));
    }

    [Fact]
    public void CheckJudgesFieldsListsAndScalars()
    {
        Verdict(PathVerdict.Ok, null, null, "items", "stats.damage");
        // A section the catalog does not list is not judged at all.
        Verdict(PathVerdict.Ok, null, null, "spells", "anything.at.all");
        Verdict(PathVerdict.Unknown, "stats has no field 'damge'", "stats.damage", "items", "stats.damge");
        // The catalog has only slots[0] and slots[1], so index 2 is out of range and the last
        // existing path is suggested.
        Verdict(PathVerdict.Unknown, "slots has 2 entries", "slots[1].kind", "items", "slots[2].kind");
        Verdict(PathVerdict.Unknown, "stats.damage is not a list", null, "items", "stats.damage[0]");
        Verdict(PathVerdict.Unknown, "stats.speed is a float32: it has no field 'max'", null, "items", "stats.speed.max");
    }

    [Fact]
    public void CheckJudgesConfigNamesAndTemplateOrdinals()
    {
        // Config names match regardless of case, and the hex id is accepted in place of a name.
        Verdict(PathVerdict.Ok, null, null, "items", "impact.configs.RADIUS");
        Verdict(PathVerdict.Ok, null, null, "items", "impact.configs.0x00000001");
        Verdict(PathVerdict.UnknownConfig, "no Impact program of this game names a config 'Radus'", "impact.configs.Radius", "items", "impact.configs.Radus");
        // The suggestion corrects the component name and keeps its #2 ordinal.
        Verdict(PathVerdict.Unknown, "no template has a component or field 'Helth#2'", "Health#2.max", "templates", "Helth#2.max");
    }

    [Fact]
    public void SuggestTiesOfferNothing()
    {
        Assert.Equal("positions", FieldSuggest.Best("potisions", ["positions", "rotation"]));
        // "bat" and "hat" are both one edit from "cat"; a tie suggests nothing.
        Assert.Null(FieldSuggest.Best("cat", ["bat", "hat"]));
    }
}
