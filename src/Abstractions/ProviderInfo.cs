/*
 * How the text and image providers describe themselves on the dashboard, and the interface a
 * provider implements to give that description.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// How a provider names itself on the dashboard.
public sealed record ProviderInfo(string Name, string? Detail = null, bool IsAi = false);

/// The text and image providers a status reports.
public sealed record SeederProviders(ProviderInfo Text, ProviderInfo Images);

public interface IDescribesProvider
{
    ProviderInfo Describe();
}
