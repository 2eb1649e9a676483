/*
 * Names an archived image or animation with its frame count and size.
 */
namespace D2.Data.Gfx;

public readonly record struct ArtRef(string Archive, string Name, bool Anim, int Frames, int Width, int Height);
