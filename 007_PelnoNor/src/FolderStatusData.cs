/*
 * Carries four 64-bit counters: the size and the counts of virtual files, cabinets and folders,
 * each starting at zero.
 */
namespace PelnoNor;

public class FolderStatusData
{
    public long VirtualFileSize { get; set; } = 0;
    public long VirtualFileCount { get; set; } = 0;
    public long VirtualCabinetCount { get; set; } = 0;
    public long VirtualFolderCount { get; set; } = 0;
}
