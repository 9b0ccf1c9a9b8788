using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers;

/// <summary>
/// A call that blocks the calling thread is reported when it runs on the tick, game or
/// main thread. Blocking calls are found by matching the BCL surface: Task(.Generic).Result,
/// ValueTask.Result, Task.Wait/WaitAll/WaitAny, GetAwaiter().GetResult(),
/// Thread.Sleep/Join, WaitHandle.WaitOne/WaitAll/WaitAny, Wait() on SemaphoreSlim,
/// CountdownEvent, ManualResetEventSlim and Monitor, Barrier.SignalAndWait,
/// SpinWait.SpinUntil and Process.WaitForExit.
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class BlockingAnalyzer : DiagnosticAnalyzer
{
    // The code fix reads this key from the diagnostic's Properties and rewrites the
    // blocking call into its awaited form.
    public const string FixKey = "fix";

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
        ImmutableArray.Create(Descriptors.BlockingCall);

    public override void Initialize(AnalysisContext context)
    {
        // Generated code is neither analyzed nor reported on.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            // Projects that do not reference Kiln.Mod get no operation actions at all, so the
            // analyzer costs nothing outside mods.
            if (start.Compilation.GetTypeByMetadataName("Kiln.Mod") == null) return;
            // The classifier and cache are built once per compilation and shared by concurrent
            // callbacks.
            var classifier = new ThreadClassifier(start.Compilation);
            var cache      = new KilnApis.Cache();
            start.RegisterOperationAction(
                ctx => Analyze(ctx, classifier, cache),
                OperationKind.Invocation, OperationKind.PropertyReference);
        });
    }

    static void Analyze(OperationAnalysisContext ctx, ThreadClassifier classifier, KilnApis.Cache cache)
    {
        // A null name means the operation is not a blocking call, and the other two values are
        // then null as well.
        var (name, fix, receiver) = Blocking(ctx.Operation);
        if (name == null) return;
        // X.Result / GetResult(): exempt when X is a call that returns an
        // already-completed task, or a local initialized from one and never written.
        if (ProcessWideAnalyzer.Unwrap(receiver) is IInvocationOperation t
            && cache.ReturnsCompletedTask(t.TargetMethod)) return;
        var node = ctx.Operation.Syntax;
        // Runs after the direct-call check because a local holding a completed task is only found
        // by resolving its declaration.
        if (IsLocalOfCompletedApi(receiver, ctx.Operation.SemanticModel, cache)) return;
        // `await X; ... X.Result`, or a read guarded by a completion check: X is
        // already completed here.
        if (receiver != null && AwaitedBefore(receiver, node, ctx.Operation.SemanticModel)) return;
        var thread = classifier.Classify(node, ctx.Operation.SemanticModel, ctx.CancellationToken);
        // Blocking is only reported on the tick, game or main thread; other thread kinds and
        // unknown contexts are ignored.
        if (thread.Kind is not (ThreadKind.Tick or ThreadKind.Game or ThreadKind.Main)) return;
        // The fix key is attached only where an await can be written: inside an async
        // function and outside lock, unsafe and query expressions.
        var props = ImmutableDictionary<string, string>.Empty;
        // Without the key the diagnostic still reports but the fix is not offered.
        if (fix != null && CanAwaitHere(node)) props = props.Add(FixKey, fix);
        ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.BlockingCall,
            node.GetLocation(), props, name, thread.Where));
    }

    /// <summary>The blocking member if <paramref name="op"/> is one, else null. The
    /// second value is the code-fix key for the forms it can rewrite; the third is the
    /// task the call blocks on, when it is known.</summary>
    static (string? name, string? fix, IOperation? receiver) Blocking(IOperation op)
    {
        switch (op)
        {
            case IPropertyReferenceOperation pr when pr.Property?.Name == "Result":
            {
                // Only Result on Task, Task<T> or ValueTask<T> from System.Threading.Tasks.
                var declared = pr.Property!.ContainingType?.OriginalDefinition;
                var ns = declared?.ContainingNamespace?.ToDisplayString();
                // OriginalDefinition makes Task<T> and ValueTask<T> match by the declared names
                // Task and ValueTask.
                if (ns == "System.Threading.Tasks" && declared!.Name is "Task" or "ValueTask")
                    return IsCompletedTaskFactory(pr.Instance)
                        ? (null, null, null)
                        : (declared.Name + ".Result", "awaitResult", pr.Instance);
                return (null, null, null);
            }
            case IInvocationOperation inv:
            {
                var m = inv.TargetMethod;
                // Original definition, so members of constructed generic types match
                // by their declared type's name.
                var ctype = m.ContainingType?.OriginalDefinition;
                var ns = ctype?.ContainingNamespace?.ToDisplayString();
                var cname = ctype?.Name;
                // Checked before any type match, so a constant 0 first argument exempts every
                // blocking method listed below, not only Sleep and Join.
                if (FirstArgIsZero(inv)) return (null, null, null);
                switch (ns)
                {
                    case "System.Threading":
                        switch (cname)
                        {
                            case "Thread" when m.Name == "Sleep":
                                return ("Thread.Sleep", "delay", null);
                            case "Thread" when m.Name == "Join":
                            case "WaitHandle" when m.Name is "WaitOne" or "WaitAll" or "WaitAny":
                            // Several case labels share one return, which reports the call as the
                            // declared type name plus the method name, with no fix key.
                            case "SemaphoreSlim" or "CountdownEvent" or "ManualResetEventSlim" or "Monitor"
                                when m.Name == "Wait":
                            case "Barrier" when m.Name == "SignalAndWait":
                            case "SpinWait" when m.Name == "SpinUntil":
                                return (cname + "." + m.Name, null, null);
                        }
                        break;
                    case "System.Threading.Tasks" when cname == "Task":
                        if (m.Name is "WaitAll" or "WaitAny")
                            return ("Task." + m.Name, null, null);
                        if (m.Name == "Wait")
                        {
                            if (IsCompletedTaskFactory(inv.Instance))
                                return (null, null, null);
                            // Only the parameterless Wait gets a fix key; overloads with a timeout
                            // or cancellation token have a result or behaviour a plain await does
                            // not reproduce.
                            return ("Task.Wait",
                                inv.Arguments.Length == 0 ? "awaitWait" : null, inv.Instance);
                        }
                        break;
                    case "System.Diagnostics" when cname == "Process" && m.Name is "WaitForExit":
                        return ("Process.WaitForExit", null, null);
                    case "System.Runtime.CompilerServices" when m.Name == "GetResult":
                        // GetResult is only reported on types whose name ends in Awaiter; the fix
                        // key and receiver exist only when the awaiter came directly from a
                        // GetAwaiter() call.
                        if (cname!.EndsWith("Awaiter"))
                        {
                            var aw = ProcessWideAnalyzer.Unwrap(inv.Instance) is IInvocationOperation ga
                                     && ga.TargetMethod?.Name == "GetAwaiter" ? ga.Instance : null;
                            if (aw != null && IsCompletedTaskFactory(aw)) return (null, null, null);
                            return ("GetAwaiter().GetResult()",
                                aw != null ? "awaitGetResult" : null, aw);
                        }
                        break;
                }
                return (null, null, null);
            }
        }
        return (null, null, null);
    }

    /// A blocking method whose first argument is the constant 0 is the non-blocking
    /// poll overload (Thread.Sleep(0), Thread.Join(0), ManualResetEventSlim.Wait(0),
    /// SemaphoreSlim.Wait(0)). Only the constant 0 is exempt.
    static bool FirstArgIsZero(IInvocationOperation inv) =>
        inv.Arguments.Length > 0
        && inv.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value.ConstantValue
            is { HasValue: true, Value: int or long } c
        && Convert.ToInt64(c.Value) == 0;

    /// True when <paramref name="task"/> provably already completed at the call:
    /// Task.FromResult/FromException/FromCanceled(...) or Task.CompletedTask
    /// (Task.Run(...) is genuinely asynchronous and unmatched here).
    static bool IsCompletedTaskFactory(IOperation task) =>
        ProcessWideAnalyzer.Unwrap(task) switch
        {
            IInvocationOperation c when c.TargetMethod?.Name is
                "FromResult" or "FromException" or "FromCanceled" => true,
            IPropertyReferenceOperation { Property.Name: "CompletedTask" } => true,
            _ => false,
        };

    /// A local declared once as `var x = <completed-api call>` that is never assigned
    /// or passed by ref/out anywhere in its function, so it still holds the
    /// already-completed task.
    static bool IsLocalOfCompletedApi(IOperation? receiver, SemanticModel model, KilnApis.Cache cache)
    {
        if (ProcessWideAnalyzer.Unwrap(receiver) is not ILocalReferenceOperation lr)
            return false;
        var local = lr.Local;
        // One declaration with an initializer, in the tree this model covers.
        if (local.DeclaringSyntaxReferences.Length != 1
            || local.DeclaringSyntaxReferences[0].GetSyntax() is not VariableDeclaratorSyntax
                    { Initializer: { Value: var initExpr } } decl
            || decl.SyntaxTree != model.SyntaxTree)   // operation tables are per-tree
            return false;
        // The initializer must itself be a call whose target the cache reports as returning a
        // completed task; any other initializer leaves the local's state unknown.
        if (ProcessWideAnalyzer.Unwrap(model.GetOperation(initExpr)) is not IInvocationOperation init
            || !cache.ReturnsCompletedTask(init.TargetMethod))
            return false;
        var func = Syntax.FunctionBody(Syntax.EnclosingFunction(decl));
        if (func == null) return false;
        // Any write to the local — assignment or ref/out passing — bails.
        foreach (var id in func.DescendantNodes().OfType<IdentifierNameSyntax>())
        {
            if (id.Identifier.ValueText != local.Name
                || !SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(id).Symbol, local))
                continue;
            if (id.Parent is AssignmentExpressionSyntax assignment && assignment.Left == id)
                return false;
            // A non-empty RefKindKeyword marks ref, out or in passing; any of these counts as a
            // possible write and bails.
            if (id.Parent is ArgumentSyntax argument && argument.RefKindKeyword.Span.Length > 0)
                return false;
        }
        return true;
    }

    /// True when some `await X` in the method lexically precedes the diagnosed node, or
    /// the node sits under a condition that tests IsCompleted* or Status.
    /// After such an await, X is known completed (analyzer assumption: linear code).
    static bool AwaitedBefore(IOperation receiver, SyntaxNode at, SemanticModel model)
    {
        var sym = ProcessWideAnalyzer.Unwrap(receiver) switch
        {
            ILocalReferenceOperation l     => (ISymbol)l.Local,
            IParameterReferenceOperation p => p.Parameter,
            IFieldReferenceOperation f     => f.Field,
            IPropertyReferenceOperation pr => pr.Property,
            _ => null,
        };
        if (sym == null) return false;
        var func = Syntax.FunctionBody(Syntax.EnclosingFunction(at));
        if (func == null) return false;

        // 1. A prior `await X` (or `await ...X...`) awaited it to completion.
        foreach (var aw in func.DescendantNodes().OfType<AwaitExpressionSyntax>())
        {
            // Await expressions come back in document order, so the first one at or past the
            // diagnosed node ends the search; later awaits cannot have completed X yet.
            if (aw.SpanStart >= at.SpanStart) break;
            // An await around the diagnosed node has not completed yet.
            if (aw.Span.End > at.SpanStart) continue;
            if (aw.Expression.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>()
                .Any(id => SymbolEqualityComparer.Default.Equals(
                    model.GetSymbolInfo(id).Symbol, sym)))
                return true;
        }
        // 2. An enclosing if or conditional expression whose condition tests a
        //    completion state — `if (x.IsCompleted) { x.Result }`.
        foreach (var anc in at.Ancestors())
        {
            ExpressionSyntax? cond = anc is IfStatementSyntax ifs ? ifs.Condition
                                     : anc is ConditionalExpressionSyntax ce ? ce.Condition : null;
            // The branch taken when the test fails (`else`, or the body of `if (!x.IsCompleted)`)
            // is not exempt.
            var failing = cond is PrefixUnaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalNotExpression }
                ? (SyntaxNode?)(anc as IfStatementSyntax)?.Statement ?? (anc as ConditionalExpressionSyntax)?.WhenTrue
                : (SyntaxNode?)(anc as IfStatementSyntax)?.Else ?? (anc as ConditionalExpressionSyntax)?.WhenFalse;
            if (failing != null && failing.Span.Contains(at.Span)) cond = null;
            // The condition is matched by identifier text alone, so any IsCompleted* or Status
            // name anywhere in an enclosing condition exempts the node outside that branch,
            // whichever object it belongs to.
            if (cond != null && cond.DescendantNodes().OfType<IdentifierNameSyntax>().Any(id =>
                    id.Identifier.ValueText.StartsWith("IsCompleted", StringComparison.Ordinal)
                    || id.Identifier.ValueText == "Status"))
                return true;
            // The ancestor walk stops at the function body so conditions in an enclosing function
            // do not exempt code in a lambda or local function.
            if (anc == func) break;
        }
        return false;
    }

    static bool CanAwaitHere(SyntaxNode node)
    {
        var fn = Syntax.EnclosingFunction(node);
        // Outside an async function no await can be inserted, so no fix key is attached.
        if (!Syntax.IsAsync(fn)) return false;
        var n = node.Parent;
        // The walk stops at the enclosing function, so a lock around a lambda does not block the
        // fix inside that lambda.
        while (n != null && n != fn)
        {
            // Await is not allowed inside lock, unsafe or query expressions, so the fix key is
            // withheld there.
            if (n is LockStatementSyntax or UnsafeStatementSyntax or QueryExpressionSyntax)
                return false;
            n = n.Parent;
        }
        return true;
    }
}
