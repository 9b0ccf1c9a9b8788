/*
 * Reads the Kiln block API from Roslyn symbols by matching names, not by binding to Kiln types. It
 * finds the block type a Define call binds to, a block's client level, properties whose constant
 * string matches an attribute's regex, and the kind a handle type accepts. Kinds are lowercase
 * strings derived from type names by KindOf, and NamedKind, Answers and Article all use them, so a
 * handle can be checked against a block and a mismatch phrased. The class holds no state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Kiln.Analyzers;

/// <summary>The Kiln API's shape, read from source through attribute and type names rather than
/// through references to the API itself.</summary>
internal static class BlockFacts {
    /// <summary>
    /// Client levels returned by LevelOf; each value is also its index into LevelNames, so a new
    /// level needs its name at the matching position.
    /// </summary>
    public const int None = 0;
    public const int Kiln = 1;
    public const int Mod = 2;

    public static readonly string[] LevelNames = { "none", "kiln", "mod" };

    /// <summary>The block type a <c>Kiln.Blocks.Define</c> call binds to.</summary>
    public static INamedTypeSymbol DefinedType(InvocationExpressionSyntax call, SemanticModel model) {
        // Only a member-access call named Define passes; a bare Define(...) is rejected before any
        // semantic lookup.
        if (call.Expression is not MemberAccessExpressionSyntax { Name.Identifier.ValueText: "Define" })
            return null;
        var method = model.GetSymbolInfo(call).Symbol as IMethodSymbol;
        var owner = method?.ContainingType;
        // An unresolved call leaves method and owner null and returns here. Only the innermost
        // namespace name is compared, so Blocks in Foo.Kiln also passes.
        if (owner?.Name != "Blocks" || owner.ContainingNamespace?.Name != "Kiln")
            return null;
        // A type argument wins; one that is not a named type, such as an array, yields null.
        if (method.TypeArguments.Length == 1)
            return method.TypeArguments[0] as INamedTypeSymbol;
        // Define(string id, Block block) — without a type argument, the block parameter's type
        // is the block.
        return method.Parameters.Length == 2 ? method.Parameters[1].Type as INamedTypeSymbol : null;
    }

    public static int LevelOf(ITypeSymbol block) {
        // The first BlockClientsAttribute with a single int argument decides the level.
        foreach (var attribute in block.GetAttributes())
            if (attribute.AttributeClass?.Name == "BlockClientsAttribute"
                && attribute.ConstructorArguments.Length == 1
                && attribute.ConstructorArguments[0].Value is int level)
                return level;
        // A block without that attribute defaults to the Kiln level.
        return Kiln;
    }

    public static IPropertySymbol OwnFiles(AssignmentExpressionSyntax assignment, SemanticModel model) {
        if (model.GetSymbolInfo(assignment.Left).Symbol is not IPropertySymbol property) return null;
        foreach (var attribute in property.GetAttributes()) {
            if (attribute.AttributeClass?.Name != "ClientsModWhenAttribute") continue;
            // A malformed attribute is skipped, so a later well-formed one can still match.
            if (attribute.ConstructorArguments.Length != 1
                || attribute.ConstructorArguments[0].Value is not string pattern) continue;
            var written = model.GetConstantValue(assignment.Right);
            if (written.HasValue && written.Value is string glob
                && System.Text.RegularExpressions.Regex.IsMatch(glob, pattern,
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                return property;
        }
        return null;
    }

    /// <summary>Which block kind a handle accepts, or null when the type is not a handle at
    /// all. Known handle names map directly; any other type is a handle only through its
    /// <c>IBlockRef&lt;T&gt;</c> interface.</summary>
    public static string NamedKind(ITypeSymbol converted) {
        var wrapped = converted as INamedTypeSymbol;
        // Unwraps Nullable<T> so EffectRef? maps like EffectRef.
        if (wrapped is { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T })
            converted = wrapped.TypeArguments[0];
        // Matching is by simple name in any namespace; ScreenRef gives "screeneffect" to equal
        // KindOf(ScreenEffectBlock).
        switch (converted?.Name) {
            case "EffectRef":
                return "effect";
            case "StatusRef": case "StatusApply":
                return "status";
            case "VfxRef":
                return "vfx";
            case "SoundRef":
                return "sound";
            case "ItemRef":
                return "item";
            case "PerkRef":
                return "perk";
            case "AbilityRef":
                return "ability";
            case "WindowRef":
                return "window";
            case "MaterialRef":
                return "material";
            case "StationRef":
                return "station";
            case "ScreenRef":
                return "screeneffect";
            case "TemplateRef":
                return "template";
        }
        var handle = converted as INamedTypeSymbol;
        if (handle is null) return null;
        // The first IBlockRef<T> wins; a type implementing IBlockRef<SoundBlock> gives "sound".
        foreach (var iface in handle.AllInterfaces)
            if (iface.Name == "IBlockRef" && iface.TypeArguments.Length == 1
                && iface.TypeArguments[0] is { } block)
                return KindOf(block);
        return null;
    }

    /// <summary>Blocks that never answer an <c>ItemRef</c> handle.</summary>
    private static readonly HashSet<string> NotItems = new(StringComparer.Ordinal) {
        "EffectBlock", "StatusBlock", "VfxBlock", "VisualBlock", "OnHitBlock", "WeaponStats",
        "ArmorStats", "WeaponClass", "ArmorSlot", "ArmorSet", "WornLook", "PlacementBlock",
        "ComfortBlock", "ProcessingBlock", "MenuBlock", "PerkBlock", "AbilityBlock",
        "TalentBlock", "TalentTreeBlock", "TriggerBlock", "SoundBlock", "MaterialBlock",
        "ScreenEffectBlock", "LootTableBlock", "RecipeBlock", "QuestBlock", "DialogueBlock",
        "WindowBlock", "HudLineBlock", "KeyBindingBlock",
    };

    /// <summary>
    /// Item is open-ended: any block missing from NotItems answers "item", so a new non-item block
    /// must be listed there. Other kinds need an exact KindOf match.
    /// </summary>
    public static bool Answers(string kind, ITypeSymbol block) {
        if (kind == "item") return !NotItems.Contains(block.Name);
        return KindOf(block) == kind;
    }

    /// <summary>"an" before a kind that opens on a vowel, or a diagnostic reads "a item" /
    /// "a effect".</summary>
    public static string Article(string kind) =>
        (kind.Length > 0 && "aeiou".IndexOf(kind[0]) >= 0 ? "an " : "a ") + kind;

    /// <summary>
    /// ScreenEffectBlock gives "screeneffect". Names without the suffix return unchanged and not
    /// lowercased, like "WeaponStats", so they never equal a kind from NamedKind.
    /// </summary>
    public static string KindOf(ITypeSymbol block) =>
        block.Name.EndsWith("Block", StringComparison.Ordinal)
            ? block.Name[..^"Block".Length].ToLowerInvariant()
            : block.Name;
}
