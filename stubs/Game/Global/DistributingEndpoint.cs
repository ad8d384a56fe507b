// Stand-in for the game's DistributingEndpoint (only what the mods use).
public class DistributingEndpoint
{
    public string EndpointID;
}
