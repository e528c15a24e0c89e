namespace LorneRa.Core.Services.Diagnostics;

internal static class DiagnosticsEndpoint
{
    /// <summary>
    /// The absolute URL in the environment variable, else the default (the real service).
    /// </summary>
    public static Uri FromEnvironment(string variableName, string defaultUrl)
    {
        var value = Environment.GetEnvironmentVariable(variableName);
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            ? uri
            : new Uri(defaultUrl);
    }
}
