/*
 * Reads the runtime's own Kiln build once, then loads each mod, prints its stamped build and a
 * warning if it is newer, and forces its types to resolve. Any exception marks the run failed,
 * which makes the exit code 1.
 */
using System.Reflection;
using Kiln.Host;

// Kiln.Host <mod.dll>...: checks each mod against this runtime's Kiln build, and says why one fails to load.
var runtime = KilnBuild.Of(typeof(KilnBuild).Assembly);
var failed = false;
foreach (var path in args) {
    var mod = Path.GetFileName(path);
    // Declared outside the try so the catch can still mention the build, or pass null when loading
    // failed before it was read.
    KilnBuild? build = null;
    try {
        var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
        build = KilnBuild.Of(assembly);
        Console.WriteLine(build == null ? $"{mod}: carries no Kiln build (runtime {runtime})" : $"{mod}: built against Kiln {build} (runtime {runtime})");
        if (build != null && build.IsNewerThan(runtime)) {
            Console.WriteLine($"{mod}: built against a newer Kiln than runtime {runtime}");
        }
        // Resolving every type makes a missing Kiln member or assembly throw here, inside the try,
        // rather than later.
        assembly.GetTypes();
    } catch (Exception e) {
        failed = true;
        Console.WriteLine(NewerRuntime.MissingKilnMember(e) is { } member ? NewerRuntime.Explain(mod, member, runtime.Version, build) : $"{mod}: {e.Message}");
    }
}
return failed ? 1 : 0;
