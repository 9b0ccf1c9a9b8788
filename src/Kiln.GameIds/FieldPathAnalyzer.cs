// Checks the field-path literals a mod hands Kiln's content API against the game's catalog.

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.GameIds
{
    /// <summary>
    /// Reports a string literal passed as the field path of a ContentEntry or ContentRegistry call
    /// that the game's catalog doesn't accept. The catalog's suggestion goes to the code fix
    /// through the diagnostic's properties.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class FieldPathAnalyzer : DiagnosticAnalyzer
    {
        /// The property FieldPathCodeFix reads the suggested path from.
        public const string SuggestionKey = "suggestion";

        // ContentEntry's members that take a field path first.
        static readonly HashSet<string> EntryMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            "Get", "GetNumber", "GetRef", "Original", "Reset", "Set", "SetRef", "SetRefJson",
        };

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
            ImmutableArray.Create(Descriptors.UnknownField, Descriptors.UnknownConfig);

        public override void Initialize(AnalysisContext context)
        {
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            // Operation actions may run at once on several threads, so every action shares the
            // index and section map built at compilation start.
            context.EnableConcurrentExecution();
            context.RegisterCompilationStartAction(start =>
            {
                // No catalog, nothing to check against.
                var file = start.Options.AdditionalFiles.FirstOrDefault(f =>
                    f.Path.EndsWith(GameIdsGenerator.CatalogSuffix, StringComparison.OrdinalIgnoreCase));
                // A catalog whose text can't be read is treated like no catalog: nothing is
                // registered and no path is checked.
                var text = file?.GetText(start.CancellationToken)?.ToString();
                if (text == null)
                {
                    return;
                }
                // The catalog is parsed once per compilation, not once per call.
                var catalog = FieldCatalog.Read(text);
                var index = new FieldIndex(catalog);
                // Content.Items is the section "items": the registry is named as the emitter names the section.
                var sections = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var section in catalog.Fields.Keys)
                {
                    // Two sections that capitalize to the same name leave only the later one
                    // reachable.
                    sections[GameFieldsEmitter.Pascal(section)] = section;
                }
                start.RegisterOperationAction(ctx => Analyze(ctx, index, sections), OperationKind.Invocation);
            });
        }

        static void Analyze(OperationAnalysisContext ctx, FieldIndex index, Dictionary<string, string> sections)
        {
            var call = (IInvocationOperation)ctx.Operation;
            var method = call.TargetMethod;
            string registry;
            if (IsKiln(method.ContainingType, "ContentEntry") && EntryMethods.Contains(method.Name))
            {
                registry = Registry(call.Instance, entry: true);
            }
            else if (IsKiln(method.ContainingType, "ContentRegistry") && method.Name == "Field")
            {
                registry = Registry(call.Instance, entry: false);
            }
            else
            {
                return;
            }

            // Matching by parameter ordinal rather than argument position finds the path even when
            // it's passed as a named argument out of order.
            var path = call.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value;
            // Only a literal string is checked. A constant, an interpolation, or a call on a
            // registry that can't be traced back to Content passes without a diagnostic.
            if (registry == null || !sections.TryGetValue(registry, out var section)
                || !(path is ILiteralOperation { ConstantValue: { HasValue: true, Value: string text } }))
            {
                return;
            }
            var result = index.Check(section, text);
            if (result.Verdict == PathVerdict.Ok)
            {
                return;
            }
            var properties = result.Suggestion == null
                ? ImmutableDictionary<string, string>.Empty
                : ImmutableDictionary<string, string>.Empty.Add(SuggestionKey, result.Suggestion);
            // The suggestion appears in the message as well as in the properties.
            var message = result.What + (result.Suggestion == null ? "" : "; did you mean \"" + result.Suggestion + "\"?");
            ctx.ReportDiagnostic(Diagnostic.Create(
                result.Verdict == PathVerdict.UnknownConfig ? Descriptors.UnknownConfig : Descriptors.UnknownField,
                path.Syntax.GetLocation(), properties, message));
        }

        /// The name of the Content property an entry (Content.X.Get(...)) or a registry (Content.X) comes from,
        /// directly or through a local initialised from it; null for any other.
        static string Registry(IOperation op, bool entry)
        {
            op = Initializer(op);
            if (entry)
            {
                // An entry counts only when it's the result of ContentRegistry.Get, as in
                // Content.Items.Get(...).Set("...").
                if (!(op is IInvocationOperation get) || get.TargetMethod.Name != "Get"
                    || !IsKiln(get.TargetMethod.ContainingType, "ContentRegistry"))
                {
                    return null;
                }
                op = Initializer(get.Instance);
            }
            return op is IPropertyReferenceOperation { Property: { IsStatic: true } property }
                   && IsKiln(property.ContainingType, "Content") ? property.Name : null;
        }

        /// A local's single initial value in place of the local; the operation itself otherwise.
        static IOperation Initializer(IOperation op)
        {
            // Conversions around the receiver are stripped before looking for a local.
            while (op is IConversionOperation conversion)
            {
                op = conversion.Operand;
            }
            // Only a local declared once, with an initializer in the same syntax tree, is
            // followed, since the semantic model only gives operations for its own tree. The
            // initial value is used whatever is assigned later.
            if (op is ILocalReferenceOperation local && op.SemanticModel != null
                && local.Local.DeclaringSyntaxReferences.Length == 1
                && local.Local.DeclaringSyntaxReferences[0].GetSyntax() is VariableDeclaratorSyntax { Initializer: { Value: var value } }
                && value.SyntaxTree == op.Syntax.SyntaxTree)
            {
                return op.SemanticModel.GetOperation(value);
            }
            return op;
        }

        /// <summary>
        /// The namespace must be exactly Kiln, so types of the same name in a nested namespace
        /// don't match.
        /// </summary>
        static bool IsKiln(INamedTypeSymbol type, string name) =>
            type?.Name == name && type.ContainingNamespace?.ToDisplayString() == "Kiln";
    }
}
