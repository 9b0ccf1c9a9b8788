using Microsoft.CodeAnalysis;

namespace Kiln.GameIds
{
    /// <summary>
    /// The diagnostics Kiln.GameIds reports, with their ids, how they are worded and where the
    /// ids' reference page lives.
    /// </summary>
    public static class Descriptors
    {
        /// <summary>The SDK's reference page for the ids.</summary>
        public const string DocsBase = "docs/kiln/modding/analyzers.md";

        /// <summary>The diagnostics category for field paths the game's catalog does not hold.</summary>
        private const string Fields = "Kiln.GameIds";

        /// <summary>Builds a descriptor whose help link is its rule's anchor.</summary>
        private static DiagnosticDescriptor Rule(string id, string title, string message,
            string category, DiagnosticSeverity severity, string description)
        {
            return new DiagnosticDescriptor(id, title, message, category, severity,
                isEnabledByDefault: true, description: description,
                helpLinkUri: DocsBase + "#" + id.ToLowerInvariant());
        }

        /// <summary>KILN194: a field path the catalog has no field for (warning).</summary>
        public static readonly DiagnosticDescriptor UnknownField = Rule(
            "KILN194", "No such field",
            "{0}",
            Fields, DiagnosticSeverity.Warning,
            "A content entry's field is named by its path in the game's data structures. The game's local " +
            "catalog has no field at this path, so reading or writing it fails when the mod runs.");

        /// <summary>KILN195: a config name no Impact program of the game declares (warning).</summary>
        public static readonly DiagnosticDescriptor UnknownConfig = Rule(
            "KILN195", "No such config",
            "{0}",
            Fields, DiagnosticSeverity.Warning,
            "A configs field takes the config names the game's Impact programs declare. No program in the " +
            "game's local catalog declares this name; a mod's own program's config is reached by its id (0x...).");
    }
}
