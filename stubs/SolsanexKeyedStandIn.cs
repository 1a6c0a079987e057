namespace GarriRio.Stubs;

// Placeholder: to be written.
public static class SolsanexKeyedStandIn
{
    public static WebApplication Create(string url) => StandIn.NewApp(url);
}
