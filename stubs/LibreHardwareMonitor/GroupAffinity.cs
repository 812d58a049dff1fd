// Stand-in for LibreHardwareMonitor.Hardware.GroupAffinity from the LibreHardwareMonitorLib package,
// which the registry does not serve: a processor group and a mask of logical processors in it.
namespace LibreHardwareMonitor.Hardware;

public readonly struct GroupAffinity
{
    public GroupAffinity(ushort group, ulong mask) { Group = group; Mask = mask; }

    public ushort Group { get; }

    public ulong Mask { get; }

    public static GroupAffinity Single(ushort group, int index) => new(group, 1UL << index);
}
