namespace GarriRio.Skybot;

/// <summary>Result of a Skybot action.</summary>
public sealed record SkybotActionResult(bool Success, string Detail, string? NewRun = null);

/// <summary>Result of a Skybot connection test.</summary>
public sealed record SkybotTestResult(bool Success, string Detail, string? Version);

/// <summary>Result of reading a Skybot log.</summary>
public sealed record SkybotLogResult(bool Success, string Text, string Detail, long TotalBytes = 0,
    bool Truncated = false);
