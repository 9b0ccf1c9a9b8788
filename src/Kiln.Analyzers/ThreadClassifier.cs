using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Kiln.Analyzers;

/// <summary>
/// Infers the threading context of code without any attributes:
///   * what encloses the site (if IsTickThread / if !IsClientThread ... else ..., method
///     bodies, lambdas, local functions),
///   * bodies of `override OnLoad/OnUnload` of Kiln.Mod (the game calls these on the tick thread),
///   * handlers registered through Events.On / ModMessages.On / Scheduler.Post, and methods marked
///     [Subscribe] or [KilnTest] (these run on the tick thread),
///   * thread-spawning APIs (Task.Run / ContinueWith / Factory.StartNew, new Thread, Timer.Elapsed,
///     ThreadPool.QueueUserWorkItem, Parallel.For...), with `await ... .ConfigureAwait(false)` seen
///     through: after that await we are off the tick thread again.
/// </summary>
internal sealed class ThreadClassifier
{
    private readonly Compilation _compilation;
    private readonly ConcurrentDictionary<IMethodSymbol, ThreadContext> _methods =
        new(SymbolEqualityComparer.Default);

    public ThreadClassifier(Compilation compilation) => _compilation = compilation;

    /// <summary>Context of the body an AST node executes in.</summary>
    public ThreadContext Classify(SyntaxNode node, SemanticModel model, CancellationToken ct)
    {
        // prev trails p by one level, so each ancestor is checked against the child the walk came
        // up through; that is how the condition of an if is told apart from its branches.
        var prev = node;
        for (var p = node.Parent; p != null; prev = p, p = p.Parent)
        {
            ct.ThrowIfCancellationRequested();
            switch (p)
            {
                // A node inside the condition itself is not guarded by that check, so the walk
                // keeps climbing instead of stopping.
                case IfStatementSyntax { Condition: var cond } when ReferenceEquals(prev, cond):
                    continue;
                case IfStatementSyntax ifs when MentionsThreadCheck(ifs.Condition):
                    // Inside either branch of a thread check the code is guarded at run time, so
                    // no fixed context is inferred for it.
                    return ThreadContext.Unknown; // the explicit if/else check wins
                case ConditionalExpressionSyntax { Condition: var cond } when ReferenceEquals(prev, cond):
                    continue;
                case ConditionalExpressionSyntax ce when MentionsThreadCheck(ce.Condition):
                    return ThreadContext.Unknown;
                case AnonymousFunctionExpressionSyntax afn:
                    // An await in the lambda body takes priority over how the lambda is passed
                    // along.
                    if (AfterConfigureAwaitFalse(afn.Body, node, model, out var why))
                        return new ThreadContext(ThreadKind.Off, why);
                    var st = ClassifyDelegateUse(afn, model, ct);
                    if (st.Kind != ThreadKind.Continue) // Continue: the lambda runs where its enclosing code runs
                        return st;
                    break;
                case LocalFunctionStatementSyntax lfs:
                    if (AfterConfigureAwaitFalse((SyntaxNode?)lfs.Body ?? lfs.ExpressionBody!, node, model, out var why2))
                        return new ThreadContext(ThreadKind.Off, why2);
                    // Like a lambda, a local function handed on as a method group runs where it is handed.
                    var lc = model.GetDeclaredSymbol(lfs, ct) is IMethodSymbol lm ? ClassifyMethod(lm, ct) : ThreadContext.Unknown;
                    if (lc.Kind != ThreadKind.Unknown)
                        return lc;
                    break;
                case BaseMethodDeclarationSyntax bmd:
                    if (AfterConfigureAwaitFalse((SyntaxNode?)bmd.Body ?? bmd.ExpressionBody!, node, model, out var why3))
                        return new ThreadContext(ThreadKind.Off, why3);
                    var md = model.GetDeclaredSymbol(bmd, ct);
                    // When reached through the walk, a method or constructor body always ends it,
                    // and the context of the whole declaration applies.
                    return md == null ? ThreadContext.Unknown : ClassifyMethod(md, ct);
                case AccessorDeclarationSyntax acc:           // get/set/init body: the accessor method
                    var ds = model.GetDeclaredSymbol(acc, ct);
                    return ds == null ? ThreadContext.Unknown : ClassifyMethod(ds, ct);
                // Reached only after the cases above, so it covers initializers and other members
                // that have no method symbol.
                case MemberDeclarationSyntax:                 // field/event/property initializer
                    return ThreadContext.Unknown;
            }
        }
        return ThreadContext.Unknown;
    }

    /// <summary>
    /// Results are cached per original definition, so every constructed generic form of a method
    /// shares one entry; the first caller's token is the one passed to the factory.
    /// </summary>
    public ThreadContext ClassifyMethod(IMethodSymbol m, CancellationToken ct) =>
        _methods.GetOrAdd(m.OriginalDefinition, x => ClassifyMethodCore(x, ct));

    private ThreadContext ClassifyMethodCore(IMethodSymbol m, CancellationToken ct)
    {
        // `override void OnLoad()` / `OnUnload()`: the game always calls these on the tick thread.
        for (var o = m.OverriddenMethod; o != null; o = o.OverriddenMethod)
        {
            var od = o.ContainingType;
            if (od != null && od.Name == "Mod"
                && od.ContainingNamespace?.ToDisplayString() == "Kiln"
                && o.Name is "OnLoad" or "OnUnload")
                return new ThreadContext(ThreadKind.Tick, $"the tick thread ({m.Name})");
        }
        // [Subscribe] / [KilnTest]: these run on the tick thread.
        foreach (var a in m.GetAttributes())
        {
            var ac = a.AttributeClass;
            if (ac == null) continue;
            var ns = ac.ContainingNamespace?.ToDisplayString();
            if (ac.Name == "SubscribeAttribute" && ns == "Kiln")
                return new ThreadContext(ThreadKind.Tick, "the tick thread (a [Subscribe] handler)");
            if (ac.Name == "KilnTestAttribute" && ns == "Kiln.Testing")
                return new ThreadContext(ThreadKind.Tick, "the tick thread (a [KilnTest] method)");
        }
        // Implicit method groups: `Events.On(Ev, Handler)`, `Task.Run(Worker)`, `Ev += Handler`...
        return MethodGroupUse(m, ct);
    }

    private ThreadContext MethodGroupUse(IMethodSymbol m, CancellationToken ct)
    {
        if (m.ContainingType == null || m.MethodKind is not (MethodKind.Ordinary or MethodKind.LocalFunction)) return ThreadContext.Unknown;
        var best = ThreadContext.Unknown;
        foreach (var sr in m.ContainingType.DeclaringSyntaxReferences)
        {
            var root = sr.GetSyntax(ct);
            // A partial type may have declarations in trees outside this compilation, and
            // GetSemanticModel only accepts trees it owns.
            if (!_compilation.SyntaxTrees.Contains(root.SyntaxTree)) continue;
            var rm = _compilation.GetSemanticModel(root.SyntaxTree, ignoreAccessibility: false);
            foreach (var id in root.DescendantNodes().OfType<IdentifierNameSyntax>())
            {
                if (id.Identifier.ValueText != m.Name) continue;
                // `obj.Member` / `A.B.Member`: the member reference is one level up
                var refNode = id.Parent is MemberAccessExpressionSyntax ma && ma.Name == id ? (ExpressionSyntax)ma : id;
                // Only the invoked expression itself is a call; `F(Handler)` still gets through,
                // because there Handler sits inside the argument list.
                if (refNode.Parent is InvocationExpressionSyntax { Expression: var invoked } && invoked == refNode)
                    continue; // a call `M(...)`/`obj.M(...)`, not a method group conversion
                var sym = rm.GetSymbolInfo(refNode, ct).Symbol
                          ?? rm.GetSymbolInfo(refNode, ct).CandidateSymbols.FirstOrDefault();
                if (!SymbolEqualityComparer.Default.Equals(sym?.OriginalDefinition, m))
                    continue;
                var uc = ClassifyDelegateUse(refNode, rm, ct);
                // One off-thread use is enough to mark the method off-thread, even if other uses
                // register it as a tick handler.
                if (uc.Kind == ThreadKind.Off) return uc; // explicit off-thread proof: stop worrying
                // Otherwise the first Tick or Game use found wins; Continue and Unknown uses leave
                // the result as it is.
                if (uc.Kind is ThreadKind.Tick or ThreadKind.Game && best.Kind == ThreadKind.Unknown)
                    best = uc;
            }
        }
        return best;
    }

    public ThreadContext ClassifyDelegateUse(ExpressionSyntax expr, SemanticModel model, CancellationToken ct)
    {
        SyntaxNode holder = expr;
        // `(Action)Handler` and `(Handler)` are unwrapped, so the argument or assignment that
        // actually holds the delegate is what gets inspected.
        while (holder.Parent is ParenthesizedExpressionSyntax or CastExpressionSyntax)
            holder = holder.Parent;
        switch (holder.Parent)
        {
            // `.On(Ev, handler)` / `Task.Run(handler)` / `new Thread(handler)`
            case ArgumentSyntax defaultArg when defaultArg.Parent is ArgumentListSyntax argList
                                                && argList.Parent is { } call:
            {
                // call can be an invocation or an object creation such as `new Thread(h)`, and
                // both resolve to a method symbol, the constructor in the second case.
                var s = model.GetSymbolInfo(call, ct);
                var target = (s.Symbol ?? s.CandidateSymbols.FirstOrDefault()) as IMethodSymbol;
                return target == null ? ThreadContext.Unknown : ClassifyCallTarget(target, call, model);
            }
            // `Ev += handler`
            case AssignmentExpressionSyntax ae when ae.Right == holder && ae.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.AddAssignmentExpression):
                var ev = model.GetSymbolInfo(ae.Left, ct).Symbol as IEventSymbol;
                return ev == null ? ThreadContext.Unknown : ClassifyEvent(ev);
            default:
                return ThreadContext.Unknown;
        }
    }

    private ThreadContext ClassifyCallTarget(IMethodSymbol target, SyntaxNode call, SemanticModel model)
    {
        // Extension methods called in reduced form are mapped back to their static declaration, so
        // the containing type is the one that declares them.
        target = target.ReducedFrom ?? target;
        var type = target.ContainingType?.OriginalDefinition;
        var ns = type?.ContainingNamespace?.ToDisplayString();
        var typeName = type?.Name;
        var name = target.Name;

        if (ns == "Kiln" && typeName == "Scheduler" && name == "Post")
            return new ThreadContext(ThreadKind.Tick, "the tick thread (Scheduler.Post)");
        // `is` binds tighter than `&&`, so this reads as typeName being Events or ModMessages, and
        // name being On.
        if (ns == "Kiln" && typeName is "Events" or "ModMessages" && name == "On")
            return new ThreadContext(ThreadKind.Tick, $"the tick thread (a {typeName}.On handler)");

        switch (ns)
        {
            case "System.Threading.Tasks":
                switch (typeName)
                {
                    case "Task" when name == "Run":
                        return Off("on a thread-pool thread (Task.Run)");
                    case "Task" when name == "ContinueWith":
                        // An explicit TaskScheduler or ExecuteSynchronously may keep the continuation
                        // off the thread pool, so only the plain form counts as off-thread.
                        var args = call.DescendantNodes().OfType<ArgumentSyntax>();
                        // This is a textual and type-name check over every argument of the call,
                        // nested ones included, so any TaskScheduler-typed argument anywhere
                        // counts.
                        var scheduled = args.Any(a =>
                            model.GetTypeInfo(a.Expression).Type?.Name == "TaskScheduler"
                            || a.Expression.ToString().Contains("ExecuteSynchronously"));
                        return scheduled ? ThreadContext.Unknown : Off("on a thread-pool thread (Task.ContinueWith)");
                    case "TaskFactory" when name == "StartNew":
                        return Off("on a thread-pool thread (Task.Factory.StartNew)");
                    case "Parallel":
                        return Off($"on thread-pool threads (Parallel.{name})");
                }
                break;
            case "System.Threading":
                switch (typeName)
                {
                    // Constructors are named ".ctor" in Roslyn, so these cases match `new
                    // Thread(...)` and `new Timer(...)` when the delegate is the constructor
                    // argument.
                    case "Thread" when name == ".ctor":
                        return Off("on its own thread (new Thread)");
                    case "Timer" when name == ".ctor":
                        return Off("on a timer thread (System.Threading.Timer)");
                    case "ThreadPool":
                        return Off($"on a thread-pool thread (ThreadPool.{name})");
                }
                break;
        }

        // Any other delegate handed over to Kiln is Kiln's to run — game-thread callbacks.
        if (KilnApis.IsKilnAssembly(target.ContainingAssembly))
            return new ThreadContext(ThreadKind.Game, $"a game thread (a Kiln callback: {typeName}.{name})");
        // A delegate handed to this compilation's own code: unknown. One handed to any other
        // library (LINQ...) is taken to run where its caller runs.
        return SymbolEqualityComparer.Default.Equals(target.ContainingAssembly, _compilation.Assembly)
            ? ThreadContext.Unknown
            : ThreadContext.Continue;
    }

    private static ThreadContext ClassifyEvent(IEventSymbol ev)
    {
        var type = ev.ContainingType?.OriginalDefinition;
        var ns = type?.ContainingNamespace?.ToDisplayString();
        var typeName = type?.Name;
        var name = ev.Name;
        switch (ns)
        {
            case "System.Timers" when typeName == "Timer" && name == "Elapsed":
                return Off("on a timer thread (System.Timers.Timer.Elapsed)");
            case "System.IO" when typeName == "FileSystemWatcher":
                return Off("on a thread-pool thread (FileSystemWatcher." + ev.Name + ")");
            case "System.Diagnostics" when typeName == "Process"
                                            && name is "OutputDataReceived" or "ErrorDataReceived" or "Exited":
                return Off("on a thread-pool thread (Process." + ev.Name + ")");
            case "System" when typeName == "AppDomain"
                                && name is "ProcessExit" or "UnhandledException" or "DomainUnload":
                return Off("on the thread that raises AppDomain." + ev.Name);
            case "System.Threading.Tasks" when typeName == "TaskScheduler" && name == "UnobservedTaskException":
                return Off("on the finalizer thread (TaskScheduler.UnobservedTaskException)");
            case "System" when typeName == "Console" && name == "CancelKeyPress":
                return Off("on a signal thread (Console.CancelKeyPress)");
            case "System.Net.Sockets" when typeName == "SocketAsyncEventArgs" && name == "Completed":
                return Off("on an I/O thread (SocketAsyncEventArgs.Completed)");
            case "System.ComponentModel" when typeName == "BackgroundWorker" && name == "DoWork":
                return Off("on a thread-pool thread (BackgroundWorker.DoWork)");
        }
        // Kiln events not listed here but declared in a Kiln assembly fall through to the general
        // Game result below.
        if (ns == "Kiln" && typeName is "TickEvents" or "GameLogEvents")
            return new ThreadContext(ThreadKind.Tick, $"the tick thread (a {(typeName == "TickEvents" ? "Tick" : "GameLog")}.{ev.Name} handler)");
        if (KilnApis.IsKilnAssembly(ev.ContainingAssembly))
            return new ThreadContext(ThreadKind.Game, $"a game thread (a Kiln event handler: {typeName}.{ev.Name})");
        return ThreadContext.Unknown;
    }

    private static ThreadContext Off(string where) => new(ThreadKind.Off, where);

    /// <summary>
    /// Matching is by name only, so any identifier called IsTickThread or IsClientThread counts,
    /// whatever type it is declared on.
    /// </summary>
    private static bool MentionsThreadCheck(ExpressionSyntax cond) =>
        cond.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>()
            .Any(id => id.Identifier.ValueText is "IsTickThread" or "IsClientThread");

    /// <summary>Did an `await ... .ConfigureAwait(false)` complete earlier in the same body than
    /// `node`, with no later `await Scheduler.NextTick...`? From that point we are on the thread pool again.</summary>
    public static bool AfterConfigureAwaitFalse(SyntaxNode? body, SyntaxNode node, SemanticModel model, out string why)
    {
        why = "";
        if (body == null) return false;
        var off = false;
        // Nested lambdas and local functions are not descended into, since their awaits belong to
        // a different body; the body itself is let through so its own children are still visited.
        foreach (var aw in body.DescendantNodes(n => ReferenceEquals(n, body) || n is not (AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax))
                               .OfType<AwaitExpressionSyntax>())
        {
            // Descendants come in document order, so the first await starting at or after node ends
            // the scan; an await that contains node is not yet completed and does not count, but
            // the awaits inside it before node do.
            if (aw.SpanStart >= node.SpanStart) break; // only completed awaits
            if (aw.Span.End > node.SpanStart) continue;
            if (IsConfigureAwaitFalse(aw.Expression, model))
            {
                off = true;
                var line = aw.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                why = $"after 'await ...ConfigureAwait(false)' (line {line}), on a thread-pool thread";
            }
            else if (model.GetTypeInfo(aw.Expression).Type?.Name == "NextTickAwaitable"
                     && model.GetTypeInfo(aw.Expression).Type?.ContainingType?.Name == "Scheduler")
            {
                // The last qualifying await before node decides the answer: ConfigureAwait(false)
                // then NextTick gives false, NextTick then ConfigureAwait(false) gives true.
                off = false; // back on the tick thread after NextTick()
            }
        }
        return off;
    }

    private static bool IsConfigureAwaitFalse(ExpressionSyntax e, SemanticModel model)
    {
        if (e is not InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax { Name: { } n } } inv)
            return false;
        if (n.Identifier.ValueText != "ConfigureAwait" || inv.ArgumentList.Arguments.Count != 1)
            return false;
        var arg = inv.ArgumentList.Arguments[0].Expression;
        var c = model.GetConstantValue(arg);
        // Only a compile-time constant false counts; a non-constant bool argument is treated as
        // possibly true.
        return (c.HasValue && c.Value is bool v && !v)
               // ConfigureAwaitOptions without ContinueOnCapturedContext leave the captured context too
               || model.GetTypeInfo(arg).Type?.Name == "ConfigureAwaitOptions"
               && !arg.ToString().Contains("ContinueOnCapturedContext");
    }
}
