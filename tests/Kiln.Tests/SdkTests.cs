/*
 * Tests for the Kiln SDK: parsing the tab-separated game layout table, ranking a mod's JSON data
 * folder by client level, and the two MSBuild tasks built on these. The task tests compile a small
 * Kiln.Game assembly with Roslyn, with or without an embedded layout table, and compile a mod
 * against it. They then run KilnGameTypes with an engine that records what it logs. xUnit creates
 * a fresh class instance for each test, so each test gets its own temp directory, which Dispose
 * deletes.
 */
using Microsoft.CodeAnalysis;
using Kiln.Sdk;

namespace Kiln.Tests;

public class LayoutTableTests
{
    const string Header = "kiln.game.layouts\t1\tset=s7\n";

    /// <summary>
    /// Fails the test unless Parse returns null, and returns the error text it reported.
    /// </summary>
    static string Error(string text)
    {
        Assert.Null(KilnGameTypes.LayoutTable.Parse(text, out var error));
        return error;
    }

    [Fact]
    public void ParseRejectsAMissingHeaderOrSetAndBadRows()
    {
        // A text holding only a comment line and a blank line is reported as empty rather than as
        // headerless.
        Assert.Equal("empty", Error("// only a comment\n\n"));
        // The header must come first: a well-formed row placed before it still gives the header
        // error.
        Assert.Equal("no 'kiln.game.layouts 1' header", Error("S\tGame.A\tl\t-\t-\tr\n" + Header));
        Assert.Equal("the header has no set", Error("kiln.game.layouts\t1\tother=x\n"));
        // StartsWith because the message echoes the whole rejected line after the unknown row kind
        // X.
        Assert.StartsWith("bad line: X\tGame.A", Error(Header + "X\tGame.A\tl\t-\t-\tr"));
        // A row with only three of its columns is rejected.
        Assert.Equal("bad line: S\tGame.A\tl", Error(Header + "S\tGame.A\tl"));
        // A member must be written as name@kind:type, so "Hp:int", which has no @kind, is
        // rejected.
        Assert.Equal("bad field 'Hp:int' of Game.A", Error(Header + "S\tGame.A\tl\t-\t-\tr\tHp:int"));
        // Enum values must be integers: B=1.5 fails here, while B=-3 parses in the next test.
        Assert.Equal("bad value 'B=1.5' of Game.K", Error(Header + "E\tGame.K\tu8\t-\t-\t-\tA=0\tB=1.5"));
    }

    [Fact]
    public void ParseReadsFieldsMethodsValuesAndTheValuesAttribute()
    {
        // The first row ends in \r\n. The Attribute check below shows the \r is stripped, since
        // otherwise the last member would read "Span<Game.Stat>\r".
        var table = KilnGameTypes.LayoutTable.Parse(Header +
            "S\tGame.Player\tL1\t-\t-\tactor\tHp@field:int\tHeal@method:void(int)\tget_Values@method:Span<Game.Stat>\r\n" +
            "E\tGame.Kind\tu8\t-\t-\t-\tA=0\tB=-3\n", out _);
        Assert.Equal("s7", table.Set);
        var player = table.Types["Game.Player"];
        // Attribute is the element type of the Span returned by get_Values, so Span<Game.Stat>
        // gives "Game.Stat".
        Assert.Equal(("L1", "actor", "Game.Stat"), (player.Layout, player.Role, player.Attribute));
        Assert.Equal("int", player.Fields["Hp"]);
        Assert.Contains(("Game.Player", "Heal"), table.Methods);
        // Methods holds only @method members, so the field Hp is absent.
        Assert.DoesNotContain(("Game.Player", "Hp"), table.Methods);
        // Enum values keep their row order and stay strings, including the sign in "-3".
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

    /// <summary>
    /// Passes log.Add as the callback only when a list is given.
    /// </summary>
    string OfFolder(List<string> log = null) => DataClients.OfFolder(_dir, log == null ? null : log.Add);

    [Fact]
    public void OfFolderRanksBySectionAndByField()
    {
        // An empty folder gives null rather than a level.
        Assert.Null(OfFolder());
        Write("blocks/a.json", "{ \"effects\": { \"burn\": { \"light\": \"game:torch\" } } }");
        // A light given as a plain string reference ranks "kiln".
        Assert.Equal("kiln", OfFolder());
        Write("blocks/b.json", "{ \"effects\": { \"glow\": { \"light\": { \"name\": \"my-light\" } } } }");
        // A light given as an object with a name ranks higher, so one such entry lifts the whole
        // folder to "mod".
        Assert.Equal("mod", OfFolder());
    }

    [Fact]
    public void OfFolderLogsAnUnreadableFileAndStopsAtMod()
    {
        // A trailing comma and a // comment are tolerated, so this file reads normally.
        Write("blocks/a.json", "{ \"items\": { \"sword\": {}, }, // trailing comma and comment\n }");
        Write("content/bad.json", "{ \"items\": ");
        var log = new List<string>();
        // The truncated file is logged once and skipped, and the result still comes from a.json.
        Assert.Equal("kiln", OfFolder(log));
        Assert.Single(log, l => l.StartsWith("cannot read ") && l.Contains("bad.json"));

        Write("quests/q.json", "{ \"quests\": { \"q1\": { \"journal\": \"log\" } } }");
        log.Clear();
        Assert.Equal("mod", OfFolder(log));
        // The log stays empty once a file ranks "mod", which bears out that reading stops there
        // before bad.json is reached.
        Assert.Empty(log);
    }
}

public sealed class SdkTaskTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("kiln-sdk").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Records what a task logs.</summary>
    sealed class Engine : Microsoft.Build.Framework.IBuildEngine
    {
        public readonly List<string> Logged = [];
        public bool ContinueOnError => false;
        public int LineNumberOfTaskNode => 0;
        public int ColumnNumberOfTaskNode => 0;
        public string ProjectFileOfTaskNode => "";
        /// <summary>
        /// Errors and warnings are recorded as "kind code: message". A warning with no code
        /// therefore reads "warning : ...".
        /// </summary>
        public void LogErrorEvent(Microsoft.Build.Framework.BuildErrorEventArgs e) => Logged.Add("error " + e.Code + ": " + e.Message);
        public void LogWarningEvent(Microsoft.Build.Framework.BuildWarningEventArgs e) => Logged.Add("warning " + e.Code + ": " + e.Message);
        public void LogMessageEvent(Microsoft.Build.Framework.BuildMessageEventArgs e) => Logged.Add(e.Message);
        public void LogCustomEvent(Microsoft.Build.Framework.CustomBuildEventArgs e) { }
        public bool BuildProjectFile(string projectFileName, string[] targetNames, System.Collections.IDictionary globalProperties, System.Collections.IDictionary targetOutputs) => false;
    }

    const string Game = "namespace Kiln.Game { public class Player { public int Health; public int Mana; public void Heal(int n) { } } public enum Kind { A } }";
    const string Table = "kiln.game.layouts\t1\tset=s1\nS\tKiln.Game.Player\tp1\t-\t-\tentity\tHealth@field:int\tMana@field:int\tHeal@method:void(int)\n";

    string GameWith(string table)
    {
        var game = Roslyn.Compile("Kiln.Game", Game);
        // A null table writes to an "old" subfolder, so the untabled game can sit beside the
        // tabled one in the same directory.
        var path = Path.Combine(_dir, table == null ? "old" : "", "Kiln.Game.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var resources = table == null ? null : new[] { new ResourceDescription("Kiln.Game.layouts",
            () => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(table)), true) };
        Assert.True(game.Emit(path, manifestResources: resources).Success);
        return path;
    }

    (bool Ok, Engine Engine, KilnGameTypes Task) Stamp(string modSource, string gameReference)
    {
        // The source length goes into the assembly name, so two mods compiled in one test get
        // different names. The mod is always compiled against the tabled game, whatever
        // gameReference the task receives.
        var mod = Roslyn.Emit(Roslyn.Compile("Mod" + modSource.Length, modSource,
            MetadataReference.CreateFromFile(GameWith(Table))), _dir);
        var engine = new Engine();
        var task = new KilnGameTypes { BuildEngine = engine, AssemblyPath = mod, GameReference = gameReference, OutputDirectory = _dir };
        return (task.Execute(), engine, task);
    }

    string StampPath => Path.Combine(_dir, KilnGameTypes.FileName);

    [Fact]
    public void KilnGameTypesStampsOnlyTheUsedMembersAndRemovesAStaleStamp()
    {
        // The mod uses Heal and Health but not Mana. The stamp lists only the two used members, in
        // name order.
        var (ok, _, task) = Stamp("class M { int F(Kiln.Game.Player p) { p.Heal(1); return p.Health; } }", GameWith(Table));
        Assert.True(ok);
        Assert.Equal(StampPath, task.StampFile);
        var stamp = System.Text.Json.JsonDocument.Parse(File.ReadAllText(StampPath)).RootElement;
        Assert.Equal("s1", stamp.GetProperty("layoutSet").GetString());
        var fields = stamp.GetProperty("types").GetProperty("Kiln.Game.Player").GetProperty("fields");
        Assert.Equal(["Heal", "Health"], fields.EnumerateObject().Select(f => f.Name));

        (ok, _, task) = Stamp("class M { }", GameWith(Table));
        Assert.True(ok);
        Assert.Equal("", task.StampFile);
        Assert.False(File.Exists(StampPath));
    }

    [Fact]
    public void KilnGameTypesWarnsOnAMissingReferenceAndAnOldKilnGame()
    {
        const string source = "class M { int F(Kiln.Game.Player p) => p.Health; }";
        // A reference path that does not exist is only a warning, and the task still succeeds.
        var (ok, engine, _) = Stamp(source, Path.Combine(_dir, "gone", "Kiln.Game.dll"));
        Assert.True(ok);
        Assert.StartsWith("warning KILN020: the Kiln.Game reference", Assert.Single(engine.Logged));

        (ok, engine, _) = Stamp(source, GameWith(null));
        Assert.True(ok);
        Assert.StartsWith("warning KILN020: this Kiln.Game has no layout table", Assert.Single(engine.Logged));
        Assert.False(File.Exists(StampPath));
    }

    [Fact]
    public void KilnClientsTaskGivesTheDataLevelAndWarnsOnUnreadableFiles()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "blocks"));
        var engine = new Engine();
        var task = new KilnClients { BuildEngine = engine, ProjectDirectory = _dir };
        Assert.True(task.Execute());
        // An empty folder yields "none" here, where DataClients.OfFolder gives null.
        Assert.Equal("none", task.Clients);

        File.WriteAllText(Path.Combine(_dir, "blocks", "a.json"), "{ \"spells\": { \"bolt\": { } } }");
        File.WriteAllText(Path.Combine(_dir, "blocks", "b.json"), "{ broken");
        Assert.True(task.Execute());
        Assert.Equal("kiln", task.Clients);
        // The unreadable file is logged as a warning with no code.
        Assert.Contains(engine.Logged, l => l.StartsWith("warning : cannot read ") && l.Contains("b.json"));
    }
}
