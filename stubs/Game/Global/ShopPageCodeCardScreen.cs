// Stand-in for the game's ShopPageCodeCardScreen (only what the mods use).
public class ShopPageCodeCardScreen : ShopPageSubScreen
{
}
