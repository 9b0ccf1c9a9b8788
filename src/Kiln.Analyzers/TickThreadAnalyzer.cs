using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers
{
    /// <summary>
    /// a member marked <c>[TickThreadOnly]</c> is used from code not running on the tick
    /// thread.
    ///
    /// <para>started from each use of a requiring member, so the diagnostic lands on the use itself.</para>
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class TickThreadAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>the diagnostic property key the code fix reads to know which scheduler expression to
        /// insert, instead of re-deriving it. only an unambiguous enclosing scheduler is recorded.</summary>
        public const string SchedulerKey = "scheduler";

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
            ImmutableArray.Create(Descriptors.TickThreadOffThread);

        public override void Initialize(AnalysisContext context)
        {
            // Generated code is neither analyzed nor reported on.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            context.EnableConcurrentExecution();
            context.RegisterCompilationStartAction(compilation =>
            {
                // Without a reference to the Kiln API nothing can carry the attribute, so no
                // per-operation work is registered.
                if (!compilation.Compilation.ReferencesKilnApi()) return;

                // Built once per compilation and shared by every callback, which run concurrently.
                var cache = new KilnApis.Cache();
                var classifier = new ThreadClassifier(compilation.Compilation);

                // any direct use of a member marked `[TickThreadOnly]` - a call, a constructor, a
                // property read or write, an event add or remove - is checked where it's written.
                compilation.RegisterOperationAction(ctx =>
                {
                    var invoked = Member(ctx.Operation);
                    // `p.X += 1` and `p.X++` run the setter too, which is checked when the getter is not.
                    if (invoked is IMethodSymbol { AssociatedSymbol: IPropertySymbol { SetMethod: { } setter } } && !cache.RequiresTickThread(invoked)
                        && ((ctx.Operation.Parent as ICompoundAssignmentOperation)?.Target
                            ?? (ctx.Operation.Parent as IIncrementOrDecrementOperation)?.Target) == ctx.Operation)
                        invoked = setter;
                    if (invoked == null || !cache.RequiresTickThread(invoked)) return;

                    var thread = classifier.Classify(ctx.Operation.Syntax, ctx.Operation.SemanticModel,
                        ctx.CancellationToken);
                    // Only code classified as off the tick thread is flagged; anything not proven
                    // off is left alone.
                    if (thread.Kind != ThreadKind.Off) return;

                    var properties = ImmutableDictionary<string, string>.Empty;
                    // The key is added only when a scheduler is found, so the fix can tell "none"
                    // apart from an empty value.
                    var scheduler = SchedulerExpression(ctx.ContainingSymbol);
                    if (scheduler != null) properties = properties.Add(SchedulerKey, scheduler);

                    ctx.ReportDiagnostic(Diagnostic.Create(
                        Descriptors.TickThreadOffThread,
                        ReportAt(ctx.Operation.Syntax),
                        properties,
                        Syntax.Display(invoked),
                        thread.Where));
                }, OperationKind.Invocation, OperationKind.ObjectCreation, OperationKind.PropertyReference,
                   OperationKind.EventAssignment);
            });
        }

        /// <summary>the member named by the operation a use can be - an invocation's target, a
        /// constructor, the add/remove accessor an event assignment calls, or a property accessor.</summary>
        internal static ISymbol Member(IOperation op)
        {
            switch (op)
            {
                case IInvocationOperation invocation:
                    return invocation.TargetMethod;

                case IObjectCreationOperation creation:
                    return creation.Constructor;

                // Only events referenced directly are handled; any other event target yields null
                // and is not checked.
                case IEventAssignmentOperation add when add.EventReference is IEventReferenceOperation reference:
                    // the accessor this assignment calls; the event itself when the accessor is missing.
                    return (ISymbol)(add.Adds ? reference.Event.AddMethod : reference.Event.RemoveMethod)
                           ?? reference.Event;

                case IPropertyReferenceOperation property:
                    // the setter for a write, the getter otherwise; the property itself when that
                    // accessor is missing.
                    return IsWritten(property)
                        ? (ISymbol)property.Property.SetMethod ?? property.Property
                        : (ISymbol)property.Property.GetMethod ?? property.Property;

                default:
                    return null;
            }
        }

        /// <summary>a property reference is a write when it's the target of a plain assignment -
        /// `instance.Prop = value`. every other position (an argument, a read, the left side
        /// of a compound `+=`) is counted as a read.</summary>
        private static bool IsWritten(IPropertyReferenceOperation p)
        {
            // For `p.X += 1` the parent is a compound assignment, so only the getter is named
            // here; the tick-thread check looks at the setter as well.
            return p.Parent is ISimpleAssignmentOperation assignment && assignment.Target == p;
        }

        /// <summary>the node the diagnostic's squiggle covers - the called member's name when the use is
        /// a member access, otherwise the whole node.</summary>
        private static Location ReportAt(SyntaxNode node)
        {
            switch (node)
            {
                // For `a.B()` the squiggle covers just `B`, not the receiver or the arguments.
                case InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax m }:
                    return m.Name.GetLocation();
                case MemberAccessExpressionSyntax m:
                    return m.Name.GetLocation();
                default:
                    return node.GetLocation();
            }
        }

        /// <summary>the scheduler a code fix inserts for an off-thread call, or <c>null</c> when the
        /// enclosing type offers none. `Context.Scheduler` for an instance member of a Mod type;
        /// otherwise the first declared (static, when <paramref name="containing"/> is static)
        /// `Kiln.ModContext` or `Kiln.Scheduler` field or property of the containing type.</summary>
        internal static string SchedulerExpression(ISymbol containing)
        {
            // The containing symbol may itself be the type, for example in a field initializer's
            // context.
            var type = (containing as INamedTypeSymbol) ?? containing?.ContainingType;
            if (type == null) return null;
            // A null containing symbol counts as instance context.
            var isStatic = containing?.IsStatic == true;

            // Inside an instance member of a Mod type the inherited Context is assumed available,
            // so members are not searched.
            if (Syntax.IsModType(type) && !isStatic) return "Context.Scheduler";

            foreach (var member in type.GetMembers())
            {
                // A static member can't reach instance fields, so those are skipped.
                if (isStatic && !member.IsStatic) continue;

                var memberType = (member as IFieldSymbol)?.Type ?? (member as IPropertySymbol)?.Type;
                // Members whose type is not a Kiln-namespace type are skipped before their names
                // are compared.
                if (memberType?.ContainingNamespace?.ToDisplayString() != "Kiln") continue;
                // Skips compiler-made members such as auto-property backing fields, so the
                // property name is used instead of a field named like `<Foo>k__BackingField`.
                if (member.IsImplicitlyDeclared) continue;

                // Declaration order decides; a ModContext declared before a Scheduler wins and
                // yields for example `ctx.Scheduler`.
                if (memberType.Name == "ModContext") return member.Name + ".Scheduler";
                if (memberType.Name == "Scheduler") return member.Name;
            }
            return null;
        }
    }
}
