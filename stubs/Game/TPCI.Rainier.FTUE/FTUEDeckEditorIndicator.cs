// Stand-in for the game's FTUEDeckEditorIndicator (only what the mods use).


namespace TPCI.Rainier.FTUE
{
    public class FTUEDeckEditorIndicator
    {
    }
}
