/*
 * Groups the image and animation entries of one archive as read from JSON. Both lists default to
 * empty arrays, and Name is derived from Archive and is not written back out.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace D2.Data.Gfx;

/// <summary>Per-archive catalog: all images and animations from one archive.</summary>
public sealed record GfxArchive
{
	/// <summary>
	/// Name strips the directory and last extension from this value, so "gfx/ui.pak" yields "ui".
	/// </summary>
	[JsonPropertyName("archive")]
	public required string Archive { get; init; }

	[JsonPropertyName("images")]
	public IReadOnlyList<GfxImage> Images { get; init; } = Array.Empty<GfxImage>();

	[JsonPropertyName("anims")]
	public IReadOnlyList<GfxAnim> Anims { get; init; } = Array.Empty<GfxAnim>();

	/// <summary>Archive basename without extension.</summary>
	[JsonIgnore]
	public string Name => Path.GetFileNameWithoutExtension(Archive);
}
