namespace D2.Data.Map;

/// <summary>Visual identity of a stack: who owns and leads it, the tile it is on.</summary>
public sealed record StackLook(
    string        Id, int X, int Y,
    string        Owner, string Subrace, string LeaderType,
    bool          LeaderAlive, bool AnyAlive,
    int           Facing,
    string        Inside,
    bool          Invisible,
    string        LeaderName = "");
