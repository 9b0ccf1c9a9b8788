using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Kiln.GameIds;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers;

/// <summary>The blocks a mod defines in code and in blocks/*.json: their names, the names that refer to them, and the
/// clients they need. Judged at the end of the compilation, once every definition is seen.</summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class BlockAnalyzer : DiagnosticAnalyzer
{
    /// <summary>Matches the "clients" level in kiln.mod.json.</summary>
    static readonly Regex ClientsKey = new("\"clients\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.CultureInvariant);

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
        ImmutableArray.Create(Descriptors.BlockName, Descriptors.BlockReference, Descriptors.BlockClients);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            var defined = new ConcurrentQueue<(string Name, INamedTypeSymbol Type, Location Where)>();
            var named = new ConcurrentQueue<(string Name, string Kind, Location Where)>();
            var ownFiles = new ConcurrentQueue<(IPropertySymbol Property, Location Where)>();
            start.RegisterSyntaxNodeAction(ctx =>
            {
                var call = (InvocationExpressionSyntax)ctx.Node;
                if (BlockFacts.DefinedType(call, ctx.SemanticModel) is { } type && call.ArgumentList.Arguments.Count > 0
                    && ctx.SemanticModel.GetConstantValue(call.ArgumentList.Arguments[0].Expression) is { HasValue: true, Value: string name })
                    defined.Enqueue((name, type, call.ArgumentList.Arguments[0].GetLocation()));
            }, SyntaxKind.InvocationExpression);
            start.RegisterSyntaxNodeAction(ctx =>
            {
                var assignment = (AssignmentExpressionSyntax)ctx.Node;
                if (BlockFacts.OwnFiles(assignment, ctx.SemanticModel) is { } property)
                    ownFiles.Enqueue((property, assignment.GetLocation()));
            }, SyntaxKind.SimpleAssignmentExpression);
            start.RegisterOperationAction(ctx =>
            {
                // Only the conversion of the constant itself: one wrapping it (to a nullable handle) has no constant.
                var conversion = (IConversionOperation)ctx.Operation;
                if (conversion.Operand.ConstantValue is { HasValue: true, Value: string name }
                    && BlockFacts.NamedKind(conversion.Type) is { } kind)
                    named.Enqueue((name, kind, conversion.Syntax.GetLocation()));
            }, OperationKind.Conversion);
            start.RegisterCompilationEndAction(ctx => Report(ctx, Order(defined, d => d.Where), Order(named, n => n.Where), Order(ownFiles, o => o.Where)));
        });
    }

    /// <summary>In source order, so the first definition of a name is the one that stands.</summary>
    static List<T> Order<T>(IEnumerable<T> found, Func<T, Location> where) =>
        found.OrderBy(f => where(f).SourceTree?.FilePath, StringComparer.Ordinal).ThenBy(f => where(f).SourceSpan.Start).ToList();

    static void Report(CompilationAnalysisContext ctx, List<(string Name, INamedTypeSymbol Type, Location Where)> defined,
        List<(string Name, string Kind, Location Where)> named, List<(IPropertySymbol Property, Location Where)> ownFiles)
    {
        var files = FileBlocks(ctx.Options.AdditionalFiles, ctx.CancellationToken);

        // KILN110: a name a block's ids cannot come from, or one defined twice.
        var seen = new HashSet<string>(files, StringComparer.Ordinal);
        foreach (var (name, _, where) in defined)
        {
            if (name.Length == 0 || name.Any(c => !char.IsLetterOrDigit(c) && c is not ('-' or '_' or '.')))
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockName, where,
                    $"'{name}' is no block name: a name takes letters, digits, '-', '_' and '.'"));
            else if (!seen.Add(name))
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockName, where, $"'{name}' is defined twice by this mod"));
        }

        // KILN111: a name that is no block of this mod, or a block of another kind. Another mod's or the game's block
        // ("other-mod:name") is not this mod's to check, and a block of blocks/*.json answers any kind.
        foreach (var (name, kind, where) in named)
        {
            if (name.IndexOf(':') >= 0 || files.Contains(name)) continue;
            var types = defined.Where(d => d.Name == name).Select(d => d.Type).ToList();
            if (types.Count == 0)
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockReference, where,
                    $"'{name}' names no block this mod defines; it takes {BlockFacts.Article(kind)}"));
            else if (!types.Any(t => BlockFacts.Answers(kind, t)))
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockReference, where,
                    $"'{name}' is {BlockFacts.Article(BlockFacts.KindOf(types[0]))}, not {BlockFacts.Article(kind)}"));
        }

        // KILN112: what the defined blocks need of clients, above what the mod declares.
        var declared = Array.IndexOf(BlockFacts.LevelNames, Clients(ctx.Options)?.Trim().ToLowerInvariant());
        if (declared < 0) return;
        foreach (var (name, type, where) in defined)
            if (BlockFacts.LevelOf(type) is var level && level > declared)
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockClients, where,
                    $"'{name}' needs clients \"{BlockFacts.LevelNames[level]}\", but the mod declares \"{BlockFacts.LevelNames[declared]}\""));
        if (declared < BlockFacts.Mod)
            foreach (var (property, where) in ownFiles)
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockClients, where,
                    $"this {property.Name} names the mod's own files, which needs clients \"mod\", but the mod declares \"{BlockFacts.LevelNames[declared]}\""));
    }

    /// <summary>The names of the blocks blocks/*.json defines: each top-level key a section, its keys the blocks.</summary>
    static HashSet<string> FileBlocks(ImmutableArray<AdditionalText> files, System.Threading.CancellationToken ct)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            if (!string.Equals(Path.GetExtension(file.Path), ".json", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(Path.GetDirectoryName(file.Path)), "blocks", StringComparison.Ordinal)
                || file.GetText(ct)?.ToString() is not { } text) continue;
            Dictionary<string, object>? root;
            try { root = new JsonReader(text).ReadDocument() as Dictionary<string, object>; }
            catch (FormatException) { continue; } // a file that cannot be read counts for nothing: the SDK warns of it
            if (root is null) continue;
            foreach (var section in root.Values.OfType<Dictionary<string, object>>())
                names.UnionWith(section.Keys);
        }
        return names;
    }

    /// <summary>The declared clients: kiln.mod.json's "clients" when the manifest is there, else the KilnClients
    /// property; null when neither declares it.</summary>
    static string? Clients(AnalyzerOptions options)
    {
        foreach (var file in options.AdditionalFiles)
        {
            if (!string.Equals(Path.GetFileName(file.Path), "kiln.mod.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (file.GetText()?.ToString() is not { } text) continue;
            var match = ClientsKey.Match(text);
            return match.Success ? match.Groups[1].Value : null;
        }
        return options.AnalyzerConfigOptionsProvider.GlobalOptions.TryGetValue("build_property.KilnClients", out var value) ? value : null;
    }
}
