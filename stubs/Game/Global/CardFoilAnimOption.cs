// Stand-in for the game's CardFoilAnimOption (only what the mods use).
public enum CardFoilAnimOption {  }
