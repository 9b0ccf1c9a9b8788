// Stand-in for the Kiln mod API that the Kiln runtime inside the game provides. It holds only the types and members
// that the analyzers look for by name, that the generated field paths name and that the examples call; the game and
// its runtime are not here, so the bodies do the plainest thing: work runs at once, content values live in memory.

using System.Runtime.CompilerServices;

namespace Kiln;

/// <summary>A mod: the runtime calls OnLoad and OnUnload on the tick thread.</summary>
public abstract class Mod
{
    public ModContext Context { get; } = new();

    public virtual void OnLoad() { }

    public virtual void OnUnload() { }
}

public sealed class ModContext
{
    public Scheduler Scheduler { get; } = new();
}

public sealed class Scheduler
{
    /// <summary>Runs the work on the tick thread.</summary>
    public void Post(Action work) => work();

    /// <summary>Continues on the tick thread, at the next tick.</summary>
    public NextTickAwaitable NextTick() => default;

    public readonly struct NextTickAwaitable : INotifyCompletion
    {
        public NextTickAwaitable GetAwaiter() => this;

        public bool IsCompleted => true;

        public void OnCompleted(Action continuation) => continuation();

        public void GetResult() { }
    }
}

public static class Events
{
    /// <summary>Calls the handler, on the tick thread, each time the named event happens.</summary>
    public static void On(string name, Action handler) { }
}

/// <summary>Marks an event-bus handler; it runs on the tick thread.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class SubscribeAttribute : Attribute { }

/// <summary>Marks an API that throws unless it is called on the tick thread.</summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class TickThreadOnlyAttribute : Attribute { }

/// <summary>Marks an API a mod may use only when it declares itself advanced.</summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class AdvancedApiAttribute : Attribute { }

public static class Chat
{
    public static void Broadcast(string text) => Console.WriteLine(text);
}

public static class Symbols
{
    /// <summary>The address of a game symbol; none are known here.</summary>
    public static nuint Find(string name) => 0;
}

public readonly record struct WorldPosition(double X, double Y, double Z);

public sealed class SpawnOptions { }

public static class Spawn
{
    static int _spawned;

    /// <summary>Spawns an entity; the task is already completed when it returns.</summary>
    public static Task<int> Entity(string name, WorldPosition at, float yaw = 0, SpawnOptions? options = null)
        => Task.FromResult(Interlocked.Increment(ref _spawned));
}

/// <summary>A typed field of a content section, as the generated GameFields name it.</summary>
public readonly record struct Field<T>(string Section, string Path)
{
    public override string ToString() => Path;
}

/// <summary>A field a mod may read but not write: an identity field or a name.</summary>
public readonly record struct ReadOnlyField<T>(string Section, string Path)
{
    public override string ToString() => Path;
}

public static class FieldPath
{
    /// <summary>The path of a list's element; a list of fixed length has only that many.</summary>
    public static string Element(string path, int index, int count) =>
        count > 0 && (index < 0 || index >= count)
            ? throw new ArgumentOutOfRangeException(nameof(index), $"{path} has {count} entries")
            : $"{path}[{index}]";
}

/// <summary>The game's content, a registry a section.</summary>
public static class Content
{
    public static ContentRegistry Items { get; } = new("items");
}

public sealed class ContentRegistry(string section)
{
    readonly Dictionary<string, ContentEntry> _entries = [];

    public ContentEntry Get(string id) => _entries.TryGetValue(id, out var entry) ? entry : _entries[id] = new();

    /// <summary>A field of every entry of this registry.</summary>
    public Field<System.Text.Json.Nodes.JsonNode?> Field(string path) => new(section, path);
}

/// <summary>One content entry's fields by path; the game's own values are not here, so each starts unset.</summary>
public sealed class ContentEntry
{
    readonly Dictionary<string, object?> _values = [];

    public object? Get(string path) => _values.GetValueOrDefault(path);

    public double GetNumber(string path) => Convert.ToDouble(Get(path) ?? 0.0);

    public string? GetRef(string path) => Get(path) as string;

    public object? Original(string path) => null;

    public void Reset(string path) => _values.Remove(path);

    public void Set(string path, int value) => _values[path] = value;

    public void Set(string path, double value) => _values[path] = value;

    public void Set(string path, string value) => _values[path] = value;

    public void Set<T>(Field<T> field, T value) => _values[field.Path] = value;

    public void SetRef(string path, string name, bool optional = false) => _values[path] = name;

    public void SetRefJson(string path, string json, bool optional = false) => _values[path] = json;
}

/// <summary>The levels a block needs on clients: 0 none, 1 Kiln, 2 the mod itself.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class BlockClientsAttribute(int level) : Attribute
{
    public int Level => level;
}

/// <summary>A block whose property is set to a value the pattern matches names the mod's own files.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ClientsModWhenAttribute(string pattern) : Attribute
{
    public string Pattern => pattern;
}

public abstract class Block { }

public sealed class ItemBlock : Block
{
    [ClientsModWhen(@"\.png$")]
    public string? Icon { get; set; }

    public StatusRef? OnUse { get; set; }
}

[BlockClients(1)]
public sealed class StatusBlock : Block
{
    public ItemRef? Cure { get; set; }
}

/// <summary>An item block by its name.</summary>
public readonly record struct ItemRef(string Name)
{
    public static implicit operator ItemRef(string name) => new(name);
}

/// <summary>A status block by its name.</summary>
public readonly record struct StatusRef(string Name)
{
    public static implicit operator StatusRef(string name) => new(name);
}

public static class Blocks
{
    /// <summary>Defines the mod's block under its name; the runtime loads it with the mod.</summary>
    public static T Define<T>(string name, T block) where T : Block => block;
}
