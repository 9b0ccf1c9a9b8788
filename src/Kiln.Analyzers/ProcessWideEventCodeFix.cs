/*
 * Offers a fix for the process-wide event diagnostic that pairs a reported += subscription with a
 * matching -= in the enclosing class's OnUnload. It acts only when the diagnostic's fix property
 * is "unsubscribe". From the reported span it walks up to the nearest assignment expression, then
 * to that assignment's nearest enclosing class. If any of these is missing, no fix is offered. The
 * action builds the removal statement from both sides of the subscription and passes the class and
 * the statement to OnUnload.Append, whose returned node replaces the class.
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

namespace Kiln.Analyzers;

/// <summary>Registers the matching <c>-=</c> in the type's OnUnload - mechanical and safe.</summary>
/// <remarks>
/// The fix builds the removal from the reported <c>+=</c> and adds it to the enclosing class's OnUnload.
/// </remarks>
[ExportCodeFixProvider(LanguageNames.CSharp, Name = "ProcessWideEventCodeFix"), Shared]
public sealed class ProcessWideEventCodeFix : CodeFixProvider
{
    public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create(Descriptors.ProcessWideEvent.Id);

    /// <summary>
    /// With no fix-all provider, each reported subscription must be fixed on its own.
    /// </summary>
    public override FixAllProvider? GetFixAllProvider() => null;

    public override async Task RegisterCodeFixesAsync(CodeFixContext context)
    {
        var diagnostic = context.Diagnostics.First();
        if (!diagnostic.Properties.TryGetValue(ProcessWideAnalyzer.FixKey, out var kind) || kind != "unsubscribe")
            return;

        var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
        // Taking the outermost node for the span and then searching ancestors finds the assignment
        // whether the span covers the whole += or only part of it.
        var add = root?.FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: false)
            .AncestorsAndSelf().OfType<AssignmentExpressionSyntax>().FirstOrDefault();
        var type = add?.Ancestors().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (root is null || add is null || type is null)
            return;

        context.RegisterCodeFix(
            CodeAction.Create(
                "Remove the handler in OnUnload",
                ct =>
                {
                    // For example, Foo.Changed += OnChanged yields Foo.Changed -= OnChanged; with
                    // both sides stripped of trivia so the original line's comments and line
                    // breaks are not copied.
                    var removal = SyntaxFactory.ExpressionStatement(
                        SyntaxFactory.AssignmentExpression(
                            SyntaxKind.SubtractAssignmentExpression,
                            add.Left.WithoutTrivia(),
                            add.Right.WithoutTrivia()));
                    return Task.FromResult(context.Document.WithSyntaxRoot(
                        root.ReplaceNode(type, OnUnload.Append(type, removal))));
                },
                nameof(ProcessWideEventCodeFix)),
            diagnostic);
    }
}
