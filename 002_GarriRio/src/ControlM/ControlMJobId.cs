/*
 * Holds a Control-M job id as a server and order id pair, written and read back in the
 * server:orderId form.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarriRio.Configuration;
using Microsoft.Extensions.Options;

namespace GarriRio.ControlM;

/// <summary>A Control-M job id: the server and the order id, written as server:orderId.</summary>
public readonly record struct ControlMJobId(string Server, string OrderId)
{
    public override string ToString() => $"{Server}:{OrderId}";

    public static bool TryParse(string? raw, out ControlMJobId id)
    {
        id = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        int split = raw.LastIndexOf(':');
        // No colon (-1), a leading colon or a trailing one fails, so both parts are non-empty;
        // splitting at the last colon turns "a:b:7" into server "a:b" and order "7".
        if (split <= 0 || split == raw.Length - 1)
        {
            return false;
        }

        id = new ControlMJobId(raw[..split], raw[(split + 1)..]);
        return true;
    }
}
