/*
 * Resolves three open generic method definitions on IContentRepository once, in static
 * initializers, telling overloads apart by parameter count and, for the two-parameter ones, by a
 * CultureInfo second parameter. First throws when nothing matches, which surfaces as a type
 * initialization failure the first time the class is used.
 */
using System.Reflection;
using EPiServer;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>Cached generic methods on <c>IContentRepository</c>, fetched once per process.</summary>
internal static class ContentRepositoryMethods
{
    /// <summary>
    /// The generic <c>GetDefault&lt;T&gt;</c> overload taking one parameter. The two-parameter
    /// <c>GetDefault&lt;T&gt;</c> and <c>CreateLanguageBranch&lt;T&gt;</c> overloads are picked by a
    /// <c>CultureInfo</c> second parameter.
    /// </summary>
    internal static readonly MethodInfo GetDefaultOneParam = typeof(IContentRepository)
        .GetMethods()
        .First(m => m.Name == "GetDefault"
                    && m.IsGenericMethodDefinition
                    && m.GetParameters() is { Length: 1 });

    internal static readonly MethodInfo GetDefaultTwoParam = typeof(IContentRepository)
        .GetMethods()
        .First(m =>
        {
            if (m.Name != "GetDefault" || !m.IsGenericMethodDefinition)
            {
                return false;
            }
            var parms = m.GetParameters();
            // The CultureInfo test rules out any other generic two-parameter GetDefault whose
            // second parameter has a different type.
            return parms is { Length: 2 } && parms[1].ParameterType == typeof(System.Globalization.CultureInfo);
        });

    internal static readonly MethodInfo CreateLanguageBranch = typeof(IContentRepository)
        .GetMethods()
        .First(m =>
        {
            if (m.Name != "CreateLanguageBranch" || !m.IsGenericMethodDefinition)
            {
                return false;
            }
            var parms = m.GetParameters();
            // Same test as for GetDefault: only a generic CreateLanguageBranch with exactly two
            // parameters, the second a CultureInfo, matches.
            return parms is { Length: 2 } && parms[1].ParameterType == typeof(System.Globalization.CultureInfo);
        });
}
