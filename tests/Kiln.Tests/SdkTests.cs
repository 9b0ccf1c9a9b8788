using Kiln.Sdk;

namespace Kiln.Tests;

public class LayoutTableTests
{
    const string Header = "kiln.game.layouts\t1\tset=s7\n";

    static string Error(string text)
    {
        Assert.Null(KilnGameTypes.LayoutTable.Parse(text, out var error));
        return error;
    }

    [Fact]
    public void ParseRejectsAMissingHeaderOrSetAndBadRows()
    {
        Assert.Equal("empty", Error("// only a comment\n\n"));
        Assert.Equal("no 'kiln.game.layouts 1' header", Error("S\tGame.A\tl\t-\t-\tr\n" + Header));
        Assert.Equal("the header has no set", Error("kiln.game.layouts\t1\tother=x\n"));
        Assert.StartsWith("bad line: X\tGame.A", Error(Header + "X\tGame.A\tl\t-\t-\tr"));
        Assert.Equal("bad line: S\tGame.A\tl", Error(Header + "S\tGame.A\tl"));
        Assert.Equal("bad field 'Hp:int' of Game.A", Error(Header + "S\tGame.A\tl\t-\t-\tr\tHp:int"));
        Assert.Equal("bad value 'B=1.5' of Game.K", Error(Header + "E\tGame.K\tu8\t-\t-\t-\tA=0\tB=1.5"));
    }

    [Fact]
    public void ParseReadsFieldsMethodsValuesAndTheValuesAttribute()
    {
        var table = KilnGameTypes.LayoutTable.Parse(Header +
            "S\tGame.Player\tL1\t-\t-\tactor\tHp@field:int\tHeal@method:void(int)\tget_Values@method:Span<Game.Stat>\r\n" +
            "E\tGame.Kind\tu8\t-\t-\t-\tA=0\tB=-3\n", out _);
        Assert.Equal("s7", table.Set);
        var player = table.Types["Game.Player"];
        Assert.Equal(("L1", "actor", "Game.Stat"), (player.Layout, player.Role, player.Attribute));
        Assert.Equal("int", player.Fields["Hp"]);
        Assert.Contains(("Game.Player", "Heal"), table.Methods);
        Assert.DoesNotContain(("Game.Player", "Hp"), table.Methods);
        Assert.Equal([("A", "0"), ("B", "-3")], table.Types["Game.Kind"].Values);
    }
}

public sealed class DataClientsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("kiln-data").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    void Write(string file, string json)
    {
        var path = Path.Combine(_dir, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    string OfFolder(List<string> log = null) => DataClients.OfFolder(_dir, log == null ? null : log.Add);

    [Fact]
    public void OfFolderRanksBySectionAndByField()
    {
        Assert.Null(OfFolder());
        Write("blocks/a.json", "{ \"effects\": { \"burn\": { \"light\": \"game:torch\" } } }");
        Assert.Equal("kiln", OfFolder());
        Write("blocks/b.json", "{ \"effects\": { \"glow\": { \"light\": { \"name\": \"my-light\" } } } }");
        Assert.Equal("mod", OfFolder());
    }

    [Fact]
    public void OfFolderLogsAnUnreadableFileAndStopsAtMod()
    {
        Write("blocks/a.json", "{ \"items\": { \"sword\": {}, }, // trailing comma and comment\n }");
        Write("content/bad.json", "{ \"items\": ");
        var log = new List<string>();
        Assert.Equal("kiln", OfFolder(log));
        Assert.Single(log, l => l.StartsWith("cannot read ") && l.Contains("bad.json"));

        Write("quests/q.json", "{ \"quests\": { \"q1\": { \"journal\": \"log\" } } }");
        log.Clear();
        Assert.Equal("mod", OfFolder(log));
        Assert.Empty(log);
    }
}
