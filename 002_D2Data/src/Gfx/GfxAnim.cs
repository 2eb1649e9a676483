/*
 * Describes one animation strip read from JSON with System.Text.Json. Each property maps to a
 * short lowercase key, and keys missing from the input leave the initializer defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Gfx;

/// <summary>Catalog of a multi-frame animation strip.</summary>
public sealed record GfxAnim
{
	/// <summary>
	/// Name and dir are required members, so deserializing an entry that lacks either key throws
	/// instead of producing a partial record.
	/// </summary>
	[JsonPropertyName("name")]
	public required string Name { get; init; }

	[JsonPropertyName("dir")]
	public required string Dir { get; init; }

	[JsonPropertyName("w")]
	public int W { get; init; }

	[JsonPropertyName("h")]
	public int H { get; init; }

	/// <summary>
	/// An entry without a frames key gets an empty list, not null, so callers see zero frames.
	/// </summary>
	[JsonPropertyName("frames")]
	public IReadOnlyList<string> Frames { get; init; } = Array.Empty<string>();

	/// <summary>
	/// The default keeps its leading dot, so it can be appended directly to a frame name.
	/// </summary>
	[JsonPropertyName("ext")]
	public string Ext { get; init; } = ".webp";

	[JsonPropertyName("sha256")]
	public string Sha256 { get; init; } = "";

	[JsonPropertyName("opacity")]
	public int Opacity { get; init; } = 255;

	[JsonPropertyName("at")]
	public IReadOnlyList<int> At { get; init; } = Array.Empty<int>();
}
