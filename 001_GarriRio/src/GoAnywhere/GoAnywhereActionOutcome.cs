using System.Net.Http.Headers;
using System.Text.Json;

namespace GarriRio.GoAnywhere;

/// <summary>
/// The ways a GoAnywhere action can fail without it ever reaching the server, kept
/// distinct because the operator's answer is different: a timeout wants another look, a
/// refused connection does not (the same distinction Control-M's Confirmed /
/// NotConfirmed / Rejected makes).
/// </summary>
public enum GoAnywhereActionOutcome
{
    /// <summary>
    /// The request reached GoAnywhere and it did not refuse.
    /// <para>
    /// This only proves the request was not refused. It does not prove anything moved;
    /// the verb's verdict is read from the run afterwards.
    /// </para>
    /// </summary>
    Confirmed,

    /// <summary>
    /// The request went through but is not confirmed: a transport failure (timeout, DNS,
    /// TLS, refused connection) or an unparseable response. The server may or may not have
    /// actioned it, so the connector says that directly rather than reporting a failure.
    /// </summary>
    NotConfirmed,

    /// <summary>
    /// The server answered with a refusal. The action did not happen, and the reason is
    /// shown to the operator verbatim.
    /// </summary>
    Rejected
}
