namespace GarriRio.Stubs;

// Placeholder: to be written.
public static class GoAnywhereStandIn
{
    public static WebApplication Create(string url) => StandIn.NewApp(url);
}
