using Microsoft.CodeAnalysis;

namespace Kiln.Analyzers
{
    /// <summary>
    /// Every diagnostic Kiln's analyzers report, with its id, how it is worded and where the
    /// id's reference page lives.
    /// </summary>
    public static class Descriptors
    {
        /// <summary>The SDK's reference page for the ids.</summary>
        public const string DocsBase = "docs/kiln/modding/analyzers.md";

        /// <summary>The diagnostics category for threading mistakes.</summary>
        private const string Threading = "Kiln.Threading";

        /// <summary>The diagnostics category for mods that outlive an unload.</summary>
        private const string Reload = "Kiln.HotReload";

        /// <summary>The diagnostics category for manifest and build mistakes.</summary>
        private const string Manifest = "Kiln.Manifest";

        /// <summary>The diagnostics category for broken blocks and blocks.json entries.</summary>
        private const string Blocks = "Kiln.Blocks";

        /// <summary>Builds a descriptor whose help link is its rule's anchor.</summary>
        private static DiagnosticDescriptor Rule(string id, string title, string message,
            string category, DiagnosticSeverity severity, string description, params string[] tags)
        {
            // Every rule is enabled by default, so only its severity tells them apart, and each
            // help link is the reference page plus the rule's id in lower case: "KILN101" gives
            // "docs/kiln/modding/analyzers.md#kiln101". ToLowerInvariant keeps that anchor the
            // same on every machine; a culture-aware lower-casing could turn the 'I' of "KILN"
            // into a dotless 'ı' under a Turkish culture and miss the anchor. A rule given no tags
            // gets an empty array through params, so it carries no custom tags at all.
            // "CompilationEnd", which the block rules pass, is one of Roslyn's well-known tags for
            // diagnostics reported at the end of a compilation. Those rules, like AsyncVoid and
            // ProcessWideCache, use "{0}" as their whole message, so the reporting code supplies
            // the full wording.
            return new DiagnosticDescriptor(id, title, message, category, severity,
                isEnabledByDefault: true, description: description,
                helpLinkUri: DocsBase + "#" + id.ToLowerInvariant(), customTags: tags);
        }

        /// <summary>KILN101: a tick-thread API called off the tick thread (warning).</summary>
        public static readonly DiagnosticDescriptor TickThreadOffThread = Rule(
            "KILN101", "Tick-thread API called off the tick thread",
            "'{0}' must be called on the tick thread, but this code runs {1}; post it with Scheduler.Post",
            Threading, DiagnosticSeverity.Warning,
            "Game state is single-threaded: this Kiln API throws InvalidOperationException when it is " +
            "not called on the server's tick thread. Code in Task.Run, threads, timers, thread-pool " +
            "callbacks, file watchers and after 'await ...ConfigureAwait(false)' runs elsewhere. " +
            "Use Context.Scheduler.Post(() => ...) or 'await Context.Scheduler.NextTick()' to get back.");

        /// <summary>KILN102: async void (warning).</summary>
        public static readonly DiagnosticDescriptor AsyncVoid = Rule(
            "KILN102", "Avoid async void",
            "{0}",
            Threading, DiagnosticSeverity.Warning,
            "An async void method or lambda cannot be awaited: callers, Kiln's test runner and the " +
            "unload cannot wait for it or see its result. Kiln counts its exceptions as the mod's " +
            "faults only while it continues on the tick thread; one that throws after leaving it " +
            "(ConfigureAwait(false), Task.Run) is an unhandled exception that takes the whole server down.");

        /// <summary>KILN103: a process-wide event with no removal (warning).</summary>
        public static readonly DiagnosticDescriptor ProcessWideEvent = Rule(
            "KILN103", "Process-wide event handler is never removed",
            "'{0}' is a process-wide event: its handler keeps this mod's load context alive after " +
            "unload and the old code keeps running after a hot reload; remove it ('-=') in OnUnload",
            Reload, DiagnosticSeverity.Warning,
            "Kiln removes what a mod registers through Kiln (ticks, game-log lines, scheduled work, " +
            "IMC handlers, event-bus subscriptions, service events and handles) when it unloads. Static " +
            "events of other assemblies (the BCL, libraries, other mods' exports) and events of " +
            "process-wide objects such as AppDomain.CurrentDomain are not Kiln's: a handler left there " +
            "roots the mod's collectible load context.");

        /// <summary>KILN104: a mod object stored where nothing will remove it (warning).</summary>
        public static readonly DiagnosticDescriptor ProcessWideCache = Rule(
            "KILN104", "Mod object stored in process-wide state",
            "{0}",
            Reload, DiagnosticSeverity.Warning,
            "A static member of another assembly, a GCHandle or a process-wide registry outlives the " +
            "mod. Whatever the mod puts there (its objects, its types, delegates to its code) keeps its " +
            "load context alive after unload, so hot reload leaks a copy of the mod each time " +
            "('reload-test' reports it).");

        /// <summary>KILN105: a blocking wait on the game thread (warning).</summary>
        public static readonly DiagnosticDescriptor BlockingCall = Rule(
            "KILN105", "Blocking call on the game thread",
            "'{0}' blocks {1}: the game stops stepping until it returns, and waiting for work that needs " +
            "the tick thread (an await continuation, Scheduler.Post, a service task) deadlocks the server; " +
            "use await",
            Threading, DiagnosticSeverity.Warning,
            "Tick handlers, event handlers, Scheduler.Post work, OnLoad/OnUnload and [KilnTest] methods run " +
            "on the game's tick thread (Kiln's UI and client callbacks on the game's other threads). A " +
            "blocking wait there freezes the server, and a test that blocks cannot be timed out.");

        /// <summary>KILN106: a thread, timer or subscription with no release reference (warning).</summary>
        public static readonly DiagnosticDescriptor Unreleased = Rule(
            "KILN106", "Thread, timer or subscription is never released",
            "{0} is not released: Kiln does not stop threads, timers, watchers, sockets or external " +
            "subscriptions a mod creates itself; dispose/stop it in OnUnload",
            Reload, DiagnosticSeverity.Warning,
            "docs/kiln/modding/lifecycle.md: what a mod must release itself are threads, timers, sockets, " +
            "files and static references held by other code. A running timer or thread keeps calling the " +
            "unloaded mod's code and keeps its load context alive.");

        /// <summary>KILN107: an advanced Kiln API used by a mod that has not opted in (error).</summary>
        public static readonly DiagnosticDescriptor AdvancedApi = Rule(
            "KILN107", "Advanced API without KilnAdvanced",
            "'{0}' is an advanced API (hooks, symbols, raw memory): Kiln refuses it unless the mod opts in; " +
            "set <KilnAdvanced>true</KilnAdvanced> (or \"advanced\": true in kiln.mod.json)",
            Manifest, DiagnosticSeverity.Error,
            "kiln.hooks checks the calling mod's manifest and throws InvalidOperationException ('mod ... is " +
            "not advanced') when it does not declare \"advanced\": true.");

        /// <summary>KILN108: a Kiln service used but not named by the KilnServices property (warning).</summary>
        public static readonly DiagnosticDescriptor MissingService = Rule(
            "KILN108", "Kiln service not listed in KilnServices",
            "'{0}' comes from Kiln.{1}, but <KilnServices> does not list {1}; add it to KilnServices in " +
            "the project file",
            Manifest, DiagnosticSeverity.Warning,
            "KilnServices is how a Kiln.Sdk mod declares the Kiln services it uses: the SDK references " +
            "exactly those assemblies (compile only, never shipped) in package builds. A service that " +
            "reaches the build some other way works here and breaks the mod's build from the NuGet feed.");

        /// <summary>KILN110: a block's name breaks a rule (error); tagged <c>CompilationEnd</c>.</summary>
        public static readonly DiagnosticDescriptor BlockName = Rule(
            "KILN110", "Bad or duplicate block name",
            "{0}",
            Blocks, DiagnosticSeverity.Error,
            "A block's ids come from its name, so a name takes letters, digits, '-', '_' and '.', and " +
            "one mod defines it once. A wrong name throws BlockError when the mod loads.",
            "CompilationEnd");

        /// <summary>KILN111: a reference that is no block (warning); tagged <c>CompilationEnd</c>.</summary>
        public static readonly DiagnosticDescriptor BlockReference = Rule(
            "KILN111", "A name that is no block",
            "{0}",
            Blocks, DiagnosticSeverity.Warning,
            "A field that takes a block takes its name. The name is not one this mod defines in code or " +
            "in blocks/*.json, or it is another kind of block. It would throw BlockError when the mod " +
            "loads. Another mod's block is \"other-mod:name\".",
            "CompilationEnd");

        /// <summary>KILN112: <c>clients</c> is lower than the files (error); tagged <c>CompilationEnd</c>.</summary>
        public static readonly DiagnosticDescriptor BlockClients = Rule(
            "KILN112", "clients is too low for what the mod defines",
            "{0}",
            Blocks, DiagnosticSeverity.Error,
            "Leave KilnClients out and the build works it out from the blocks. A new item, spell or " +
            "status needs Kiln on every client (\"kiln\"); a block that names the mod's own files needs " +
            "the mod itself (\"mod\"). Kiln refuses the block when the mod loads.",
            "CompilationEnd");
    }
}
