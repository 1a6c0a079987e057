/*
 * Immutable records report whether a Grafana call succeeded, with detail text and optional payload
 * fields that default to null.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace GarriRio.Grafana;

public sealed record GrafanaCallResult(
    bool Success,
    string Detail,
    int? Status = null,
    JsonElement? Body = null);

public sealed record GrafanaImageResult(
    bool Success,
    string Detail,
    byte[]? Bytes = null,
    string? ContentType = null);
