/*
 * Exception type for Control-M authentication failures that carries only a message.
 */
namespace GarriRio.ControlM;

public sealed class ControlMAuthException : Exception
{
    public ControlMAuthException(string message) : base(message)
    {
    }
}
