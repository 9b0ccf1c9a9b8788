using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Kiln.Analyzers;

/// <summary>A method's thread context, with a description of where it comes from.</summary>
readonly struct ThreadContext(ThreadKind kind, string where)
{
    public ThreadKind Kind { get; } = kind;

    public string Where { get; } = where;

    /// <summary>
    /// Both sentinels carry an empty Where, so callers should not rely on it for a description.
    /// </summary>
    public static readonly ThreadContext Unknown = new(ThreadKind.Unknown, "");
    public static readonly ThreadContext Continue = new(ThreadKind.Continue, "");
}

/// <summary>Where code runs: <see cref="Continue"/> is where its enclosing code runs, <see cref="Off"/> a thread the game
/// does not own.</summary>
enum ThreadKind
{
    Unknown,
    Continue,
    Tick,
    Game,
    Main,
    Off,
}
