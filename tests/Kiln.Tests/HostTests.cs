/*
 * Tests for the host: KilnBuild parsing and ordering, NewerRuntime picking the missing Kiln member
 * out of load exceptions and wording the explanation, and the host's entry point run on assemblies
 * emitted into a temporary folder. HostStartTests.Run is shared with ExampleModTests; both sit in
 * the Console collection because Run swaps Console.Out for the whole process.
 */
using System.Reflection;
using Kiln.Host;

namespace Kiln.Tests;

public class KilnBuildTests
{
    [Fact]
    public void FromRejectsBlankAndInvalidVersionsAndKeepsOnlyExactTimes()
    {
        Assert.Null(KilnBuild.From(null, "2026-07-24T09:30:00Z"));
        Assert.Null(KilnBuild.From("  ", null));
        // A version with only two parts is rejected.
        Assert.Null(KilnBuild.From("0.1", null));
        // Both values are trimmed of surrounding spaces before they are kept.
        var build = KilnBuild.From(" 0.1.0+20260724.abc ", " 2026-07-24T09:30:00Z ");
        Assert.Equal("0.1.0+20260724.abc", build.Version);
        Assert.Equal("2026-07-24T09:30:00Z", build.Created);
        // A time without the T, seconds and Z is dropped, but the build itself is kept.
        Assert.Null(KilnBuild.From("0.1.0", "2026-07-24 09:30").Created);
    }

    [Fact]
    public void IsNewerThanComparesReleaseThenTimeThenDateSuffix()
    {
        Assert.True(KilnBuild.From("0.10.0", null).IsNewerThan(KilnBuild.From("0.9.0", null)));
        // A prerelease sorts below its release.
        Assert.False(KilnBuild.From("0.1.0-rc.1", null).IsNewerThan(KilnBuild.From("0.1.0", null)));
        // Build metadata takes no part in precedence: the commit times decide.
        Assert.True(KilnBuild.From("0.1.0+b", "2026-07-25T00:00:00Z").IsNewerThan(KilnBuild.From("0.1.0+a", "2026-07-24T00:00:00Z")));
        // The commit times win even though the date suffixes point the other way.
        Assert.False(KilnBuild.From("0.1.0+20260725", "2026-07-24T00:00:00Z").IsNewerThan(KilnBuild.From("0.1.0+20260724", "2026-07-25T00:00:00Z")));
        // Without both times, an eight-digit date suffix on both decides, and a hash decides nothing.
        Assert.True(KilnBuild.From("0.1.0+20260725", null).IsNewerThan(KilnBuild.From("0.1.0+20260724.x", "2026-07-25T00:00:00Z")));
        // A non-date suffix on one side leaves nothing to decide, so it is not newer.
        Assert.False(KilnBuild.From("0.1.0+abcdef12", null).IsNewerThan(KilnBuild.From("0.1.0+20260724", null)));
    }
}

public class NewerRuntimeTests
{
    [Fact]
    public void MissingKilnMemberNamesOnlyKilnMembers()
    {
        Assert.Equal("Kiln.Chat.Say(Int32)", NewerRuntime.MissingKilnMember(new MissingMethodException("Method not found: 'Void Kiln.Chat.Say(Int32)'.")));
        // Only members of the Kiln namespace count.
        Assert.Null(NewerRuntime.MissingKilnMember(new MissingFieldException("Field not found: 'Other.Chat.Count'.")));
        // GetType with throwOnError raises a TypeLoadException naming the type, which is reported
        // as is.
        Assert.Equal("Kiln.Missing", NewerRuntime.MissingKilnMember(Record.Exception(() => typeof(object).Assembly.GetType("Kiln.Missing", throwOnError: true))));
        // An assembly display name is cut to its simple name plus ".dll"; the lower-case name
        // below does not count.
        Assert.Equal("Kiln.Combat.dll", NewerRuntime.MissingKilnMember(new FileNotFoundException("gone", "Kiln.Combat, Version=1.0.0.0")));
        Assert.Null(NewerRuntime.MissingKilnMember(new FileNotFoundException("gone", "kiln.combat.dll")));
    }

    [Fact]
    public void MissingKilnMemberSearchesLoaderAggregateAndInnerExceptions()
    {
        var missing = new FileNotFoundException("gone", "Kiln.Api");
        Assert.Equal("Kiln.Api.dll", NewerRuntime.MissingKilnMember(
            new ReflectionTypeLoadException([], [new FileNotFoundException("gone", "Other"), missing])));
        // Found through two layers of inner exceptions.
        Assert.Equal("Kiln.Api.dll", NewerRuntime.MissingKilnMember(new InvalidOperationException("outer", new TargetInvocationException(missing))));
        Assert.Equal("Kiln.Api.dll", NewerRuntime.MissingKilnMember(new AggregateException(new Exception("other"), missing)));
        // An aggregate is settled by its own inner exceptions.
        Assert.Null(NewerRuntime.MissingKilnMember(new AggregateException(new Exception("other"))));
    }

    [Fact]
    public void ExplainMentionsTheBuildOnlyWhenItDiffers()
    {
        Assert.Equal("Mod.dll needs a newer Kiln runtime (it uses Kiln.X, which runtime 0.1.0 doesn't have; it was built against 0.2.0): update Kiln on the launcher's Runtime page",
            NewerRuntime.Explain("Mod.dll", "Kiln.X", "0.1.0", KilnBuild.From("0.2.0", null)));
        // When the mod's build matches the runtime, or no build is known, the "built against"
        // clause is left out.
        Assert.DoesNotContain("built against", NewerRuntime.Explain("Mod.dll", "Kiln.X", "0.1.0", KilnBuild.From("0.1.0", null)));
        Assert.DoesNotContain("built against", NewerRuntime.Explain("Mod.dll", "Kiln.X", "0.1.0", null));
    }
}

// The start writes to the console, which the tests of this collection take in turns.
[Collection(nameof(Console))]
public sealed class HostStartTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder, removed with its
    /// contents in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("kiln-host").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Invokes the host's top-level program as its entry point with these arguments and returns its
    /// exit code with everything it wrote; the finally puts the real console back even if the call
    /// throws.
    /// </summary>
    internal static (int Exit, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try {
            return ((int)typeof(KilnBuild).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString());
        } finally {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void StartExplainsAMissingKilnAssemblyAndPassesAModThatLoads()
    {
        var service = Roslyn.Compile("Kiln.Combat", "namespace Kiln.Combat; public class Fighter { }");
        // BrokenMod claims Kiln 9.0.0 and derives from a type in Kiln.Combat, which is never
        // emitted into the folder.
        var broken = Roslyn.Compile("BrokenMod", "[assembly: System.Reflection.AssemblyMetadata(\"Kiln.Build\", \"9.0.0\")] public class Brawler : Kiln.Combat.Fighter { }",
            service.ToMetadataReference());
        // Loading succeeds and both build lines print; resolving Brawler then fails for the absent
        // Kiln.Combat, which becomes the explanation.
        var (exit, output) = Run(Roslyn.Emit(broken, _dir));
        Assert.Equal(1, exit);
        Assert.Contains("BrokenMod.dll: built against Kiln 9.0.0 (runtime 0.1.0)", output);
        Assert.Contains("BrokenMod.dll: built against a newer Kiln than runtime 0.1.0", output);
        Assert.Contains("BrokenMod.dll needs a newer Kiln runtime (it uses Kiln.Combat.dll, which runtime 0.1.0 doesn't have; it was built against 9.0.0)", output);

        (exit, output) = Run(Roslyn.Emit(Roslyn.Compile("GoodMod", "public class Quiet { }"), _dir));
        // A mod with no stamp loads cleanly: one line and exit code 0.
        Assert.Equal((0, "GoodMod.dll: carries no Kiln build (runtime 0.1.0)\n"), (exit, output.ReplaceLineEndings("\n")));
    }
}

[Collection(nameof(Console))]
public class ExampleModTests
{
    [Fact]
    public void ExampleModBuildStampsTheModAndCompilesTheGeneratedPaths()
    {
        // The example's output folder, as this project's is: bin/<configuration>/net10.0.
        var project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        // The same configuration and framework subfolders as this test project, resolved under the
        // example project.
        var dir = Path.Combine(project, "../../examples/ExampleMod", Path.GetRelativePath(project, AppContext.BaseDirectory));
        var (exit, output) = HostStartTests.Run(Path.Combine(dir, "ExampleMod.dll"));
        Assert.Equal((0, "ExampleMod.dll: built against Kiln 0.1.0 (runtime 0.1.0)\n"), (exit, output.ReplaceLineEndings("\n")));

        // Run loaded ExampleMod with LoadFrom, so its assembly is now present in this process.
        var mod = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "ExampleMod");
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", KilnBuild.Of(mod).Created);
        Assert.NotNull(mod.GetType("Kiln.GameIds.GameFields+Items", throwOnError: true));
        var stamp = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "kiln.gametypes.json"))).RootElement;
        var fields = stamp.GetProperty("types").GetProperty("Kiln.Game.Player").GetProperty("fields");
        Assert.Equal(["Heal"], fields.EnumerateObject().Select(f => f.Name));
    }
}
