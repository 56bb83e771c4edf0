/*
 * Detects whether a seeded definition's tree or languages changed, by comparing the fingerprint
 * the tracker stored for it with one recomputed now. ComputeFingerprint produces the string that
 * gets compared.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Definition-fingerprint drift: detects whether a definition changed since it was seeded. The
/// fingerprint is <c>SeedTreeFingerprint.Compute(tree, Master, Additional)</c>, compared ordinally.
/// </summary>
internal sealed class DefinitionFingerprints
{
    private readonly ISeedTracker _seedTracker;

    public DefinitionFingerprints(ISeedTracker seedTracker)
    {
        _seedTracker = seedTracker;
    }

    /// <summary>Computes the fingerprint input recorded for (and compared against) a definition.</summary>
    internal static string ComputeFingerprint(SeedTree tree, SeedLanguages languages)
    {
        return SeedTreeFingerprint.Compute(tree, languages.Master, languages.Additional);
    }

    /// <summary>
    /// The definition's stored fingerprint differs from the one computed from <paramref name="tree"/> and
    /// <paramref name="languages"/> — but only once a fingerprint was stored.
    /// </summary>
    internal async Task<bool> HasDefinitionChangedAsync(
        string definitionId, SeedTree tree, SeedLanguages languages, CancellationToken ct)
    {
        var seededFingerprint = await _seedTracker.GetDefinitionFingerprintAsync(definitionId, ct)
            .ConfigureAwait(false);
        // A definition with no stored fingerprint reports false, so one never fingerprinted does
        // not count as changed; otherwise any difference counts, including letter case, because
        // the comparison is ordinal.
        return seededFingerprint is not null
               && !string.Equals(seededFingerprint, ComputeFingerprint(tree, languages), StringComparison.Ordinal);
    }
}
