/*
 * Shared helpers for the tests: compile mod sources in memory with ApplyFix's reference set, emit
 * them to disk for the host, run one analyzer with chosen additional files and build properties,
 * and apply a fix in an ad hoc workspace. Analyze and Fix add Usings-free sources as given;
 * callers prepend their own.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
using Fixes = Kiln.ApplyFix.Program;

namespace Kiln.Tests;

/// <summary>Compiles sources in memory against Kiln.Api, runs analyzers on them and applies fixes in a workspace.</summary>
static class Roslyn
{
    /// <summary>
    /// Every compilation gets ApplyFix's references first, then any extra ones, such as another
    /// test assembly.
    /// </summary>
    public static CSharpCompilation Compile(string name, string source, params MetadataReference[] references) =>
        CSharpCompilation.Create(name, [CSharpSyntaxTree.ParseText(source, path: name + ".cs")], [.. Fixes.References, .. references],
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

    public static string Emit(CSharpCompilation compilation, string dir)
    {
        var path = Path.Combine(dir, compilation.AssemblyName + ".dll");
        // Written to disk so the host can load it by path; a failed emit fails the test with the
        // compiler's messages.
        var result = compilation.Emit(path);
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        return path;
    }

    /// <summary>The analyzer's diagnostics on a mod that compiles, given its additional files and build properties, in source order.</summary>
    public static ImmutableArray<Diagnostic> Analyze(DiagnosticAnalyzer analyzer, string source, Dictionary<string, string> files = null,
        Dictionary<string, string> properties = null, params MetadataReference[] references)
    {
        var compilation = Compile("Mod", source, references);
        // A source that does not compile would make the analyzer's result meaningless, so errors
        // fail the test first.
        Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
        var options = new AnalyzerOptions([.. (files ?? []).Select(f => (AdditionalText)new AdditionalFile(f.Key, f.Value))],
            new Options(properties ?? []));
        // In source order: concurrent analysis reports in any order.
        return [.. compilation.WithAnalyzers([analyzer], options).GetAnalyzerDiagnosticsAsync().Result.OrderBy(d => d.Location.SourceSpan.Start)];
    }

    /// <summary>The source after the first fix for the first diagnostic of that id, as ApplyFix applies it.</summary>
    public static string Fix(string source, string id, DiagnosticAnalyzer analyzer = null, Dictionary<string, string> files = null)
    {
        using var workspace = new AdhocWorkspace();
        var project = Fixes.Project(workspace);
        // Each additional document keeps its path as its file path, which is how the files are
        // found by path.
        foreach (var (path, text) in files ?? [])
            project = project.AddAdditionalDocument(path, text, filePath: path).Project;
        var document = project.AddDocument("Mod.cs", source);
        // Without a chosen analyzer, the fix is looked for among all of ApplyFix's Kiln analyzers.
        return Fixes.Fix(document, id, analyzer == null ? Fixes.KilnAnalyzers : [analyzer]).Result;
    }

    internal sealed class AdditionalFile(string path, string text) : AdditionalText
    {
        public override string Path => path;

        public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
    }

    sealed class Options(Dictionary<string, string> properties) : AnalyzerConfigOptionsProvider
    {
        public override AnalyzerConfigOptions GlobalOptions { get; } = new Values(properties);

        /// <summary>
        /// Every tree and every additional file sees the same global options.
        /// </summary>
        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => GlobalOptions;

        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => GlobalOptions;
    }

    sealed class Values(Dictionary<string, string> properties) : AnalyzerConfigOptions
    {
        /// <summary>
        /// Analyzers ask for build_property.&lt;name&gt;; dropping the prefix lets tests pass bare
        /// names such as KilnAdvanced.
        /// </summary>
        public override bool TryGetValue(string key, out string value) =>
            properties.TryGetValue(key.Replace("build_property.", ""), out value);
    }
}
