using System;
using System.Collections.Immutable;
using System.Composition;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Kiln.Analyzers;

/// <summary>Turns a wrong field-path literal into the suggested one.</summary>
/// <remarks>
/// The diagnostic already carries the replacement dot-path as a property, so the fix reads no
/// catalog - it swaps the literal for a new one carrying the original's trivia.
/// </remarks>
[ExportCodeFixProvider(LanguageNames.CSharp, Name = "FieldPathCodeFix"), Shared]
public sealed class FieldPathCodeFix : CodeFixProvider
{
    /// <summary>
    /// Must match the property name the analyzer attaches to KILN194 and KILN195; a mismatch makes
    /// every fix silently decline.
    /// </summary>
    private const string SuggestionKey = "suggestion";

    public override ImmutableArray<string> FixableDiagnosticIds =>
        ImmutableArray.Create("KILN194", "KILN195");

    public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

    public override async Task RegisterCodeFixesAsync(CodeFixContext context)
    {
        var diagnostic = context.Diagnostics[0];
        // A diagnostic without a suggestion offers nothing, so no action is registered rather than
        // one with an empty title.
        if (!diagnostic.Properties.TryGetValue(SuggestionKey, out var path) || path is null)
            return;

        var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
        var node = root?.FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true);
        // The analyzer reports at the literal, not at the whole invocation it was named with.
        if (node is not LiteralExpressionSyntax literal || !literal.IsKind(SyntaxKind.StringLiteralExpression))
            return;

        // The path is escaped by SyntaxFactory.Literal, so quotes or backslashes in the suggestion
        // come out as a valid literal.
        context.RegisterCodeFix(
            CodeAction.Create(
                $"Change to \"{path}\"",
                _ =>
                {
                    var replacement = SyntaxFactory.LiteralExpression(
                        SyntaxKind.StringLiteralExpression,
                        SyntaxFactory.Literal(path!)).WithTriviaFrom(literal);
                    return Task.FromResult(context.Document.WithSyntaxRoot(root!.ReplaceNode(literal, replacement)));
                },
                nameof(FieldPathCodeFix)),
            diagnostic);
    }
}
