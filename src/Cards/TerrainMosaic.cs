/*
 * Turns a card frame into terrain heights. TerrainPlan.For picks a tile zoom from the frame scale
 * and lists the distinct tiles under a sample grid spaced Cell pixels apart. Mosaic.Build takes
 * their PNG bytes in Tiles order, decodes each with Terrarium.TryDecode, repairs outliers, marks
 * out-of-range heights as NaN, pastes the tiles into one row-major height array and smooths it
 * twice. Mosaic.At then samples that array bilinearly for a frame pixel through the plan's texel
 * mapping, so a plan and its mosaic share one frame. An unusable frame, too wide a coverage or a
 * bad tile yields null, never a partial result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Ralvovia.Cards;

/// <summary>Решётка дорожки: какие тайлы рисунок перекроет и как уместится в <see cref="TerrainPlan.MaxTiles"/>.</summary>
public sealed class TerrainPlan {
    /// Предел зума тайлов рельефа.
    public const int MaxZoom = 13;
    /// Предел различных тайлов на карточку; больше — план не строится.
    public const int MaxTiles = 16;
    /// Шаг решётки в пикселях.
    public const int Cell = 3;

    public CardMap.Frame Frame { get; }
    public int Width { get; }
    public int Height { get; }
    public int Zoom { get; }
    public IReadOnlyList<Tile> Tiles => _tiles;
    /// <summary>
    /// Width / Cell + 2 points spaced Cell apart reach past the far edge: Width 300 gives 102
    /// columns, the last one at pixel 303.
    /// </summary>
    public int GridColumns => Width / Cell + 2;
    public int GridRows => Height / Cell + 2;

    /// <summary>
    /// Tile coordinates of the mosaic's top-left tile before X wraps, so X0 may be negative or lie
    /// beyond the world; Columns × Rows is the length of Slots.
    /// </summary>
    internal readonly long X0, Y0;
    internal readonly int Columns, Rows;
    /// Для каждой клетки «столбец × строка» — индекс тайла в <see cref="Tiles"/>.
    internal readonly int[] Slots;
    readonly Tile[] _tiles;

    TerrainPlan(CardMap.Frame frame, int width, int height, int zoom, long x0, long y0, int columns, int rows, int[] slots, Tile[] tiles)
        => (Frame, Width, Height, Zoom, X0, Y0, Columns, Rows, Slots, _tiles) = (frame, width, height, zoom, x0, y0, columns, rows, slots, tiles);

    /// Координата пикселя в текселях карты на зуме плана.
    internal double TexelX(double px) => (px - Frame.OffsetX) / Frame.Scale * (Terrarium.Size * (1L << Zoom)) - 0.5;
    /// <summary>
    /// Pixel minus offset, divided by Scale, is the Mercator fraction of the world; multiplied by
    /// 256·2^Zoom it becomes texels, and the 0.5 shift puts the centre of texel i on integer i, as
    /// the bilinear sampling in Mosaic.At expects.
    /// </summary>
    internal double TexelY(double py) => (py - Frame.OffsetY) / Frame.Scale * (Terrarium.Size * (1L << Zoom)) - 0.5;

    /// <summary>Зум — на ступень грубее масштаба кадра. <c>null</c> — масштаб меньше тайла,
    /// координаты не конечны или тайлов больше предела.</summary>
    public static TerrainPlan For(CardMap.Frame frame, int width, int height) {
        // The negated comparison also rejects a NaN Scale; a Scale below Size means the whole
        // world is narrower than one tile.
        if (width <= 0 || height <= 0 || !(frame.Scale >= Terrarium.Size) || double.IsInfinity(frame.Scale)
         || !double.IsFinite(frame.OffsetX) || !double.IsFinite(frame.OffsetY))
            return null;

        // Example: Scale = 256·2^10 gives log2 = 10 and so zoom 9, where the world is 2^17 texels
        // wide against 2^18 pixels, about two pixels per texel; Scale 256 gives -1, which is
        // clamped to 0.
        var zoom = Math.Clamp((int)Math.Floor(Math.Log2(frame.Scale / Terrarium.Size)) - 1, 0, MaxZoom);
        var size = 1L << zoom;
        // Охват решётки с запасом в тексель по краям.
        var probe = new TerrainPlan(frame, width, height, zoom, 0, 0, 0, 0, Array.Empty<int>(), Array.Empty<Tile>());
        // The probe holds no tiles and is used only to call TexelX and TexelY with this frame and
        // zoom before X0 and Y0 are known.
        var gridWidth = (probe.GridColumns - 1) * Cell;
        var gridHeight = (probe.GridRows - 1) * Cell;
        var x0 = FloorDiv(Math.Floor(probe.TexelX(0)));
        // The extra texel after flooring keeps the right-hand neighbour for bilinear
        // interpolation; X is not clamped because it wraps around the world below.
        var x1 = FloorDiv(Math.Floor(probe.TexelX(gridWidth)) + 1);
        // Y does not wrap: rows are clamped to the world, and a frame wholly above or below it
        // leaves y0 > y1.
        var y0 = Math.Max(0, FloorDiv(Math.Floor(probe.TexelY(0))));
        var y1 = Math.Min(size - 1, FloorDiv(Math.Floor(probe.TexelY(gridHeight)) + 1));
        if (y0 > y1) return null;

        var columns = x1 - x0 + 1;
        var rows = y1 - y0 + 1;
        // Rows never repeat, so more than MaxTiles rows cannot fit; columns can repeat wrapped
        // tiles, so they get their own cap of 64, which bounds the mosaic at 16384 texels across.
        if (columns > 64 || rows > MaxTiles) return null;

        var slots = new int[columns * rows];
        var tiles = new List<Tile>();
        // Maps each tile to its index so a tile met again after wrapping reuses that index; Tiles
        // keeps first-seen, row-major order.
        var order = new Dictionary<Tile, int>();
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++) {
                // The double modulo also wraps negative columns: with size 4, x = -1 becomes 3.
                var tile = new Tile(zoom, (int)(((x % size) + size) % size), (int)y);
                if (!order.TryGetValue(tile, out var index)) {
                    if (tiles.Count == MaxTiles) return null;
                    order[tile] = index = tiles.Count;
                    tiles.Add(tile);
                }
                // Slots is row-major over the unwrapped range, matching the paste offsets in
                // Mosaic.Build.
                slots[(y - y0) * columns + (x - x0)] = index;
            }
        return new TerrainPlan(frame, width, height, zoom, x0, y0, (int)columns, (int)rows, slots, tiles.ToArray());
    }

    /// <summary>
    /// Flooring after the division keeps negative texels in the tile to their left: texel -1 gives
    /// tile -1, not 0.
    /// </summary>
    static long FloorDiv(double texel) => (long)Math.Floor(texel / Terrarium.Size);
}

/// <summary>Тайл рельефа: зум и номер столбца и строки.</summary>
public readonly record struct Tile(int Z, int X, int Y) {
    /// Адрес тайла относительно базового адреса клиента ".../terrarium/".
    public string Path => FormattableString.Invariant($"{Z}/{X}/{Y}.png");
}

/// <summary>Terrarium PNG → высоты в метрах. Декодер свой, только под формат тайла.</summary>
public static class Terrarium {
    public const int Size = 256;
    /// Больший файл тайлом не считается.
    public const int MaxPngBytes = 512 << 10;
    /// Высоты вне этих пределов считаются сбоем данных.
    public const float MinMeters = -12_000, MaxMeters = 9_000;
    /// Наименьший перепад, который считается выбросом.
    public const float RepairMeters = 50;
    /// Самый широкий выброс, который заделывается мостом.
    public const int MaxRepairTexels = 3;

    /// <summary>
    /// The fixed eight-byte PNG signature that every accepted file must start with.
    /// </summary>
    static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// Только 256² color type 2/6, 8 бит, без чересстрочки — любая иная форма отвергается.
    public static bool TryDecode(ReadOnlySpan<byte> png, Span<float> heights) {
        // A wrong buffer size is a caller error and throws; malformed PNG data only returns false.
        if (heights.Length != Size * Size) throw new ArgumentException("Высот тайла — ровно 256²", nameof(heights));
        if (png.Length > MaxPngBytes || !png.StartsWith(Signature)) return false;

        var offset = Signature.Length;
        var bpp = 0;
        var compressed = 0;
        var end = false;
        while (!end) {
            if (png.Length - offset < 12) return false;
            var length = BinaryPrimitives.ReadUInt32BigEndian(png[offset..]);
            // Each chunk is framed by a 4-byte big-endian length, a 4-byte type and a trailing
            // 4-byte field, hence 12 bytes. The length is compared as unsigned against the
            // remaining bytes, so a huge value cannot run past the buffer or break the int casts.
            if (length > png.Length - offset - 12) return false;
            var type = png.Slice(offset + 4, 4);
            var data = png.Slice(offset + 8, (int)length);
            if (bpp == 0) {
                // The first chunk must be a 13-byte IHDR: width and height 256, bit depth 8,
                // colour type 2 (RGB) or 6 (RGBA), and compression, filter and interlace methods
                // of zero.
                if (!type.SequenceEqual("IHDR"u8) || length != 13
                 || BinaryPrimitives.ReadUInt32BigEndian(data) != Size || BinaryPrimitives.ReadUInt32BigEndian(data[4..]) != Size
                 || data[8] != 8 || (data[9] != 2 && data[9] != 6) || data[10] != 0 || data[11] != 0 || data[12] != 0)
                    return false;
                // Bytes per pixel; a nonzero value also marks IHDR as seen, so later chunks take
                // the other branches.
                bpp = data[9] == 2 ? 3 : 4;
            } else if (type.SequenceEqual("IDAT"u8)) {
                // IDAT-чанки по спецификации — один сжатый поток подряд.
                compressed += (int)length;
            } else if (type.SequenceEqual("IEND"u8)) {
                // IEND stops the walk; any bytes after it leave offset short of png.Length in the
                // check below.
                end = true;
            } else if ((type[0] & 0x20) == 0) {
                // Строчная первая буква — необязательный чанк, его можно пропустить.
                // Прописная чужого типа — иная спецификация.
                return false;
            }
            offset += 12 + (int)length;
        }
        // At least one IDAT is required, and the file must end exactly with the IEND chunk.
        if (compressed == 0 || offset != png.Length) return false;

        // Один буфер под все IDAT-чанки.
        var zlib = new byte[compressed];
        // The second walk relies on the first one having checked every chunk header, and it stops
        // once all IDAT bytes are gathered.
        var read = Signature.Length;
        for (var at = 0; at < compressed;) {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png[read..]);
            var type = png.Slice(read + 4, 4);
            if (type.SequenceEqual("IDAT"u8)) {
                png.Slice(read + 8, length).CopyTo(zlib.AsSpan(at));
                at += length;
            }
            read += 12 + length;
        }

        // Распакованных данных должно быть ровно на все строки — ни меньше, ни больше.
        var stride = 1 + Size * bpp;
        // Each row is one filter-type byte plus Size·bpp bytes, so 769 bytes for RGB and 1025 for
        // RGBA.
        var raw = new byte[Size * stride];
        try {
            using var inflate = new ZLibStream(new MemoryStream(zlib, writable: false), CompressionMode.Decompress);
            // ReadAtLeast must fill the whole buffer and one further read must return nothing, so
            // both short and overlong streams fail; corrupt zlib data throws InvalidDataException,
            // which is caught below.
            if (inflate.ReadAtLeast(raw, raw.Length, throwOnEndOfStream: false) != raw.Length
             || inflate.Read(stackalloc byte[1]) != 0) return false;
        } catch (InvalidDataException) {
            return false;
        }

        var pixels = Size * bpp;
        var current = new byte[pixels];
        for (var row = 0; row < Size; row++) {
            var line = raw.AsSpan(row * stride + 1, pixels);
            // Rows are unfiltered in place, so the row above is already reconstructed; row 0 uses
            // the never-written zero array as its row above.
            var above = row > 0 ? raw.AsSpan((row - 1) * stride + 1, pixels) : current;
            var filter = raw[row * stride];
            // PNG filter types 0–4 are None, Sub, Up, Average and Paeth, and the byte sums wrap
            // modulo 256; the first bpp bytes have no left neighbour, which counts as zero.
            switch (filter) {
                case 0: break;
                case 1: for (var i = bpp; i < pixels; i++) line[i] += line[i - bpp]; break;
                case 2: for (var i = 0; i < pixels; i++) line[i] += above[i]; break;
                case 3:
                    for (var i = 0; i < bpp; i++) line[i] += (byte)(above[i] / 2);
                    for (var i = bpp; i < pixels; i++) line[i] += (byte)((line[i - bpp] + above[i]) / 2);
                    break;
                case 4:
                    for (var i = 0; i < bpp; i++) line[i] += above[i];
                    for (var i = bpp; i < pixels; i++) {
                        int a = line[i - bpp], b = above[i], c = above[i - bpp];
                        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        // Paeth picks whichever of left, above or upper-left is closest to left +
                        // above − upper-left, preferring left, then above, on ties.
                        line[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
                    }
                    break;
                default: return false;
            }
            var heightsRow = heights.Slice(row * Size, Size);
            // Terrarium encoding is R·256 + G + B/256 − 32768, so (128, 0, 0) is 0 m and (129, 44,
            // 128) is 300.5 m; alpha, when present, is skipped by the bpp step.
            for (int i = 0, r = 0; i < pixels; i += bpp, r++)
                heightsRow[r] = line[i] * 256 + line[i + 1] + line[i + 2] / 256f - 32768;
        }
        return true;
    }

    /// Метров на тексель тайла z/y у его нижнего края.
    public static float TexelMeters(int z, int y)
        => (float)(4.007501668557849e+07 / ((1L << z) * Math.Cosh(Math.PI * (1 - 2.0 * (y + 1) / (1L << z)))) / Size);

    /// <summary>Выбросы тайла заменяются линейным мостом: сперва по строкам, где перепад соседей
    /// достигает порога, затем по таким же столбцам. Порог — не меньше <paramref name="repairMeters"/>
    /// и шести текселей в метрах.</summary>
    public static void Repair(Span<float> heights, float texelMeters, float repairMeters = RepairMeters) {
        if (heights.Length != Size * Size) throw new ArgumentException("Высот тайла — ровно 256²", nameof(heights));
        // Example: at 25 m per texel the threshold is max(50, 150) = 150 m; at 5 m per texel it
        // stays 50 m.
        var threshold = Math.Max(repairMeters, 6 * texelMeters);
        Span<float> worst = stackalloc float[Size];
        worst.Clear();

        // Строки чинятся сразу; наибольший перепад между строками копится по столбцам.
        for (var y = 0; y < Size; y++) {
            var row = y * Size;
            Span<float> line = heights.Slice(row, Size);
            var jump = 0f;
            for (var x = 1; x < Size; x++) jump = Math.Max(jump, Math.Abs(line[x] - line[x - 1]));
            // Only rows whose largest neighbour difference reaches the threshold are scanned for
            // outliers.
            if (jump >= threshold) RepairLine(heights, row, 1, Size, threshold, texelMeters, repairMeters);
            if (y == 0) continue;
            Span<float> below = heights.Slice(row - Size, Size);
            // Row y is compared after its own repair with row y − 1, which is already repaired, so
            // the column pass sees only differences the row pass left.
            for (var x = 0; x < Size; x++) worst[x] = Math.Max(worst[x], Math.Abs(line[x] - below[x]));
        }
        for (var x = 0; x < Size; x++)
            if (worst[x] >= threshold) RepairLine(heights, x, Size, Size, threshold, texelMeters, repairMeters);
    }

    /// <summary>Одна линия тайла, шаг 1 — строка, шаг 256 — столбец. Выброс шириной до
    /// <see cref="MaxRepairTexels"/> заменяется линейным мостом между краями. Провал чинится,
    /// только если оба края выше нуля; пик — только если в нём есть точка выше нуля.</summary>
    static void RepairLine(Span<float> h, int first, int stride, int count,
        float minJump, float texelMeters, float repairMeters) {
        // Index 0 has no predecessor, so it is always tried as a run start; later points are tried
        // only where the step from the previous point reaches minJump.
        for (var i = 0; i < count; i++) {
            var v = h[first + i * stride];
            if (i > 0) {
                var jump = v - h[first + (i - 1) * stride];
                if (jump > -minJump && jump < minJump) continue;
            }
            // Widest run first, up to MaxRepairTexels and never past the line end, so a
            // three-texel outlier is bridged whole rather than one texel at a time.
            for (var width = Math.Min(MaxRepairTexels, count - i); width >= 1; width--) {
                var hasStart = i > 0;
                var hasEnd = i + width < count;
                if (!hasStart && !hasEnd) continue;
                // At a line edge the missing side copies the other one, so the bridge is flat; a
                // run touching both ends cannot occur with 256 points and is skipped.
                var end = hasEnd ? h[first + (i + width) * stride] : h[first + (i - 1) * stride];
                var start = hasStart ? h[first + (i - 1) * stride] : end;
                // Wider runs need a larger departure: 6, 9 or 12 times texelMeters for widths 1 to
                // 3, and never less than repairMeters.
                var threshold = Math.Max(repairMeters, (width + 1) * 3 * texelMeters);
                // spike is true when the first point lies below start, a dip: then every run point
                // must lie threshold below the lower edge; otherwise every point must lie
                // threshold above the higher edge.
                var spike = v < start;
                var bound = spike ? Math.Min(start, end) - threshold : Math.Max(start, end) + threshold;
                var gap = true;
                var highest = v;
                for (var k = 0; k < width && gap; k++) {
                    var m = h[first + (i + k) * stride];
                    gap = spike ? m < bound : m > bound;
                    highest = Math.Max(highest, m);
                }
                // A dip is left alone if either edge is at or below zero, a peak if none of its
                // checked points rises above zero.
                if (!gap || (spike ? Math.Min(start, end) <= 0 : highest <= 0)) continue;
                // Linear fill: width 2 between start 100 and end 130 writes 110 and 120.
                for (var k = 0; k < width; k++) h[first + (i + k) * stride] = start + (end - start) * (k + 1) / (width + 1);
                // Вместе с шагом цикла — к первой точке после моста.
                i += width - 1;
                break;
            }
        }
    }
}

/// <summary>Высоты под кадром карточки, склеенные из тайлов плана и сглаженные.</summary>
public sealed class Mosaic {
    public TerrainPlan Plan { get; }

    readonly float[] _heights;
    readonly int _width, _height;

    Mosaic(TerrainPlan plan, float[] heights, int width, int height)
        => (Plan, _heights, _width, _height) = (plan, heights, width, height);

    public static Mosaic Build(TerrainPlan plan, IReadOnlyList<byte[]> pngs) {
        // pngs must line up with plan.Tiles; a null entry or a failed decode makes the whole
        // mosaic null.
        if (pngs.Count != plan.Tiles.Count) throw new ArgumentException("Тайлов — столько, сколько в плане", nameof(pngs));
        var width = plan.Columns * Terrarium.Size;
        var height = plan.Rows * Terrarium.Size;
        var mosaic = new float[width * height];
        var decoded = new float[Terrarium.Size * Terrarium.Size];
        for (var i = 0; i < plan.Tiles.Count; i++) {
            var png = pngs[i];
            if (png is null || !Terrarium.TryDecode(png, decoded)) return null;

            // Repair runs before the range check, so the NaNs set next never reach it.
            Terrarium.Repair(decoded, Terrarium.TexelMeters(plan.Tiles[i].Z, plan.Tiles[i].Y));
            // The negated test also catches NaN; out-of-range heights become NaN, and smoothing
            // and interpolation then carry NaN into nearby results.
            foreach (ref var h in decoded.AsSpan()) if (!(h >= Terrarium.MinMeters && h <= Terrarium.MaxMeters)) h = float.NaN;

            // Copies the decoded tile into every slot that names it; slot % Columns and slot /
            // Columns undo the row-major layout.
            for (var slot = 0; slot < plan.Slots.Length; slot++) {
                if (plan.Slots[slot] != i) continue;
                var dx = slot % plan.Columns * Terrarium.Size;
                var dy = slot / plan.Columns * Terrarium.Size;
                for (var row = 0; row < Terrarium.Size; row++)
                    decoded.AsSpan(row * Terrarium.Size, Terrarium.Size)
                        .CopyTo(mosaic.AsSpan((dy + row) * width + dx, Terrarium.Size));
            }
        }

        var scratch = new float[mosaic.Length];
        // Two 3×3 box passes together weight a 5×5 neighbourhood in a tent shape; scratch is
        // reused between them.
        Smooth(mosaic, scratch, width, height);
        Smooth(mosaic, scratch, width, height);
        return new Mosaic(plan, mosaic, width, height);
    }

    /// Box-фильтр 3×3: проход по строкам, затем по столбцам.
    static void Smooth(float[] mosaic, float[] scratch, int width, int height) {
        // Horizontal pass into scratch, then a vertical pass back into mosaic; indices are clamped
        // at the borders, so edge values count twice.
        for (var y = 0; y < height; y++) {
            var row = y * width;
            for (var x = 0; x < width; x++)
                scratch[row + x] = (mosaic[row + Math.Max(x - 1, 0)] + mosaic[row + x] + mosaic[row + Math.Min(x + 1, width - 1)]) / 3;
        }
        for (var y = 0; y < height; y++) {
            var above = Math.Max(y - 1, 0) * width;
            var row = y * width;
            var below = Math.Min(y + 1, height - 1) * width;
            for (var x = 0; x < width; x++)
                mosaic[row + x] = (scratch[above + x] + scratch[row + x] + scratch[below + x]) / 3;
        }
    }

    /// Высота в точке кадра, билинейно; <c>NaN</c> — точка вне кадра по вертикали.
    public float At(double px, double py) {
        var frame = Plan.Frame;
        var mercatorY = (py - frame.OffsetY) / frame.Scale;
        // Outside [0, 1) the point lies above or below the world; the negated form also catches
        // NaN.
        if (!(mercatorY >= 0 && mercatorY < 1)) return float.NaN;

        // Texel position relative to the mosaic's first tile, clamped to its extent.
        var x = Math.Clamp(Plan.TexelX(px) - Plan.X0 * Terrarium.Size, 0, _width - 1);
        var y = Math.Clamp(Plan.TexelY(py) - Plan.Y0 * Terrarium.Size, 0, _height - 1);
        // Capping the cell at size − 2 keeps i + 1 and i + _width in bounds: x = _width − 1 gives
        // x0 = _width − 2 and tx = 1, while x = 10.25 gives x0 = 10 and tx = 0.25.
        var x0 = Math.Min((int)x, _width - 2);
        var y0 = Math.Min((int)y, _height - 2);
        var tx = (float)(x - x0);
        var ty = (float)(y - y0);
        var i = y0 * _width + x0;
        var row0 = _heights[i] + (_heights[i + 1] - _heights[i]) * tx;
        var row1 = _heights[i + _width] + (_heights[i + _width + 1] - _heights[i + _width]) * tx;
        return row0 + (row1 - row0) * ty;
    }
}
