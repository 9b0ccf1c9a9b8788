using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Kiln.Host;

/// <summary>
/// Why a mod needs a newer Kiln runtime than the one installed: load
/// failures that name a missing Kiln member, type or assembly.
/// </summary>
internal static class NewerRuntime {
    private static readonly Regex Quoted = new(@"'([^']+)'", RegexOptions.CultureInvariant);

    /// <summary>
    /// What a load failure means when it is a newer runtime, or null
    /// when it is anything else.
    /// </summary>
    public static string MissingKilnMember(Exception e) {
        // The inner chain is followed at most eight levels deep, so a cyclic or very long chain
        // still ends.
        for (int depth = 0; e != null && depth < 8; e = e.InnerException, depth++) {
            switch (e) {
                case MissingMemberException m:
                    // The first quoted text in the message is taken as the signature; a message
                    // with no quotes gives null and the chain walk goes on.
                    string name = KilnName(Quoted.Match(m.Message) is { Success: true } quoted ? quoted.Groups[1].Value : null);
                    if (name != null) {
                        return name;
                    }
                    break;
                case TypeLoadException t:
                    // Both the type name and its source assembly must look like Kiln, so a missing
                    // Kiln-named type in another assembly is not blamed on the runtime.
                    if (IsKiln(t.TypeName) && FromKilnAssembly(t.Message)) {
                        return t.TypeName;
                    }
                    break;
                case FileNotFoundException f:
                    // The ordinal "Kiln." prefix keeps unrelated assemblies, and names differing
                    // only in case, from being reported.
                    if (AssemblyName(f.FileName) is { } assembly && assembly.StartsWith("Kiln.", StringComparison.Ordinal)) {
                        return assembly + ".dll";
                    }
                    break;
                // Loader exceptions are searched in order and the first Kiln hit wins; with none,
                // the walk moves on to the inner exception.
                case ReflectionTypeLoadException rtl:
                    foreach (var loader in rtl.LoaderExceptions) {
                        if (MissingKilnMember(loader) is { } found) {
                            return found;
                        }
                    }
                    break;
                // An aggregate is settled by its own inner exceptions, so its InnerException is
                // not followed afterwards.
                case AggregateException agg:
                    foreach (var inner in agg.InnerExceptions) {
                        if (MissingKilnMember(inner) is { } found) {
                            return found;
                        }
                    }
                    return null;
            }
        }
        return null;
    }

    public static string Explain(string mod, string member, string runtime, KilnBuild builtWith) {
        // The built-against version is only mentioned when known and different from the installed
        // runtime, so the message never repeats one version twice.
        var built = builtWith != null && builtWith.Version != runtime ? $"; it was built against {builtWith.Version}" : "";
        return $"{mod} needs a newer Kiln runtime (it uses {member}, which runtime {runtime} doesn't have{built}): update Kiln on the launcher's Runtime page";
    }

    /// <summary>
    /// The Kiln member, with whatever follows its name, out of a quoted
    /// signature.
    /// </summary>
    private static string KilnName(string text) {
        if (text == null) {
            return null;
        }
        var paren = text.IndexOf('(');
        // Only the text before '(' is searched for the last space, so spaces inside a parameter
        // list cannot move the cut; "Void Kiln.A.B(Int32)" yields "Kiln.A.B(Int32)".
        var head = paren < 0 ? text : text[..paren];
        var name = text[(head.LastIndexOf(' ') + 1)..];
        return IsKiln(name) ? name : null;
    }

    private static bool IsKiln(string name)
        => name != null && name.StartsWith("Kiln.", StringComparison.Ordinal);

    /// <summary>
    /// Whether the type was to come from a Kiln assembly, or the message
    /// names no assembly at all.
    /// </summary>
    private static bool FromKilnAssembly(string message)
        => message.Contains("from assembly 'Kiln.", StringComparison.Ordinal) || !message.Contains("from assembly '", StringComparison.Ordinal);

    private static string AssemblyName(string fileName) {
        if (string.IsNullOrEmpty(fileName)) {
            return null;
        }
        try {
            return new AssemblyName(fileName).Name;
        } catch (Exception e) when (e is ArgumentException or FileLoadException) {
            return Path.GetFileNameWithoutExtension(fileName);
        }
    }
}
