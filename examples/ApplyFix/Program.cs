// ApplyFix <file.cs> <diagnostic id>: does an IDE's part for the Kiln code fixes that offer no fix-all, which
// dotnet format cannot run. It compiles the file against Kiln.Api in a Roslyn workspace, runs Kiln.Analyzers'
// analyzers, applies the first fix that Kiln.Analyzers' code fix providers register for the id, and writes the
// file back.

using System.Collections.Immutable;
using System.Reflection;
using Kiln.Analyzers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Kiln.ApplyFix;

static class Program
{
    static readonly Assembly Analyzers = typeof(Descriptors).Assembly;

    /// <summary>The framework's assemblies and Kiln.Api, which a mod compiles against.</summary>
    internal static readonly ImmutableArray<MetadataReference> References =
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Where(p => Path.GetDirectoryName(p) == Path.GetDirectoryName(typeof(object).Assembly.Location))
            .Append(typeof(Mod).Assembly.Location)
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
            .ToImmutableArray();

    internal static readonly ImmutableArray<DiagnosticAnalyzer> KilnAnalyzers = Instances<DiagnosticAnalyzer>();

    static readonly ImmutableArray<CodeFixProvider> KilnFixes = Instances<CodeFixProvider>();

    static async Task<int> Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: ApplyFix <file.cs> <diagnostic id>");
            return 2;
        }
        using var workspace = new AdhocWorkspace();
        var document = Project(workspace).AddDocument(Path.GetFileName(args[0]), File.ReadAllText(args[0]));
        var text = await Fix(document, args[1], KilnAnalyzers);
        if (text is null)
        {
            Console.Error.WriteLine($"{args[0]}: no fix for {args[1]}");
            return 1;
        }
        File.WriteAllText(args[0], text);
        Console.WriteLine($"{args[0]}: fixed {args[1]}");
        return 0;
    }

    /// <summary>An empty mod project in the workspace.</summary>
    internal static Project Project(AdhocWorkspace workspace) =>
        workspace.AddProject("Mod", LanguageNames.CSharp)
            .WithMetadataReferences(References)
            .WithCompilationOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

    /// <summary>The document's text after the first fix registered for the first diagnostic of that id that has one;
    /// null when there is none.</summary>
    internal static async Task<string?> Fix(Document document, string id, ImmutableArray<DiagnosticAnalyzer> analyzers)
    {
        var compilation = await document.Project.GetCompilationAsync();
        var diagnostics = await compilation!.WithAnalyzers(analyzers, document.Project.AnalyzerOptions).GetAnalyzerDiagnosticsAsync();
        foreach (var diagnostic in diagnostics.Where(d => d.Id == id).OrderBy(d => d.Location.SourceSpan.Start))
            foreach (var provider in KilnFixes.Where(f => f.FixableDiagnosticIds.Contains(id)))
            {
                CodeAction? action = null;
                await provider.RegisterCodeFixesAsync(new CodeFixContext(document, diagnostic, (a, _) => action ??= a, CancellationToken.None));
                if (action is null) continue;
                var operations = await action.GetOperationsAsync(CancellationToken.None);
                var solution = operations.OfType<ApplyChangesOperation>().Single().ChangedSolution;
                return (await solution.GetDocument(document.Id)!.GetTextAsync()).ToString();
            }
        return null;
    }

    static ImmutableArray<T> Instances<T>() =>
        Analyzers.GetTypes().Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t))
            .Select(t => (T)Activator.CreateInstance(t)!).ToImmutableArray();
}
