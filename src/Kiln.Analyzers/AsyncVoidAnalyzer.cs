using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.Text;

namespace Kiln.Analyzers;

// Reports `async void` methods and async lambdas converted to void-returning delegates: nothing can await them, and an exception
// thrown after their first await leaves the tick thread.
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class AsyncVoidAnalyzer : DiagnosticAnalyzer
{
  public const string FixKey="fix";
  public override ImmutableArray<DiagnosticDescriptor>SupportedDiagnostics{get{return ImmutableArray.Create(Descriptors.AsyncVoid);}}
  public override void Initialize(AnalysisContext context)
  {
    context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
    context.EnableConcurrentExecution();
    context.RegisterSymbolAction(AnalyzeMethod,SymbolKind.Method);context.RegisterOperationAction(AnalyzeLambda,OperationKind.AnonymousFunction);
  }
  // The fix property is set only for an ordinary method that neither overrides nor implements an interface member and is never
  // referred to other than as an invocation target; it gates the offer, never the diagnostic.
  private static void AnalyzeMethod(SymbolAnalysisContext ctx)
  {
    var m=(IMethodSymbol)ctx.Symbol;
    if(!m.IsAsync||!m.ReturnsVoid)return;
    // Explicit interface implementations are reported but never fixable. Local functions,
    // accessors and operators are not looked at here.
    if(m.MethodKind is not MethodKind.Ordinary and not MethodKind.ExplicitInterfaceImplementation)return;
    string msg;bool fixable=false;
    if(OverridesModLifecycle(m))
      msg="'"+m.Name+"' is async void: Kiln continues at its first await as if it had finished "+(m.Name=="OnLoad"?"(dependents load and ModsLoaded fires while it still runs)":"(the mod unloads while it still runs)")+", nothing can await it, and an exception thrown after it leaves the tick thread takes the server down; keep it synchronous and start the async work from an async Task method (keep the Task)";
    else if(m.GetAttributes().Any(a=>{var t=a.AttributeClass;return t!=null&&t.Name=="SubscribeAttribute"&&t.ContainingNamespace?.ToDisplayString()=="Kiln";}))
      msg="[Subscribe] handler '"+m.Name+"' is async void: the event bus needs void handlers, so the event is done (and cancellation decided) at its first await; handle the event synchronously and start async work from an async Task method";
    else
    {
      msg="'"+m.Name+"' is async void: it cannot be awaited, Kiln's tests and unload cannot wait for it, and an exception thrown after it leaves the tick thread takes the server down; return Task";
      fixable=m.MethodKind==MethodKind.Ordinary&&!m.IsOverride&&!ImplementsInterface(m)&&!IsUsedAsDelegate(m,ctx);
    }
    // A diagnostic without the fix key is still reported; the key only decides whether a rewrite
    // to Task is offered.
    var props=fixable?ImmutableDictionary<string,string>.Empty.Add(FixKey,"task"):ImmutableDictionary<string,string>.Empty;
    // Partial methods and multi-part declarations would give several locations, so only the first
    // source location is reported. Metadata-only symbols report nothing.
    foreach(var l in m.Locations.Where(l=>l.IsInSource).Take(1))ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.AsyncVoid,l,props,msg));
  }
  // An async lambda or anonymous method converted to a void-returning delegate; no machine fix, the delegate type belongs to whoever
  // declared it.
  private static void AnalyzeLambda(OperationAnalysisContext ctx)
  {
    var l=(IAnonymousFunctionOperation)ctx.Operation;
    if(!l.Symbol.IsAsync||!l.Symbol.ReturnsVoid)return;
    // If the parent is not a delegate creation, the message uses a generic wording instead of a
    // type name.
    var del=(ctx.Operation.Parent as IDelegateCreationOperation)?.Type?.ToDisplayString(SymbolDisplayFormat.CSharpShortErrorMessageFormat)??"a void delegate";
    // Points at the `async` keyword when there is one; otherwise the whole anonymous function is
    // marked.
    var loc=ctx.Operation.Syntax is AnonymousFunctionExpressionSyntax{AsyncKeyword.Span.Length:>0}anonymous?anonymous.AsyncKeyword.GetLocation():ctx.Operation.Syntax.GetLocation();
    ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.AsyncVoid,loc,"async lambda converted to '"+del+"', which returns void: nothing can await it, and an exception thrown after it leaves the tick thread takes the server down; use an overload that takes a Func<Task>, or call an async Task method from a synchronous handler"));
  }
  // `m` overrides `OnLoad` or `OnUnload` of the type `Mod` in the `Kiln` namespace.
  internal static bool OverridesModLifecycle(IMethodSymbol m)
  {
    // Walks the whole override chain, so an override of an override of `Mod.OnLoad` still gets the
    // lifecycle message.
    for(var o=m.OverriddenMethod;o!=null;o=o.OverriddenMethod)
      if((o.Name=="OnLoad"||o.Name=="OnUnload")&&o.ContainingType?.Name=="Mod"&&o.ContainingType.ContainingNamespace?.ToDisplayString()=="Kiln")return true;
    return false;
  }
  private static bool ImplementsInterface(IMethodSymbol m)
  =>m.ContainingType.AllInterfaces.SelectMany(i=>i.GetMembers().OfType<IMethodSymbol>()).Any(im=>SymbolEqualityComparer.Default.Equals(m.ContainingType.FindImplementationForInterfaceMember(im),m));
  // Whether any declaration of `m`'s containing type refers to `m` anywhere but as the target of an invocation; a name qualified by a
  // member access is judged as the whole member access.
  private static bool IsUsedAsDelegate(IMethodSymbol m,SymbolAnalysisContext ctx)
  {
    // Only declarations of the containing type are searched, so a use as a delegate from another
    // type is not seen.
    foreach(var(d,model)in Syntax.Declarations(m.ContainingType,ctx.Compilation,ctx.CancellationToken))
      foreach(var n in d.DescendantNodes().OfType<IdentifierNameSyntax>())
      {
        // This is a textual prefilter on the name, so overloads and unrelated members with the
        // same name still get the symbol check below.
        if(n.Identifier.ValueText!=m.Name)continue;
        var ma=n.Parent as MemberAccessExpressionSyntax;
        // When the name follows a dot, the whole member access is what gets invoked or converted,
        // so the check works on that expression rather than on the bare name.
        ExpressionSyntax g=ma!=null&&ma.Name==n?ma:n;
        // Only a reference that is itself the invoked expression is a plain call. Something like
        // `Foo()` inside `Run(Foo())` passes an argument, not the method.
        if(g.Parent is InvocationExpressionSyntax invocation&&invocation.Expression==g)continue;
        // Checks the original definition because a reference to a generic method resolves to a
        // constructed symbol. A method group passed to an overloaded call binds only as a
        // candidate, so candidate symbols count as uses too.
        if(SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(g,ctx.CancellationToken).Symbol?.OriginalDefinition,m)
          ||model.GetSymbolInfo(g,ctx.CancellationToken).CandidateSymbols.Any(c=>SymbolEqualityComparer.Default.Equals(c.OriginalDefinition,m)))return true;
      }
    return false;
  }
}
