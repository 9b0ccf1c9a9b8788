using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers;

/// <summary>Project-level checks: uses of APIs that require the advanced mode, and references to services that the project
/// does not declare.</summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed partial class ModProjectAnalyzer : DiagnosticAnalyzer
{
    /// <summary>Matches the "advanced" flag in kiln.mod.json.</summary>
    static readonly Regex AdvancedKey = new("\"advanced\"\\s*:\\s*(true|false)", RegexOptions.CultureInvariant);

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
        ImmutableArray.Create(Descriptors.AdvancedApi, Descriptors.MissingService);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            // One cache per compilation, shared by every operation callback; concurrent execution
            // is on, so those callbacks may use it from several threads at once.
            var cache = new KilnApis.Cache();
            var advanced = Advanced(start.Options, start.Options.AnalyzerConfigOptionsProvider.GlobalOptions);
            start.RegisterOperationAction(ctx =>
            {
                ISymbol? member = ctx.Operation is IMethodReferenceOperation reference
                    ? reference.Method
                    : TickThreadAnalyzer.Member(ctx.Operation);
                // A reference that resolves to no member is skipped rather than reported, and so is
                // every use in a mod that opts in.
                if (advanced == true || member is null || !cache.RequiresAdvanced(member)) return;
                ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.AdvancedApi, ctx.Operation.Syntax.GetLocation(),
                    Syntax.Display(member)));
            }, OperationKind.MethodReference, OperationKind.Invocation, OperationKind.ObjectCreation,
               OperationKind.PropertyReference, OperationKind.EventAssignment);

            // An explicit advanced=true skips the service check; false or unset (null) still runs
            // it.
            if (advanced == true) return;
            // Only what the compilation can prove that the project does not declare: a bootstrap that probes for the
            // service, or an API whose namespace changed, is not a missing declaration.
            var declared = Services(start.Options.AdditionalFiles);
            start.RegisterSemanticModelAction(ctx => AnalyzeServices(ctx, declared));
        });
    }

    /// <summary>Reports, once per service, a reference to an API of a service assembly that the project does not
    /// declare.</summary>
    static void AnalyzeServices(SemanticModelAnalysisContext ctx, HashSet<string> declared)
    {
        // Scoped to one tree, so each missing service is reported at most once per file, not once
        // per project.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var root = ctx.SemanticModel.SyntaxTree.GetRoot(ctx.CancellationToken);
        foreach (var name in root.DescendantNodes().OfType<SimpleNameSyntax>())
        {
            // The left part of a qualified name is a namespace or enclosing type; the right-most
            // name carries the symbol that is checked.
            if (name.Parent is QualifiedNameSyntax q && q.Left == name) continue;
            // Names inside using directives are skipped, so importing a namespace alone is never
            // reported.
            if (name.Ancestors().Any(a => a is UsingDirectiveSyntax)) continue;
            var symbol = ctx.SemanticModel.GetSymbolInfo(name, ctx.CancellationToken).Symbol;
            if (symbol is null or INamespaceSymbol) continue;
            var service = KilnApis.ServiceOf(symbol.ContainingAssembly);
            if (service is null || declared.Contains(service) || !reported.Add(service)) continue;
            // For `new T()` the constructor is shown by its type name, not as a method.
            var display = symbol is IMethodSymbol { MethodKind: MethodKind.Constructor } ctor
                ? ctor.ContainingType.Name : Syntax.Display(symbol);
            ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.MissingService, name.GetLocation(), display, service));
        }
    }

    /// <summary>The project's "advanced": the value in kiln.mod.json that the analyzer already sees, over the config key for
    /// projects that do not use it.</summary>
    static bool? Advanced(AnalyzerOptions options, AnalyzerConfigOptions global)
    {
        foreach (var file in options.AdditionalFiles)
        {
            // Only the first kiln.mod.json whose text is readable counts; later ones are ignored.
            if (!string.Equals(Path.GetFileName(file.Path), "kiln.mod.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (file.GetText()?.ToString() is not { } text) continue;
            var match = AdvancedKey.Match(text);
            // A manifest without the key gives false, not null, so the config key is never
            // consulted when kiln.mod.json is present.
            return match.Success && match.Groups[1].Value == "true";
        }
        // Without the build property the result is null, meaning unknown rather than false.
        return global.TryGetValue("build_property.KilnAdvanced", out var value)
            ? string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase) : null;
    }
}
