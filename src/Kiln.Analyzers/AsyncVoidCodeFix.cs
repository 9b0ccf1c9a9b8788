/*
 * Offers a code fix for the async-void diagnostic that turns a method's void return type into
 * Task. It acts only when the diagnostic carries the analyzer's fix property with the value
 * "task", and otherwise registers nothing. It finds the method declaration around the reported
 * position. The registered action swaps that method's return type for a fully qualified Task,
 * marked for simplification, so the name can be shortened where the file's usings allow.
 */
using System;
using System.Collections.Immutable;
using System.Composition;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Simplification;

namespace Kiln.Analyzers;

/// <summary>The void -> Task signature change the async-void rule can still demand.</summary>
[ExportCodeFixProvider(LanguageNames.CSharp, Name = "AsyncVoidCodeFix"), Shared]
public sealed class AsyncVoidCodeFix : CodeFixProvider
{
    public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create(Descriptors.AsyncVoid.Id);

    /// <summary>
    /// Batch fix-all is usable here because each fix edits only one method's return type.
    /// </summary>
    public override FixAllProvider? GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

    public override async Task RegisterCodeFixesAsync(CodeFixContext context)
    {
        var diagnostic = context.Diagnostics.First();
        if (!diagnostic.Properties.TryGetValue(AsyncVoidAnalyzer.FixKey, out var kind) || kind != "task")
            return; // awaiting context: the shapes have no mechanical fix

        var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
        // Starting from the token at the report's start and walking outward finds the nearest
        // enclosing method declaration, whether the report sits on the name or inside the body.
        var method = root?.FindToken(diagnostic.Location.SourceSpan.Start).Parent?.AncestorsAndSelf()
            .OfType<MethodDeclarationSyntax>().FirstOrDefault();
        if (root is null || method is null)
            return;

        context.RegisterCodeFix(
            CodeAction.Create(
                "Return Task",
                ct =>
                {
                    // WithTriviaFrom keeps the whitespace that separated the old void from the
                    // modifiers and the method name.
                    var returnType = SyntaxFactory.ParseTypeName("System.Threading.Tasks.Task")
                        .WithTriviaFrom(method.ReturnType).WithAdditionalAnnotations(Simplifier.Annotation);
                    return Task.FromResult(context.Document.WithSyntaxRoot(root.ReplaceNode(method, method.WithReturnType(returnType))));
                },
                nameof(AsyncVoidCodeFix)),
            diagnostic);
    }
}
