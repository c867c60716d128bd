/*
 * A flat message shape carrying position, yaw, health, match timing, outcome, an optional error
 * and optional wall snapshots.
 */
using System.Text.Json.Serialization;

namespace GunV1;

internal sealed class NetworkMessage
{
    public string? Type { get; set; }

    public double X { get; set; }

    public double Z { get; set; }

    public double Yaw { get; set; }

    public double Health { get; set; }

    public double Elapsed { get; set; }

    public double Arena { get; set; }

    public double CollapseIn { get; set; }

    public bool Alive { get; set; }

    public bool Won { get; set; }

    public string? Error { get; set; }

    public WallSnapshot[]? Walls { get; set; }
}

/// <summary>
/// Immutable wall record with the same X, Z and Yaw fields as BuildWall.
/// </summary>
internal sealed record WallSnapshot(double X, double Z, double Yaw);
