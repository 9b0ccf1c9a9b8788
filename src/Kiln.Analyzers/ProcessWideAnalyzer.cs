/*
 * Flags places where a mod's objects stay reachable from state owned by other assemblies, so the
 * mod's load context cannot be freed after unload. Each compilation gets three operation
 * callbacks: one for event subscriptions, one for simple assignments, and one for invocations such
 * as GCHandle.Alloc, TypeDescriptor registrations, SetData and collection adds. They share a set
 * of helpers. Unwrap strips conversions, StaticMember and IsExternalStatic decide whether a holder
 * is another assembly's static member, and IsModOwned decides whether a value belongs to the mod
 * and names it for the message. A finding is dropped when the enclosing type contains a matching
 * undo call, found by a syntax search over all of its declarations.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers;

/// <summary>Root sweep: every place a mod keeps its code alive after unload.</summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class ProcessWideAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// Key of the diagnostic property that AnalyzeEvent sets to "unsubscribe" when the handler is a
    /// method group inside a mod type.
    /// </summary>
    public const string FixKey = "fix";

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
        ImmutableArray.Create(Descriptors.ProcessWideEvent, Descriptors.ProcessWideCache);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        // The lambda is static and captures nothing, so every callback works from its context
        // alone.
        context.RegisterCompilationStartAction(static start =>
        {
            start.RegisterOperationAction(AnalyzeEvent, OperationKind.EventAssignment);
            start.RegisterOperationAction(AnalyzeInvocation, OperationKind.Invocation);
            start.RegisterOperationAction(AnalyzeAssignment, OperationKind.SimpleAssignment);
        });
    }

    /// <summary>
    /// Reports a += subscription to an event of another, non-Kiln assembly when the event is static
    /// or its receiver is another assembly's static member, unless the enclosing type also removes
    /// it with -=.
    /// </summary>
    static void AnalyzeEvent(OperationAnalysisContext ctx)
    {
        var assignment = (IEventAssignmentOperation)ctx.Operation;
        // Only additions are checked, because -= releases the handler.
        if (!assignment.Adds) return;
        if (assignment.EventReference is not IEventReferenceOperation reference) return;
        var ev = reference.Event.OriginalDefinition;
        var own = ctx.Compilation.Assembly;
        if (SymbolEqualityComparer.Default.Equals(ev.ContainingAssembly, own)
            || KilnApis.IsKilnAssembly(ev.ContainingAssembly)) return;
        // An instance event only outlives the mod when the object that raises it is process-wide state.
        if (!ev.IsStatic && !IsProcessWide(reference.Instance, own)) return;
        // Code with no containing type is skipped, and so is any type with a matching -= in any of
        // its partial declarations.
        if (ctx.ContainingSymbol.ContainingType is not { } type || IsRemovedInType(ev, type, ctx.Compilation, ctx.CancellationToken)) return;

        var properties = ImmutableDictionary<string, string>.Empty;
        // A method-group handler can be removed by naming the same method with -=, so the property
        // is only attached in that case and not for lambdas.
        if (Syntax.IsModType(type) && Unwrap(assignment.HandlerValue) is IDelegateCreationOperation { Target: IMethodReferenceOperation })
            properties = properties.Add(FixKey, "unsubscribe");

        // A static event is shown as Type.Event. An instance event is shown as the receiver's
        // source text plus the event name, for example "Registry.Current.Changed".
        var what = ev.IsStatic ? ev.ContainingType.Name + "." + ev.Name : $"{reference.Instance?.Syntax}.{ev.Name}";
        ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.ProcessWideEvent, assignment.Syntax.GetLocation(), properties, what));
    }

    /// <summary>Does this type unsubscribe the same event with -= anywhere in its declarations (across partial
    /// files)?</summary>
    static bool IsRemovedInType(IEventSymbol ev, INamedTypeSymbol type, Compilation compilation, CancellationToken ct)
    {
        // Both sides are compared by OriginalDefinition, so a -= on an event of a constructed
        // generic type still matches its definition.
        foreach (var (node, model) in Syntax.Declarations(type, compilation, ct))
            foreach (var assignment in node.DescendantNodes().OfType<AssignmentExpressionSyntax>())
            {
                if (!assignment.IsKind(SyntaxKind.SubtractAssignmentExpression)) continue;
                if (SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(assignment.Left, ct).Symbol?.OriginalDefinition, ev)) return true;
            }
        return false;
    }

    /// <summary>A static member (or a static member's member: an entry of a static list) of another assembly: the registry
    /// lives in that assembly and keeps objects alive after the mod unloads.</summary>
    static bool IsProcessWide(IOperation? instance, IAssemblySymbol own)
    {
        // Only one level is checked: the receiver, after conversions, must itself be a static
        // field or property. A static member reached through a local or an instance member is not
        // seen.
        var member = StaticMember(Unwrap(instance));
        return member is not null
               && !SymbolEqualityComparer.Default.Equals(member.ContainingAssembly, own)
               && !KilnApis.IsKilnAssembly(member.ContainingAssembly);
    }

    /// <summary>
    /// Returns null for every operation except a static property or field reference.
    /// </summary>
    static ISymbol? StaticMember(IOperation? op) => op switch
    {
        IPropertyReferenceOperation { Property: { IsStatic: true } p } => p,
        IFieldReferenceOperation { Field.IsStatic: true } f => f.Field,
        _ => null,
    };

    /// <summary>A mod-owned value stored into a static field, property, or an entry of a static collection that another
    /// assembly declares.</summary>
    static void AnalyzeAssignment(OperationAnalysisContext ctx)
    {
        var assignment = (IAssignmentOperation)ctx.Operation;
        var own = ctx.Compilation.Assembly;
        ISymbol target;
        string where;
        switch (assignment.Target)
        {
            // In registry[k] = v the indexer is an instance member, so the static member holding
            // the collection becomes the reported target and the message says "an entry of".
            case IPropertyReferenceOperation { Property: { } p } reference:
                // Indexed assignment (registry[k] = v) into a collection held by another assembly's static member.
                if (p.IsIndexer && StaticMember(Unwrap(reference.Instance)) is { } holder && IsExternalStatic(holder, own))
                {
                    target = holder;
                    where = "an entry of";
                    break;
                }
                // A plain property counts only when it is static and belongs to another, non-Kiln
                // assembly.
                if (!p.IsStatic || !IsExternalStatic(p, own)) return;
                target = p;
                where = "";
                break;
            case IFieldReferenceOperation { Field.IsStatic: true } f when IsExternalStatic(f.Field, own):
                target = f.Field;
                where = "";
                break;
            default:
                return;
        }
        // The target alone is not enough: the stored value must also be mod-owned, otherwise
        // nothing is reported.
        if (!IsModOwned(assignment.Value, own, out var what)) return;
        // Adds the trailing space only when there is a prefix, so the message reads "stored in
        // 'T.M'" or "stored in an entry of 'T.M'".
        var holding = where.Length > 0 ? where + " " : "";
        ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.ProcessWideCache, assignment.Syntax.GetLocation(),
            what + " is stored in " + holding + $"'{target.ContainingType.Name}.{target.Name}', static state of {target.ContainingAssembly.Name}: " +
            "it keeps this mod's load context alive after unload; clear it in OnUnload or keep the state in the mod"));
    }

    /// <summary>GCHandle allocations, TypeDescriptor registrations, AppContext/AppDomain data, and collection adds.</summary>
    static void AnalyzeInvocation(OperationAnalysisContext ctx)
    {
        var invocation = (IInvocationOperation)ctx.Operation;
        var method = invocation.TargetMethod;
        var own = ctx.Compilation.Assembly;
        var type = method.ContainingType?.OriginalDefinition;
        var ns = type?.ContainingNamespace?.ToDisplayString();

        // A second argument whose constant value is 0 or 1 (GCHandleType.Weak or
        // WeakTrackResurrection) is skipped. A non-constant handle type is treated as rooting.
        // TypeCalls matches the name Free on any receiver anywhere in the type.
        if (ns == "System.Runtime.InteropServices" && type!.Name == "GCHandle" && method.Name == "Alloc")
        {
            // A weak handle roots nothing.
            if (invocation.Arguments.Length > 1
                && invocation.Arguments[1].Value.ConstantValue is { HasValue: true, Value: var kind }
                && kind is 0 or 1) return;
            // A type that calls Free somewhere is taken to release its handle.
            if (TypeCalls(ctx, "Free")) return;
            ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.ProcessWideCache, invocation.Syntax.GetLocation(),
                "GCHandle.Alloc roots its target until Free: a handle that is never freed keeps this mod's load context alive after unload; " +
                "Free it in OnUnload (or use GCHandleType.Weak)"));
            return;
        }

        // A call to either remove method anywhere in the type suppresses all three registration
        // kinds.
        if (ns == "System.ComponentModel" && type!.Name == "TypeDescriptor" && method.Name is "AddAttributes" or "AddProvider" or "AddProviderTransparent")
        {
            if (TypeCalls(ctx, "RemoveProvider") || TypeCalls(ctx, "RemoveProviderTransparent")) return;
            ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.ProcessWideCache, invocation.Syntax.GetLocation(),
                $"TypeDescriptor.{method.Name} registers process-wide and is not undone when the mod unloads: it keeps the mod's types alive; remove the provider in OnUnload"));
            return;
        }

        if (ns == "System" && type!.Name is "AppContext" or "AppDomain" && method.Name == "SetData")
        {
            // The value is the second argument, so a call with fewer arguments has nothing to
            // check.
            if (invocation.Arguments.Length < 2) return;
            if (!IsModOwned(invocation.Arguments[1].Value, own, out var what)) return;
            ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.ProcessWideCache, invocation.Syntax.GetLocation(),
                what + " is stored with " + type.Name + ".SetData, process-wide: it keeps this mod's load context alive after unload; " +
                "set it back to null in OnUnload"));
            return;
        }

        // A mod-owned value added to a collection held by another assembly's static member.
        if (CollectionAdds.Contains(method.Name) && StaticMember(Unwrap(invocation.Instance)) is { } holder && IsExternalStatic(holder, own))
        {
            // Each argument is tested, so a mod-owned key also counts, for example Add(modItem,
            // 1). Only the first mod-owned argument is reported. Name matching against
            // CollectionAdds is case-sensitive.
            foreach (var argument in invocation.Arguments)
                if (IsModOwned(argument.Value, own, out var what))
                {
                    ctx.ReportDiagnostic(Diagnostic.Create(Descriptors.ProcessWideCache, invocation.Syntax.GetLocation(),
                        what + " is added to '" + holder.ContainingType.Name + "." + holder.Name + "', static state of " +
                        holder.ContainingAssembly.Name + ": it keeps this mod's load context alive after unload; remove it in OnUnload"));
                    return;
                }
        }
    }

    /// <summary>Names of methods that store a value into a collection.</summary>
    static readonly string[] CollectionAdds =
    {
        "Add", "TryAdd", "AddOrUpdate", "GetOrAdd", "Insert", "Push", "Enqueue", "Set", "TryUpdate", "AddRange", "AddFirst", "AddLast"
    };

    /// <summary>
    /// Matches only calls written as x.Name() or x?.Name(). A bare Name() call has an identifier as
    /// its expression and is not matched.
    /// </summary>
    internal static bool TypeCalls(OperationAnalysisContext ctx, string method)
    {
        if (ctx.ContainingSymbol.ContainingType is not { } type) return false;
        foreach (var (node, _) in Syntax.Declarations(type, ctx.Compilation, ctx.CancellationToken))
            foreach (var invocation in node.DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                if (invocation.Expression is MemberAccessExpressionSyntax { Name.Identifier.ValueText: var name } && name == method)
                    return true;
                if (invocation.Expression is MemberBindingExpressionSyntax { Name.Identifier.ValueText: var name2 } && name2 == method)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Checks only the assembly: a non-null symbol from another assembly that is not a Kiln
    /// assembly. Callers check static-ness themselves.
    /// </summary>
    static bool IsExternalStatic(ISymbol? m, IAssemblySymbol own) => m is not null
        && !SymbolEqualityComparer.Default.Equals(m.ContainingAssembly, own)
        && !KilnApis.IsKilnAssembly(m.ContainingAssembly);

    /// <summary>Looks through conversions to the converted operand.</summary>
    internal static IOperation? Unwrap(IOperation? op)
    {
        while (op is IConversionOperation conversion) op = conversion.Operand;
        return op;
    }

    /// <summary>Is this value this mod's: a delegate to its method, a lambda, typeof(its type), `this`, or an instance of one
    /// of its types?</summary>
    internal static bool IsModOwned(IOperation? value, IAssemblySymbol own, out string what)
    {
        // When the method returns false, what stays empty and callers do not use it.
        what = "";
        var expression = Unwrap(value);
        switch (expression)
        {
            // Every lambda counts as mod-owned, since it is compiled into the assembly being
            // analyzed.
            case IDelegateCreationOperation d when d.Target is IAnonymousFunctionOperation:
            case IAnonymousFunctionOperation:
                what = "a lambda of this mod";
                return true;
            case IDelegateCreationOperation { Target: IMethodReferenceOperation { Method: { } m } }
                when SymbolEqualityComparer.Default.Equals(m.ContainingAssembly, own):
                what = "a delegate to " + m.Name;
                return true;
            // A delegate to another assembly's method is not mod-owned. Returning here also keeps
            // a delegate type declared in the mod from matching the type check below.
            case IDelegateCreationOperation:
                return false;
            case ITypeOfOperation { TypeOperand: var t } when IsModType(t, own):
                what = "typeof(" + t.Name + ")";
                return true;
            // this counts only when its type is a mod type.
            case IInstanceReferenceOperation:
                what = "this mod object";
                return expression!.Type is { } thisType && IsModType(thisType, own);
        }
        // Falls back to the expression's static type. For example, a List<ModItem> value yields "a
        // List<ModItem>". A mod object typed as a base class from another assembly is not
        // detected.
        if (expression?.Type is { } type && IsModType(type, own))
        {
            what = "a " + type.ToDisplayString(SymbolDisplayFormat.CSharpShortErrorMessageFormat);
            return true;
        }
        return false;
    }

    /// <summary>A type declared in this mod, or an array or generic type built on one.</summary>
    internal static bool IsModType(ITypeSymbol t, IAssemblySymbol own) => t switch
    {
        IArrayTypeSymbol a => IsModType(a.ElementType, own),
        INamedTypeSymbol n => SymbolEqualityComparer.Default.Equals(n.ContainingAssembly, own)
            || n.TypeArguments.Any(x => IsModType(x, own)),
        _ => false,
    };
}
