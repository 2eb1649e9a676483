/*
 * Describes one static image entry read from JSON. It has the same size, hash, opacity and at
 * fields as an animation, but names a single file instead of a directory of frames.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace D2.Data.Gfx;

/// <summary>Catalog of a single static image.</summary>
public sealed record GfxImage
{
	/// <summary>
	/// Deserialization throws when name or file is absent, because both are required members.
	/// </summary>
	[JsonPropertyName("name")]
	public required string Name { get; init; }

	[JsonPropertyName("file")]
	public required string File { get; init; }

	[JsonPropertyName("w")]
	public int W { get; init; }

	[JsonPropertyName("h")]
	public int H { get; init; }

	[JsonPropertyName("sha256")]
	public string Sha256 { get; init; } = "";

	/// <summary>
	/// Opacity stays 255 and at stays empty when the JSON omits them.
	/// </summary>
	[JsonPropertyName("opacity")]
	public int Opacity { get; init; } = 255;

	[JsonPropertyName("at")]
	public IReadOnlyList<int> At { get; init; } = Array.Empty<int>();
}
