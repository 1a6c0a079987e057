namespace GarriRio.Stubs;

// Placeholder: to be written.
public static class SolsanexStandIn
{
    public static WebApplication Create(string url) => StandIn.NewApp(url);
}
