// Stand-in for the game's FTUEDragDamage (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUEDragDamage
    {
    }
}
