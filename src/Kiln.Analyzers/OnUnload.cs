using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;

namespace Kiln.Analyzers;

/// <summary>Adds what a fix undoes at unload to the class's OnUnload.</summary>
internal static class OnUnload
{
    /// <summary>
    /// The class with <paramref name="statement"/> appended to its <c>override void OnUnload()</c>; a class that has none
    /// gets a new <c>public override void OnUnload()</c> holding just that statement.
    /// </summary>
    public static ClassDeclarationSyntax Append(ClassDeclarationSyntax type, StatementSyntax statement)
    {
        var method = type.Members.OfType<MethodDeclarationSyntax>().FirstOrDefault(m =>
            m.Identifier.ValueText == "OnUnload" && m.ParameterList.Parameters.Count == 0
            && m.Modifiers.Any(SyntaxKind.OverrideKeyword));
        if (method is null)
            return type.AddMembers(SyntaxFactory.MethodDeclaration(
                    SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.VoidKeyword)), "OnUnload")
                .AddModifiers(SyntaxFactory.Token(SyntaxKind.PublicKeyword), SyntaxFactory.Token(SyntaxKind.OverrideKeyword))
                .WithBody(SyntaxFactory.Block(statement))
                .WithAdditionalAnnotations(Formatter.Annotation));

        // An expression body becomes the first statement of a block, so the new statement can follow it.
        var body = method.Body ?? SyntaxFactory.Block(SyntaxFactory.ExpressionStatement(method.ExpressionBody!.Expression));
        return type.ReplaceNode(method, method
            .WithExpressionBody(null)
            .WithSemicolonToken(default)
            .WithBody(body.AddStatements(statement))
            .WithAdditionalAnnotations(Formatter.Annotation));
    }
}
