/*
 * Sets and queries the deployment environment name stored on a WatchdocContext.
 * InitializeEnvironment reads WD_ENVIRONMENT and passes it through TrySetEnvironmentValue, which
 * accepts only Staging, Production or Development; the Is* checks then compare that stored name
 * case-insensitively.
 */
#nullable disable

using System;

namespace Renvolia.Watchdoc.SpoolMonitor;

public static class WatchdocContextEnvironmentExtensions
{
    private const string WATCHDOC_ENVIRONMENT_VARIABLE = "WD_ENVIRONMENT";

    /// <summary>
    /// Two null names compare equal here, so a null environmentName matches only a context whose
    /// EnvironmentName is null.
    /// </summary>
    public static bool IsEnvironment(this WatchdocContext context, string environmentName)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        return string.Equals(context.EnvironmentName, environmentName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDevelopment(this WatchdocContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        return context.IsEnvironment("Development");
    }

    public static bool IsProduction(this WatchdocContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        return context.IsEnvironment("Production");
    }

    public static bool IsStaging(this WatchdocContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        return context.IsEnvironment("Staging");
    }

    public static void InitializeEnvironment(this WatchdocContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // An unset variable yields null and an unknown value such as "Test" is rejected, so both
        // cases leave the context set to Production.
        string defaultEnvironment = "Production";
        string environmentValue = Environment.GetEnvironmentVariable(WATCHDOC_ENVIRONMENT_VARIABLE);
        if (!context.TrySetEnvironmentValue(environmentValue))
        {
            context.TrySetEnvironmentValue(defaultEnvironment);
        }
    }

    /// <summary>
    /// Context is not null-checked here. A match stores value with its original casing, e.g.
    /// "staging", which the case-insensitive IsEnvironment still treats as Staging; null or any
    /// other value returns false and leaves EnvironmentName unchanged.
    /// </summary>
    public static bool TrySetEnvironmentValue(this WatchdocContext context, string value)
    {
        if (string.Equals(value, "Staging", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Production", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Development", StringComparison.OrdinalIgnoreCase))
        {
            context.EnvironmentName = value;
            return true;
        }
        return false;
    }

}
