using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers;

/// <summary>Threads, timers, watchers, sockets and outside subscriptions a mod starts in a type that never releases
/// them: Kiln does not stop them when the mod unloads.</summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class UnreleasedAnalyzer : DiagnosticAnalyzer
{
    /// <summary>The types whose instances keep running the mod's code until they are released.</summary>
    static readonly string[] Running =
    {
        "System.Threading.Thread", "System.Threading.Timer", "System.Timers.Timer", "System.IO.FileSystemWatcher", "System.Net.Sockets.Socket"
    };

    /// <summary>The calls that release one, matched by name.</summary>
    static readonly string[] Releases = { "Dispose", "Stop", "Close", "Abort", "Join" };

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
        ImmutableArray.Create(Descriptors.Unreleased);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(static start =>
        {
            // Only mods unload.
            if (start.Compilation.GetTypeByMetadataName("Kiln.Mod") == null) return;
            start.RegisterOperationAction(Analyze, OperationKind.ObjectCreation, OperationKind.Invocation);
        });
    }

    static void Analyze(OperationAnalysisContext ctx)
    {
        var started = ctx.Operation switch
        {
            IObjectCreationOperation { Constructor: { } ctor } when Running.Contains(ctor.ContainingType.ToDisplayString()) => ctor,
            // A subscription to the mod's own or Kiln's code ends with the mod; anyone else's outlives it.
            IInvocationOperation { TargetMethod: { Name: "Subscribe" } method } when IsDisposable(method.ReturnType)
                && !SymbolEqualityComparer.Default.Equals(method.ContainingAssembly, ctx.Compilation.Assembly)
                && !KilnApis.IsKilnAssembly(method.ContainingAssembly) => method,
            _ => null,
        };
        // A type that releases anything is taken to release this.
        if (started is null || Releases.Any(release => ProcessWideAnalyzer.TypeCalls(ctx, release))) return;
        ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.Unreleased, ctx.Operation.Syntax.GetLocation(), Syntax.Display(started)));
    }

    static bool IsDisposable(ITypeSymbol type) =>
        type.SpecialType == SpecialType.System_IDisposable || type.AllInterfaces.Any(i => i.SpecialType == SpecialType.System_IDisposable);
}
