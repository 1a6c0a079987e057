namespace GarriRio.Stubs;

// Placeholder: to be written.
public static class ControlMStandIn
{
    public static WebApplication Create(string url) => StandIn.NewApp(url);
}
