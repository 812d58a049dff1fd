/*
 * Reads build metadata attached to its own assembly and turns it into version strings and flags
 * for the running build variant. Derived labels and flags re-read the attributes on each access.
 */
using System.Reflection;

namespace GarnoRel.Recorder.Core;

public static class BuildInfo
{
    internal static string? OwnerProducerSha256 =>
        typeof(BuildInfo).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "OwnerProducerSha256")?.Value;
    /// <summary>
    /// Falls back to revision "1" when no "OwnerEvidenceRevision" metadata is present.
    /// </summary>
    internal static string OwnerEvidenceRevision => typeof(BuildInfo).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "OwnerEvidenceRevision")?.Value ?? "1";
    internal static bool IntegrationTest => typeof(BuildInfo).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>().Any(a => a.Key == "RecorderIntegrationTest" && a.Value == "1");
    /// <summary>
    /// Only the part of the version before any '+' build suffix is compared.
    /// </summary>
    internal static bool PublicBeta => Version.Split('+')[0] == "0.1.0-public-beta.7";
    /// <summary>
    /// The checks run in order: public beta first, then integration test, then missing owner hash,
    /// so a beta build with an owner hash still shows "Windows Beta". An owner hash with revision
    /// "3" gives "Owner Evidence TEST 3".
    /// </summary>
    internal static string TestLabel => PublicBeta ? "Windows Beta" : IntegrationTest ? "Integration TEST 1" :
        OwnerProducerSha256 is null ? "Explicit Record TEST 1" : $"Owner Evidence TEST {OwnerEvidenceRevision}";
    internal static bool OwnerGpuWindowRetention =>
        OwnerProducerSha256 is not null && OwnerEvidenceRevision is "3" or "4";
    internal static bool OwnerAdapterEvidence =>
        OwnerProducerSha256 is not null && OwnerEvidenceRevision == "4";
    /// <summary>
    /// First() throws if the assembly carries no informational version attribute.
    /// </summary>
    public static string Version => typeof(BuildInfo).Assembly
        .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
        .Cast<AssemblyInformationalVersionAttribute>()
        .First().InformationalVersion;
    /// <summary>
    /// Falls back to "uncommitted" when no "SourceCommit" metadata is present.
    /// </summary>
    public static string Commit => typeof(BuildInfo).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "SourceCommit")?.Value ?? "uncommitted";
}
