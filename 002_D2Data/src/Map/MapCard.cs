using D2.Data.Menu;

namespace D2.Data.Map;

/// <summary>A map square's card: the screen it opens, the id of the object it shows and the logic
/// that fills it.</summary>
public sealed record MapCard(string Screen, string ObjectId, IScreenLogic Logic);
