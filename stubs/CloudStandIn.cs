namespace GarriRio.Stubs;

// Placeholder: to be written.
public static class CloudStandIn
{
    public static WebApplication Create(string url) => StandIn.NewApp(url);
}
