/*
 * Holds one process row for a list. Its setters raise no change notifications, so after changing
 * values the owner calls Refresh, which signals that every property changed.
 */
using System.ComponentModel;

namespace MemoryForgeUltimate.Models;

public sealed class ProcessRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string User { get; init; } = "";
    public string Priority { get; set; } = "";
    public string Status { get; set; } = "Running";

    public long MemoryMb { get; set; }
    public double CpuPercent { get; set; }
    public int Threads { get; set; }

    public void Refresh() => PropertyChanged?.Invoke(this, new(null));
}
