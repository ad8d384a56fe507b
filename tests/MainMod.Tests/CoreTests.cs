using System.Linq;
using Xunit;

public class CoreTests : MainModTest
{
    [Fact] // M1: started from its MelonInfo, every Install resolves its patches, and it says it is loaded.
    public void ModStartsInstallsEveryHookAndSaysLoaded()
    {
        Assert.Contains("speak: PokemonTCGLiveAccessibility loaded", ModHarness.SpokenLog.Select(l => l.Substring(8)));
        // What OnInitializeMelon logged: up to the last Install (BattleSettingsScreen).
        var log = ModHarness.LogText;
        log = log.Substring(0, log.IndexOf("BattleSettingsScreen installed"));
        Assert.Contains("SimpleMessageScreen installed", log);
        Assert.DoesNotContain("could not resolve", log, System.StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("not found", log, System.StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Exception", log);
    }
}
