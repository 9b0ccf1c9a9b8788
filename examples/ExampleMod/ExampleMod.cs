using Kiln;
using Kiln.Game;
using Kiln.GameIds;

/// <summary>Makes the sword hit harder, and heals a player who rests.</summary>
public sealed class ExampleMod : Mod
{
    public override void OnLoad() => Content.Items.Get("sword").Set(GameFields.Items.Stats.Damage, 12f);

    public void Rest(Player player) => player.Heal(5);
}
