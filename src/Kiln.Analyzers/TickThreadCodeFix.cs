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
using Microsoft.CodeAnalysis.Formatting;

namespace Kiln.Analyzers;

/// <summary>Marshals a wrong-thread write onto its scheduler, straight from the diagnostic.</summary>
/// <remarks>
/// The diagnostic names the scheduler the write should run under. The fix wraps either the whole
/// expression statement holding the write, or the expression body of the enclosing lambda, and
/// declines when neither applies.
/// </remarks>
[ExportCodeFixProvider(LanguageNames.CSharp, Name = "TickThreadCodeFix"), Shared]
public sealed class TickThreadCodeFix : CodeFixProvider
{
    public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create(Descriptors.TickThreadOffThread.Id);

    /// <summary>
    /// Null disables fix-all; each occurrence must be applied one at a time.
    /// </summary>
    public override FixAllProvider? GetFixAllProvider() => null;

    public override async Task RegisterCodeFixesAsync(CodeFixContext context)
    {
        var diagnostic = context.Diagnostics[0];
        // The scheduler text is pasted into source as an expression, so it must parse as one;
        // ParseExpression with consumeFullText keeps trailing garbage in the tree rather than
        // dropping it.
        if (!diagnostic.Properties.TryGetValue(TickThreadAnalyzer.SchedulerKey, out var scheduler) || scheduler is null)
            return;

        var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
        var node = root?.FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true);
        if (root is null || node is null)
            return;

        var member = Syntax.EnclosingFunction(node);
        // Nearest statement above the write, which may sit outside the enclosing function when the
        // write is inside a lambda.
        var statement = node.AncestorsAndSelf().OfType<StatementSyntax>().FirstOrDefault();

        // The whole statement is the preferred target; past it we take the expression body only when
        // the write lies inside it. For a block body there is no single expression to post, and a
        // write under a lambda is the lambda's own annotation's problem, not this method's.
        SyntaxNode? target = null;
        // Comparing enclosing functions stops a statement inside an outer method from being
        // wrapped when the write actually lives in a nested lambda.
        if (statement is ExpressionStatementSyntax && Syntax.EnclosingFunction(statement) == member)
            target = statement;
        else if (member is AnonymousFunctionExpressionSyntax { ExpressionBody: { } body }
                 && body.Span.Contains(node.Span))
            target = body;

        // Block-bodied lambdas and writes outside any expression statement get no fix.
        if (target is null)
            return;

        context.RegisterCodeFix(
            CodeAction.Create(
                $"Run it on the tick thread ({scheduler}.Post)",
                ct =>
                {
                    // An inline statement becomes `x.Post(() => expr);`; the result is left for the formatter.
                    SyntaxNode replacement = target is ExpressionStatementSyntax stmt
                        ? SyntaxFactory.ExpressionStatement(Post(scheduler, stmt.Expression.WithoutTrivia()))
                            .WithTriviaFrom(stmt)
                        : Post(scheduler, ((ExpressionSyntax)target).WithoutTrivia()).WithTriviaFrom(target);
                    // The formatter annotation lets the new lambda be laid out by the host rather
                    // than keeping the raw single-line shape.
                    return Task.FromResult(context.Document
                        .WithSyntaxRoot(root.ReplaceNode(target, replacement.WithAdditionalAnnotations(Formatter.Annotation))));
                },
                nameof(TickThreadCodeFix)),
            diagnostic);
    }

    /// <summary>
    /// Builds `scheduler.Post(() =&gt; body)`; for example, scheduler "world" and body `x = 1` give
    /// `world.Post(() =&gt; x = 1)`.
    /// </summary>
    private static InvocationExpressionSyntax Post(string scheduler, ExpressionSyntax body) =>
        SyntaxFactory.InvocationExpression(
            SyntaxFactory.ParseExpression(scheduler + ".Post", consumeFullText: true),
            SyntaxFactory.ArgumentList(
                SyntaxFactory.SingletonSeparatedList(
                    SyntaxFactory.Argument(SyntaxFactory.ParenthesizedLambdaExpression(body)))));
}
