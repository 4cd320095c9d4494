/*
 * Immutable record pairing a partition entry with its display text, proportion and fill brush.
 */
using Torvizo.Core.Disks;
using System.Windows.Media;

namespace Torvizo.App.ViewModels;

public sealed record DiskSegment(string Text, double Proportion, Brush Fill, PartitionEntry Partition);
