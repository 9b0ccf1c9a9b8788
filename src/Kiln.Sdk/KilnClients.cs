using Microsoft.Build.Framework;

namespace Kiln.Sdk;

/// <summary>
/// Works out what running a mod's data demands (DataClients.OfFolder) for a project that leaves KilnClients out, and
/// prints it.
/// </summary>
public sealed class KilnClients : Microsoft.Build.Utilities.Task {
    /// <summary>The mod's project folder, which holds its data.</summary>
    [Required]
    public string ProjectDirectory { get; set; } = "";

    /// <summary>The level: none, kiln or mod.</summary>
    [Output]
    public string Clients { get; private set; } = "";

    public override bool Execute() {
        // A file that cannot be read counts for nothing, but the build says so.
        Clients = DataClients.OfFolder(ProjectDirectory, message => Log.LogWarning(message)) ?? DataClients.None;
        Log.LogMessage(MessageImportance.High, $"Kiln clients: {Clients} (what the data in {ProjectDirectory} demands)");
        return true;
    }
}
