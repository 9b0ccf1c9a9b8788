/*
 * Each test compiles a small mod source through Roslyn.Analyze or Roslyn.Fix and compares the
 * result with one exact expectation: diagnostics reduced to id and line, their messages, or a fix
 * property, plus the rewritten text for fixes. Most sources put cases that must not be reported
 * next to ones that must, so one expected string checks both. UnreleasedAnalyzerTests and
 * BlockAnalyzerTests wrap the source in their own way before analysis.
 */
using Kiln.Analyzers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Kiln.Tests;

public class AnalyzerTests
{
    const string Usings = "using System; using System.Threading; using System.Threading.Tasks; using Kiln;\n";

    /// <summary>The analyzer's diagnostics as "id:line", lines counted from the first after the usings.</summary>
    static string Report(DiagnosticAnalyzer analyzer, string source, Dictionary<string, string> files = null,
        Dictionary<string, string> properties = null, params MetadataReference[] references) =>
        string.Join(" ", Roslyn.Analyze(analyzer, Usings + source, files, properties, references)
            .Select(d => d.Id + ":" + d.Location.GetLineSpan().StartLinePosition.Line));

    /// <summary>
    /// Slicing by Usings.Length removes the prepended line again, which only lines up while the fix
    /// leaves that first line as it was.
    /// </summary>
    static string Fixed(string source, string id) => Roslyn.Fix(Usings + source, id)[Usings.Length..];

    [Fact]
    public void TickThreadApiOffTheTickThreadIsReportedAndPosted()
    {
        const string source = """
            class M : Mod
            {
                public override void OnLoad() => Task.Run(() => Chat.Broadcast("hi"));
            }
            """;
        Assert.Equal("KILN101:3", Report(new TickThreadAnalyzer(), source));
        Assert.Contains("Task.Run(() => Context.Scheduler.Post(() => Chat.Broadcast(\"hi\")))", Fixed(source, "KILN101"));
    }

    [Fact]
    public void ThreadClassifierFollowsGuardsAwaitsHandlersAndTimers()
    {
        const string source = """
            class M : Mod
            {
                static bool IsTickThread => false;
                System.Timers.Timer _timer = new();
                public override void OnLoad()
                {
                    Task.Run(() => { if (IsTickThread) Chat.Broadcast("guarded"); });
                    Events.On("tick", () => Thread.Sleep(5));
                    _timer.Elapsed += (s, e) => Chat.Broadcast("timer");
                    Task.Run(Pooled);
                    void Pooled() { Chat.Broadcast("pooled"); Thread.Sleep(5); }
                }
                async Task Work()
                {
                    await Task.Delay(1).ConfigureAwait(false);
                    Chat.Broadcast("pool");
                    await Context.Scheduler.NextTick();
                    Chat.Broadcast("tick");
                }
                [Subscribe] void OnEvent() => Task.Delay(1).Wait();
            }
            """;
        Assert.Equal("KILN101:9 KILN101:11 KILN101:16", Report(new TickThreadAnalyzer(), source));
        Assert.Equal("KILN105:8 KILN105:20", Report(new BlockingAnalyzer(), source));
    }

    [Fact]
    public void AsyncVoidIsReportedAndReturnsTask()
    {
        const string source = """
            class M : Mod
            {
                async void Later() => await Task.Delay(1);
            }
            """;
        Assert.Equal("KILN102:3", Report(new AsyncVoidAnalyzer(), source));
        // The fix changes the return type to Task and keeps the async modifier and the body.
        Assert.Contains("async Task Later()", Fixed(source, "KILN102"));
    }

    [Fact]
    public void AsyncVoidFixIsOfferedOnlyForAPlainMethodNothingHoldsAsADelegate()
    {
        const string source = """
            class M : Mod
            {
                public override async void OnLoad() { await Task.Delay(1); Events.On("e", Held); }
                async void Held() => await Task.Delay(1);
                [Subscribe] async void OnEvent() => await Task.Delay(1);
                async void Plain() => await Task.Delay(1);
            }
            """;
        var fixable = Roslyn.Analyze(new AsyncVoidAnalyzer(), Usings + source)
            .Select(d => d.Properties.ContainsKey(AsyncVoidAnalyzer.FixKey));
        // Diagnostics arrive in source order: OnLoad overrides a void member, Held is passed to
        // Events.On, OnEvent is a Subscribe handler, so only Plain carries the fix key.
        Assert.Equal([false, false, false, true], fixable);
    }

    [Fact]
    public void ProcessWideEventIsReportedAndRemovedInOnUnload()
    {
        const string source = """
            class M : Mod
            {
                public override void OnLoad() => AppDomain.CurrentDomain.ProcessExit += Handler;
                void Handler(object sender, EventArgs e) { }
            }
            """;
        Assert.Equal("KILN103:3", Report(new ProcessWideAnalyzer(), source));
        // The fix adds an OnUnload override that removes the same handler; line endings are
        // normalised so the match holds on any platform.
        Assert.Contains("public override void OnUnload()\n    {\n        AppDomain.CurrentDomain.ProcessExit -= Handler;\n    }",
            Fixed(source, "KILN103").ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ModObjectInAnotherAssemblysStaticIsReported()
    {
        // Registry lives in a separate compilation referenced as metadata, so storing this in its
        // static field counts as leaving state in another assembly.
        var other = Roslyn.Compile("Other", "public static class Registry { public static object Last; }");
        const string source = """
            class M : Mod
            {
                public override void OnLoad() => Registry.Last = this;
            }
            """;
        Assert.Equal("KILN104:3", Report(new ProcessWideAnalyzer(), source, references: other.ToMetadataReference()));
    }

    [Fact]
    public void ProcessWideStateReleasedInTheTypeIsNotReported()
    {
        const string source = """
            using System.Runtime.InteropServices;
            class Removes : Mod
            {
                public override void OnLoad() => AppDomain.CurrentDomain.ProcessExit += Handler;
                public override void OnUnload() => AppDomain.CurrentDomain.ProcessExit -= Handler;
                void Handler(object sender, EventArgs e) { }
            }
            class Weak : Mod { public override void OnLoad() => GCHandle.Alloc(this, GCHandleType.Weak); }
            class Frees : Mod
            {
                GCHandle _handle;
                public override void OnLoad() => _handle = GCHandle.Alloc(this);
                public override void OnUnload() => _handle.Free();
            }
            class Keeps : Mod { public override void OnLoad() => GCHandle.Alloc(this); }
            """;
        Assert.Equal("KILN104:15", Report(new ProcessWideAnalyzer(), source));
    }

    [Fact]
    public void BlockingCallOnTheTickThreadIsReported()
    {
        const string source = """
            class M : Mod
            {
                public override void OnLoad() => Console.WriteLine(Task.Run(() => 1).Result);
            }
            """;
        // Reading Result of a pool task inside OnLoad blocks the tick thread.
        Assert.Equal("KILN105:3", Report(new BlockingAnalyzer(), source));
    }

    [Fact]
    public void BlockingExemptsCompletedAndAwaitedTasksAndPollsAndKeysTheFixWhereAnAwaitCanGo()
    {
        const string source = """
            class M : Mod
            {
                public override void OnLoad()
                {
                    var spawned = Spawn.Entity("wolf", default);
                    Console.WriteLine(spawned.Result + Task.FromResult(2).Result);
                    Thread.Sleep(0);
                }
                [Subscribe]
                async void OnEvent()
                {
                    var t = Task.Run(() => 1);
                    await t;
                    Console.WriteLine(t.Result + Task.Run(() => 2).Result);
                    lock (this) Thread.Sleep(5);
                }
            }
            """;
        var reported = Roslyn.Analyze(new BlockingAnalyzer(), Usings + source);
        // Not reported: the Spawn.Entity and Task.FromResult results, Thread.Sleep(0), and
        // t.Result after await t. Reported: Task.Run(...).Result in the async handler, keyed for
        // an await fix, and Thread.Sleep(5) inside lock, where no await may go, so it has no key.
        Assert.Equal(["awaitResult", null], reported.Select(d => d.Properties.GetValueOrDefault(BlockingAnalyzer.FixKey)));
    }

    const string AdvancedUse = "class M : Mod { public override void OnLoad() => Symbols.Find(\"x\"); }";

    /// <summary>
    /// The manifest is handed to the analyzer as an additional file at this path.
    /// </summary>
    static Dictionary<string, string> Manifest(string json) => new() { ["/mod/kiln.mod.json"] = json };

    [Fact]
    public void AdvancedApiWithoutOptInIsReported()
    {
        Assert.Equal("KILN107:1", Report(new ModProjectAnalyzer(), AdvancedUse));
        // The KilnAdvanced build property set to "True" clears the report when no manifest is
        // given.
        Assert.Equal("", Report(new ModProjectAnalyzer(), AdvancedUse, properties: new() { ["KilnAdvanced"] = "True" }));
    }

    [Fact]
    public void KilnModJsonAdvancedWinsOverKilnAdvanced()
    {
        // A manifest without "advanced" still draws the report although KilnAdvanced is true, so
        // the manifest decides once it exists.
        Assert.Equal("KILN107:1", Report(new ModProjectAnalyzer(), AdvancedUse, Manifest("{ \"id\": \"m\" }"), new() { ["KilnAdvanced"] = "true" }));
        // Here the manifest's advanced true wins over KilnAdvanced false; the space before the
        // colon shows the key is still found.
        Assert.Equal("", Report(new ModProjectAnalyzer(), AdvancedUse, Manifest("{ \"advanced\" : true }"), new() { ["KilnAdvanced"] = "false" }));
    }

    [Fact]
    public void ServiceMissingFromKilnServicesIsReported()
    {
        // A separate assembly named Kiln.Combat whose type sits in the Kiln namespace, so calling
        // it counts as using a Kiln service.
        var combat = Roslyn.Compile("Kiln.Combat", "namespace Kiln; public static class Combat { public static void Heal(int amount) { } }");
        const string source = "class M : Mod { public override void OnLoad() => Combat.Heal(1); }";
        Assert.Equal("KILN108:1", Report(new ModProjectAnalyzer(), source, references: combat.ToMetadataReference()));
        // The services listing is split on ';' and newlines, and the upper-case COMBAT entry is
        // enough to clear the report.
        Assert.Equal("", Report(new ModProjectAnalyzer(), source, new() { ["/obj/kiln.services"] = "Chat;COMBAT\nUi" },
            references: combat.ToMetadataReference()));
    }
}

public class UnreleasedAnalyzerTests
{
    const string Usings = "using System; using Kiln;\n";

    static IEnumerable<string> Messages(string source, params MetadataReference[] references) =>
        Roslyn.Analyze(new UnreleasedAnalyzer(), Usings + source, references: references).Select(d => d.GetMessage());

    /// <summary>
    /// Left unclosed on purpose: each caller appends either a bare closing brace or an OnUnload
    /// member and then the brace.
    /// </summary>
    const string Timer = """
        class M : Mod
        {
            System.Timers.Timer _timer;
            public override void OnLoad() { _timer = new System.Timers.Timer(1000); _timer.Start(); }
        """;

    [Fact]
    public void ATimerStartedInOnLoadIsReportedUntilOnUnloadDisposesIt()
    {
        Assert.StartsWith("new Timer is not released", Assert.Single(Messages(Timer + "}")));
        // Disposing the timer in OnUnload counts as releasing it, so nothing is reported.
        Assert.Empty(Messages(Timer + "    public override void OnUnload() => _timer.Dispose();\n}"));
    }

    [Fact]
    public void AnOutsideSubscriptionIsReported()
    {
        var feed = Roslyn.Compile("Feed", "using System; public class Feed { public IDisposable Subscribe(Action handler) => null; }", []);
        const string source = "class M : Mod { public override void OnLoad() => new Feed().Subscribe(() => { }); }";
        // The IDisposable returned by Subscribe is thrown away, so the subscription is reported by
        // type and method name.
        Assert.StartsWith("Feed.Subscribe is not released", Assert.Single(Messages(source, feed.ToMetadataReference())));
    }
}

public class BlockAnalyzerTests
{
    /// <summary>
    /// The body is placed inside OnLoad; a body may close the method and class itself, declare
    /// types, and reopen a method so the braces still balance.
    /// </summary>
    static List<string> Messages(string body, Dictionary<string, string> files = null, Dictionary<string, string> properties = null) =>
        Roslyn.Analyze(new BlockAnalyzer(), "using Kiln;\nclass M : Mod { public override void OnLoad() {\n" + body + "\n} }", files, properties)
            .Select(d => d.Id + " " + d.GetMessage()).ToList();

    [Fact]
    public void BadAndDuplicateNamesAreReported()
    {
        // The first name is refused for its characters; for the duplicate, only the second
        // definition of "sword" is reported.
        Assert.Equal(["KILN110 'bad name!' is no block name: a name takes letters, digits, '-', '_' and '.'", "KILN110 'sword' is defined twice by this mod"],
            Messages("Blocks.Define(\"bad name!\", new ItemBlock()); Blocks.Define(\"sword\", new ItemBlock()); Blocks.Define(\"sword\", new ItemBlock());"));
    }

    [Fact]
    public void NamesOfMissingOrWrongKindBlocksAreReported()
    {
        // A status's Cure takes an item, so naming the status itself is the wrong kind; "missing"
        // is defined nowhere.
        Assert.Equal(["KILN111 'burning' is a status, not an item", "KILN111 'missing' names no block this mod defines; it takes a status"], Messages("""
            Blocks.Define("burning", new StatusBlock { Cure = "burning" });
            Blocks.Define("sword", new ItemBlock { OnUse = "missing" });
            """));
    }

    [Fact]
    public void ClientsBelowWhatTheBlocksNeedAreReported()
    {
        const string body = "Blocks.Define(\"sword\", new ItemBlock { Icon = \"sword.png\" });";
        // The manifest's "none" outranks KilnClients "mod", so both the block and the png Icon,
        // which matches the ClientsModWhen pattern, are reported.
        Assert.Equal(["KILN112 'sword' needs clients \"kiln\", but the mod declares \"none\"",
            "KILN112 this Icon names the mod's own files, which needs clients \"mod\", but the mod declares \"none\""],
            Messages(body, new() { ["/mod/kiln.mod.json"] = "{ \"clients\": \"none\" }" }, new() { ["KilnClients"] = "mod" }));
        // Declaring "kiln" satisfies the block but not the Icon, which needs "mod".
        Assert.Equal(["KILN112 this Icon names the mod's own files, which needs clients \"mod\", but the mod declares \"kiln\""],
            Messages(body, properties: new() { ["KilnClients"] = "kiln" }));
        // With no declaration from manifest or property, nothing is reported.
        Assert.Empty(Messages(body));
    }

    [Fact]
    public void OtherModsFileBlocksItemsByExclusionAndIBlockRefHandles()
    {
        // "axe", a WeaponBlock, passes as an ItemRef; "other-mod:bow" names another mod's block;
        // "frost" comes from the JSON file, which has comments and trailing commas. The broken
        // file is skipped without a report, and only "sword" given to BuffRef, an IBlockRef of
        // StatusBlock, is reported.
        var messages = Messages("""
            Blocks.Define("axe", new WeaponBlock());
            Blocks.Define("sword", new ItemBlock { OnUse = "frost" });
            ItemRef axe = "axe", other = "other-mod:bow";
            BuffRef buff = "sword";
            } }
            class WeaponBlock : Block { }
            interface IBlockRef<T> { }
            struct BuffRef : IBlockRef<StatusBlock> { public static implicit operator BuffRef(string name) => default; }
            class N { void F() {
            """, new()
            {
                ["/mod/blocks/statuses.json"] = "{ /* cold */ \"statuses\": { \"frost\": { }, }, // the net\n \"items\": [ 1, ], }",
                ["/mod/blocks/broken.json"] = "{ \"statuses\": { \"calm\": ",
            });
        Assert.Equal(["KILN111 'sword' is an item, not a status"], messages);
    }
}
