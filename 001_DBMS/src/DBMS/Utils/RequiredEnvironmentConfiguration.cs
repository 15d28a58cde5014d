namespace Utils;

public static class RequiredEnvironmentConfiguration
{
    public const string DevelopmentPostgresConnection =
        "Host=localhost;Database=catalogue;Username=postgres;Password=postgres";

    /// <summary>
    /// Connection string from the environment variable. Unset or blank: production refuses to start,
    /// elsewhere the local development catalogue is used.
    /// </summary>
    public static string RequirePostgresConnection(string variableName, bool isProduction)
    {
        var value = Environment.GetEnvironmentVariable(variableName);
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        if (isProduction)
            throw new InvalidOperationException($"Environment variable {variableName} is required in production.");

        return DevelopmentPostgresConnection;
    }
}
