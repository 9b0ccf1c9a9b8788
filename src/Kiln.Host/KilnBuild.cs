using System.Reflection;
using System.Text.RegularExpressions;

namespace Kiln.Host;

/// <summary>
/// The Kiln build a mod was built against: its release version (the 
/// label the launcher shows) and its exact commit time.
/// 
/// The metadata keys are fixed contracts baked into every mod DLL.
/// </summary>
internal sealed record KilnBuild(string Version, string Created) {
    /// <summary>
    /// AssemblyMetadata keys the SDK build stamps every mod with.
    /// </summary>
    public const string VersionKey = "Kiln.Build";

    /// <summary>
    /// The commit time must be an exact UTC stamp of the form 2026-07-24T09:30:00Z; anything else
    /// is dropped rather than compared.
    /// </summary>
    public const string CreatedKey = "Kiln.BuildCreated";

    private static readonly Regex Time = new(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The build a launcher has, or null if it was built before 
    /// version stamping.
    /// </summary>
    public static KilnBuild? From(string? version, string? created) {
        // A missing, empty or blank version means the assembly predates stamping, so no build is
        // reported at all.
        if (string.IsNullOrWhiteSpace(version)) {
            return null;
        }
        version = version.Trim();
        // Only the part before '+' must be a valid semantic version; build metadata after it is
        // kept in Version but never validated here.
        if (!SemVersion.TryParse(version.Split('+')[0], out _)) {
            return null;
        }

        // A malformed or missing time does not reject the build; it only leaves Created null,
        // which shifts IsNewerThan to the date suffix.
        var time = created != null && Time.IsMatch(created.Trim()) ? created.Trim() : null;
        return new KilnBuild(version, time);
    }

    public override string ToString()
        => this.Version;

    /// <summary>
    /// The build baked into an assembly, or null when it carries none.
    /// </summary>
    public static KilnBuild? Of(Assembly assembly) {
        string? version = null;
        string? created = null;
        foreach (var m in assembly.GetCustomAttributes<AssemblyMetadataAttribute>()) {
            if (m.Key == VersionKey) {
                version = m.Value;
            } else if (m.Key == CreatedKey) {
                created = m.Value;
            }
        }
        // If either key appears more than once, the last attribute read wins.
        return From(version, created);
    }

    /// <summary>
    /// Whether this build is newer than another. Of two development 
    /// builds of one release, the later commit wins.
    /// </summary>
    public bool IsNewerThan(KilnBuild other) {
        var (v, a) = Split(this.Version);
        var (w, b) = Split(other.Version);
        // Release versions decide first; commit times and date suffixes only break a tie between
        // builds of one release.
        var order = v.ComparePrecedenceTo(w);
        // Both commit times must be known; if either is null, an eight-digit date suffix on both
        // is the fallback, otherwise neither is newer.
        return order != 0
            ? order > 0
            : this.Created != null && other.Created != null
                ? string.CompareOrdinal(this.Created, other.Created) > 0
                : a.Length == 8 && b.Length == 8 && string.CompareOrdinal(a, b) > 0;
    }

    // "0.1.0+20260724" -> (0.1.0, 20260724).
    // Only an eight-digit YYYYMMDD counts: a date, not a hash.
    private static (SemVersion, string) Split(string text) {
        var i = text.IndexOf('+');
        // Only the first dot-separated piece after '+' is checked, so "0.1.0+20260724.abc" yields
        // "20260724" while "0.1.0+abc1234" yields "".
        return (SemVersion.Parse(i < 0 ? text : text[..i]), i < 0 ? "" : text[(i + 1)..].Split('.')[0] is var s && s.Length == 8 && s.All(char.IsAsciiDigit) ? s : "");
    }
}
