// Stand-in for Kiln.Game, the game's bound types: one type with a field and a method, and one enum, which the
// embedded layout table Kiln.Game.layouts lists as the game's build lists its own.

namespace Kiln.Game;

public sealed class Player
{
    public int Health;

    public void Heal(int amount) => Health += amount;
}

public enum DamageKind
{
    Blunt,
    Fire,
}
