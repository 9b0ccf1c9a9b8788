using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Kiln.Analyzers
{
    /// <summary>
    /// syntax helpers shared by the analyzers.
    /// </summary>
    internal static class Syntax
    {
        /// <summary>the lambda, anonymous method, local function, method, constructor, operator or accessor
        /// that lexically encloses <paramref name="node"/>; <c>null</c> when it isn't inside one.</summary>
        public static SyntaxNode EnclosingFunction(SyntaxNode node)
        {
            // start from the node itself - for a lambda, `node` is the lambda, so `Ancestors()` would
            // skip the very function being asked about.
            for (var f = node; f != null; f = f.Parent)
                if (f is AnonymousFunctionExpressionSyntax
                    || f is LocalFunctionStatementSyntax
                    || f is BaseMethodDeclarationSyntax
                    || f is AccessorDeclarationSyntax)
                    return f;
            // Reached the compilation unit without passing a function, so the node sits in a field
            // initializer or other member-level position.
            return null;
        }

        /// <summary><c>true</c> for an <c>async</c> lambda, anonymous method, local function or method.</summary>
        public static bool IsAsync(SyntaxNode function)
        {
            switch (function)
            {
                case AnonymousFunctionExpressionSyntax anonymous:
                    // Only anonymous functions carry a dedicated async keyword token; the other
                    // kinds keep it among their modifiers.
                    return anonymous.AsyncKeyword.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.AsyncKeyword);
                case LocalFunctionStatementSyntax local:
                    return local.Modifiers.Any(Microsoft.CodeAnalysis.CSharp.SyntaxKind.AsyncKeyword);
                case MethodDeclarationSyntax method:
                    return method.Modifiers.Any(Microsoft.CodeAnalysis.CSharp.SyntaxKind.AsyncKeyword);
                // Constructors, operators and accessors can't be async, so anything else is false.
                default:
                    return false;
            }
        }

        /// <summary>the body of a function: its block, or its expression body when it has no block;
        /// <c>null</c> for any other node.</summary>
        public static SyntaxNode FunctionBody(SyntaxNode function)
        {
            switch (function)
            {
                case AnonymousFunctionExpressionSyntax anonymous:
                    return anonymous.Body;
                case LocalFunctionStatementSyntax local:
                    // A local function has either a block or an expression body, so the cast only
                    // lets `??` fall through to the other one.
                    return (SyntaxNode)local.Body ?? local.ExpressionBody;
                case BaseMethodDeclarationSyntax method:
                    // Abstract, extern and partial declarations have neither, and yield null here.
                    return (SyntaxNode)method.Body ?? method.ExpressionBody;
                case AccessorDeclarationSyntax accessor:
                    return (SyntaxNode)accessor.Body ?? accessor.ExpressionBody;
                default:
                    return null;
            }
        }

        /// <summary>true when <paramref name="t"/> is, or derives from, <c>Kiln.Mod</c>.</summary>
        public static bool IsModType(ITypeSymbol t)
        {
            // Walks the base chain so an indirect subclass of Mod still counts; also matching the
            // assembly name keeps a look-alike Kiln.Mod from another assembly from matching.
            for (var b = t; b != null; b = b.BaseType)
                if (b.Name == "Mod" && b.ContainingNamespace?.ToDisplayString() == "Kiln"
                    && b.ContainingAssembly?.Name == "Kiln.Api")
                    return true;
            return false;
        }

        /// <summary>every syntax node that declares <paramref name="type"/>, paired with its semantic model.</summary>
        public static IEnumerable<(SyntaxNode Node, SemanticModel Model)> Declarations(
            INamedTypeSymbol type, Compilation compilation, CancellationToken ct)
        {
            foreach (var reference in type.DeclaringSyntaxReferences)
            {
                var node = reference.GetSyntax(ct);
                // Partial parts living in trees outside this compilation are skipped, since asking
                // for a semantic model of a foreign tree would throw.
                if (!compilation.SyntaxTrees.Contains(node.SyntaxTree)) continue;
                yield return (node, compilation.GetSemanticModel(node.SyntaxTree));
            }
        }

        /// <summary>a friendly name: <c>TypeName.Member</c>.</summary>
        public static string Display(ISymbol s)
        {
            // An accessor is shown under its property or event name, so a setter reads `Type.Prop`
            // rather than `Type.set_Prop`.
            if (s is IMethodSymbol m && m.MethodKind is MethodKind.PropertyGet or MethodKind.PropertySet
                or MethodKind.EventAdd or MethodKind.EventRemove
                && m.AssociatedSymbol != null)
                s = m.AssociatedSymbol;

            if (s is IMethodSymbol { MethodKind: MethodKind.Constructor } ctor)
                return "new " + ctor.ContainingType.Name;

            // Top-level symbols with no containing type fall back to the bare name.
            return s.ContainingType == null ? s.Name : s.ContainingType.Name + "." + s.Name;
        }
    }
}
