namespace D2.Data.Gfx;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Записанные варианты картинок пола: какой вариант маски или набережной игра выбрала в каждой
/// клетке. Без записи <see cref="GroundComposer"/> выбирает вариант хэшем клетки.
/// </summary>
/// <remarks>
/// The record is a companion file next to the map or save (<c>name.stage</c>): a little-endian
/// u32 board size, then u16 variant numbers, board × board cells row by row (y outer, x inner),
/// the same number of slots per cell. 0xFFFF marks a slot the game never drew. The slots follow
/// the order in which a cell picks its pictures (GroundComposer.DrawCell).
/// </remarks>
public sealed class GroundVariantDraws
{
    public const string Extension = ".stage";
    public const ushort None = 0xFFFF;

    private readonly ushort[] _stage;
    private readonly int _board;
    private readonly int _slots;

    private GroundVariantDraws(ushort[] stage, int board, int slots, string origin)
    {
        _stage = stage;
        _board = board;
        _slots = slots;
        Origin = origin;
    }

    /// <summary>Where the variants come from, for the log.</summary>
    public string Origin { get; }

    /// <summary>The recorded variant of pick <paramref name="slot"/> in cell (x, y); null if none.</summary>
    public int? At(int x, int y, int slot)
    {
        if (x < 0 || y < 0 || x >= _board || y >= _board || slot < 0 || slot >= _slots) return null;
        var v = _stage[(y * _board + x) * _slots + slot];
        return v == None ? null : v;
    }

    /// <summary>
    /// The record next to <paramref name="path"/>, or null when there is none. A file too short
    /// for its header is an error.
    /// </summary>
    public static (ushort[] Stage, int BoardSize)? ReadSaveState(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var file = Path.ChangeExtension(path, Extension);
        if (!File.Exists(file)) return null;
        var raw = File.ReadAllBytes(file);
        if (raw.Length < 4)
            throw new InvalidDataException($"{file}: нет размера доски");
        var board = BinaryPrimitives.ReadInt32LittleEndian(raw);
        var stage = new ushort[(raw.Length - 4) / 2];
        for (var i = 0; i < stage.Length; i++)
            stage[i] = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(4 + 2 * i));
        return (stage, board);
    }

    /// <summary>
    /// The draws of a record for a map of <paramref name="mapSize"/>; null without a record, or
    /// when the board does not cover the map or the data is not whole cells.
    /// </summary>
    public static GroundVariantDraws? ForSave(ushort[]? stage, int boardSize, int mapSize)
    {
        if (stage is null || boardSize <= 0 || boardSize < mapSize) return null;
        var cells = boardSize * boardSize;
        if (stage.Length == 0 || stage.Length % cells != 0) return null;
        var slots = stage.Length / cells;
        return new GroundVariantDraws(stage, boardSize, slots, $"запись {boardSize}x{boardSize}, {slots} на клетку");
    }
}
