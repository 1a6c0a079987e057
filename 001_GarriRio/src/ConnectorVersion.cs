using System;
using System.Reflection;

namespace GarriRio;

/// <summary>
/// The build's version, shown in the console output and the service startup line.
///
/// Source of truth is the assembly's <see cref="AssemblyInformationalVersionAttribute"/>,
/// with any <c>+metadata</c> suffix dropped. Without that attribute it falls back to the
/// assembly version, then to the literal "unknown".
/// </summary>
public static class ConnectorVersion
{
    public static string Current { get; } = Resolve();

    private static string Resolve()
    {
        Assembly asm = typeof(ConnectorVersion).Assembly;
        string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            int plus = info.IndexOf('+');
            // A "1.4.2+abc123" value becomes "1.4.2"; without a '+' the whole string is kept.
            return plus >= 0 ? info[..plus] : info;
        }
        return asm.GetName().Version?.ToString() ?? "unknown";
    }
}
