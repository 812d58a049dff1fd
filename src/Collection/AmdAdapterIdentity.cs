/*
 * Plain data records that identify an AMD GPU and an adapter's bus location.
 */
namespace GarnoRel.Recorder.Collection;

internal sealed record AmdGpuIdentity(string Hardware, string Name, int AdapterIndex, string Pnp);

internal sealed record AmdAdapter(int Index, string Name, string Pnp, int Bus, int Device, int Function);
