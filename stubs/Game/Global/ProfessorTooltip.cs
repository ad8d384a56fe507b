// Stand-in for the game's ProfessorTooltip (only what the mods use).
public class ProfessorTooltip : HUBGroupController
{
}
