using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace BrinoRen.Remote;

/// <summary>
/// Splits the desktop into 128x128 tiles and emits only the ones that changed since the previous
/// frame. Optionally re-sends idle tiles at high quality ("refinement flush").
/// The high-quality flush is what removes the encoder blur on still content: while the
/// screen stops changing we walk the tiles and re-send any that were ever encoded lossily, at
/// quality 92, a few per frame — bounded per frame so it can't delay the next real update.
/// Only allocates the tile list when there's actually something to send.
/// </summary>
internal sealed class TileEncoder : IDisposable
{
    public const int TileSize = 128;

    // Wait this many consecutive idle frames before flushing, so a repaint that lands a frame
    // late isn't re-encoded twice.
    private const int IdleFramesBeforeRefine = 2;

    // Byte budget for one idle flush's worth of refined tiles.
    private const int MaxRefineBytes = 1 << 20;

    // Much smaller budget for the flush that runs while the screen is changing, so a
    // refinement never queues up in front of the next real update.
    private const int MaxRefineBytesWhileMoving = 160 * 1024;

    private byte[]? _previous;

    /// <summary>Last frame's buffer, free to be overwritten. Swapping the two means steady state
    /// allocates nothing.</summary>
    private byte[]? _spare;

    private bool[,]? _lossy;
    private int _idleFrames;
    private int _width, _height, _stride;
    private int _quality;

    /// <summary>JPEG quality for changed tiles, kept between 20 and 95.</summary>
    public int Quality
    {
        get => _quality;
        set => _quality = Math.Clamp(value, 20, 95);
    }

    /// <summary>
    /// How the flush refines lossy tiles while the screen is otherwise still.
    /// <c>Off</c> disables refinement;
    /// <c>Png</c> re-sends each lossy tile losslessly;
    /// any other mode re-sends them as JPEG at quality 92.
    /// </summary>
    public RefineMode Refine { get; set; } = RefineMode.Off;

    public TileEncoder(long quality = 60)
    {
        Quality = (int)quality;
    }

    /// <summary>Forget the previous frame, e.g. after a resolution or quality change.</summary>
    public void Reset() => _previous = null;

    /// <summary>
    /// Returns whether the payload is a full-frame JPEG keyframe or a tile diff. The payload is
    /// null when there is nothing to send.
    /// </summary>
    public (bool keyframe, byte[]? payload) Encode(Bitmap frame)
    {
        var rect = new Rectangle(0, 0, frame.Width, frame.Height);

        // Copy pixels to a managed buffer so we can diff them without holding the bitmap lock.
        byte[] now;
        var data = frame.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            _stride = data.Stride;
            int bytes = data.Stride * data.Height;

            var buffer = _spare;
            // A spare buffer is only reused when its length matches exactly. After a resize, a
            // fresh buffer is allocated instead.
            now = buffer != null && buffer.Length == bytes ? buffer : new byte[bytes];
            // Cleared so the buffer now in use as `now` can't also be handed out as the spare on
            // the next call.
            _spare = null;
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, now, 0, now.Length);
        }
        finally { frame.UnlockBits(data); }

        bool sizeChanged = frame.Width != _width || frame.Height != _height;
        _width = frame.Width;
        _height = frame.Height;

        // The buffer just replaced held frame n-1; it becomes the next frame's spare.
        byte[]? old = _previous;
        _previous = now;
        _spare = old;

        // Ceiling division, so a partial tile at the right or bottom edge still counts. For
        // example, a width of 1000 gives 8 tile columns, and the last one is 104 pixels wide.
        int tilesX = (_width + TileSize - 1) / TileSize;
        int tilesY = (_height + TileSize - 1) / TileSize;
        // The grid is only reallocated when the tile count changes. Keyframe depends on it
        // existing, because it dereferences _lossy without a null check.
        if (_lossy == null || _lossy.GetLength(0) != tilesY || _lossy.GetLength(1) != tilesX)
            _lossy = new bool[tilesY, tilesX];

        // No previous frame, or resolution changed → full keyframe.
        if (old == null || sizeChanged || old.Length != now.Length)
            return Keyframe(frame, rect);

        // ── Diff ─────────────────────────────────────────────────────────────
        var changed = new bool[tilesY, tilesX];
        int changedCount = 0;
        for (int ty = 0; ty < tilesY; ty++)
        {
            int y0 = ty * TileSize;
            int y1 = Math.Min(y0 + TileSize, _height);
            for (int tx = 0; tx < tilesX; tx++)
            {
                // This is a byte offset into the row: 3 bytes per pixel in 24bpp, so tile 2 starts
                // at byte 768.
                int x0 = tx * TileSize * 3;
                // Only the pixel bytes of this tile are compared, so stride padding at the end of
                // a row is ignored. With a width of 1000, the last tile compares (1000 - 896) * 3
                // = 312 bytes per row.
                int span = Math.Min(TileSize, _width - tx * TileSize) * 3;
                for (int y = y0; y < y1; y++)
                {
                    int off = y * _stride + x0;
                    if (!now.AsSpan(off, span).SequenceEqual(old.AsSpan(off, span)))
                    {
                        changed[ty, tx] = true;
                        changedCount++;
                        // The first differing row settles the tile, so each tile adds at most 1 to
                        // changedCount.
                        break;
                    }
                }
            }
        }

        if (changedCount == 0)
        {
            // Nothing moved this frame. If the high-quality flush is on and we've been idle long
            // enough, give the lossy tiles another chance — but cap it so a single flush can't
            // become a huge allocation.
            if (Refine != RefineMode.Off && ++_idleFrames >= IdleFramesBeforeRefine)
            {
                var refine = RefineLossy(frame, changed, MaxRefineBytes);
                // Refinement continues on later idle frames until every lossy tile is cleared.
                // After that this returns a null payload again.
                return (false, refine.Count > 0 ? Pack(refine) : null);
            }
            return (false, null);
        }

        _idleFrames = 0;

        // Big change (scroll, window drag, video) → a diff would rewrite most tiles, so send a
        // full frame instead.
        if (changedCount * 2 > tilesY * tilesX)
            return Keyframe(frame, rect);

        // The change carries new pixels over whatever was refined, so those tiles become lossy
        // again and are picked up by a later flush.
        for (int ty = 0; ty < tilesY; ty++)
            for (int tx = 0; tx < tilesX; tx++)
                _lossy[ty, tx] |= changed[ty, tx] && Refine != RefineMode.Off;

        var tiles = ChangedTiles(changed).Select(r => (r, Encode(frame, r, Quality))).ToList();

        // While the screen is changing, also refine a small slice of the lossy tiles that
        // didn't change this frame.
        if (Refine != RefineMode.Off)
            tiles.AddRange(RefineLossy(frame, changed, MaxRefineBytesWhileMoving));

        return (false, Pack(tiles));
    }

    /// <summary>
    /// Re-sends a bounded slice of the tiles that were last encoded lossily, at the top quality.
    /// Stops once about <paramref name="budget"/> bytes of pixel data have been produced.
    /// </summary>
    private List<(Rectangle rect, byte[] data)> RefineLossy(Bitmap frame, bool[,] changed, int budget)
    {
        var refined = new List<(Rectangle, byte[])>();
        if (_lossy == null) return refined;

        int tilesY = _lossy.GetLength(0), tilesX = _lossy.GetLength(1);
        int bytes = 0;

        for (int ty = 0; ty < tilesY && bytes < budget; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                // Changed tiles in this frame are refreshed by the normal path, at Quality.
                if (!_lossy[ty, tx] || changed[ty, tx]) continue;

                // Walk to the end of the run and re-encode it as one rectangle.
                int startX = tx;
                while (tx < tilesX && _lossy[ty, tx] && !changed[ty, tx]) _lossy[ty, tx++] = false;

                int x = startX * TileSize, y = ty * TileSize;
                // The width is clipped to the frame, so a run ending at the last column covers
                // only the partial edge tile.
                var rect = new Rectangle(x, y,
                    Math.Min(tx * TileSize, _width) - x,
                    Math.Min(y + TileSize, _height) - y);

                byte[] data = Refine == RefineMode.Png ? EncodePng(frame, rect) : Encode(frame, rect, 92);
                refined.Add((rect, data));
                bytes += data.Length;
                // The budget is checked after a whole run is added, so one call can overshoot it
                // by up to one run's encoded size. The outer loop condition stops the remaining
                // rows.
                if (bytes >= budget) break;
            }
        }

        return refined;
    }

    private (bool, byte[]?) Keyframe(Bitmap frame, Rectangle area)
    {
        _idleFrames = 0;
        for (int ty = 0; ty < _lossy!.GetLength(0); ty++)
            for (int tx = 0; tx < _lossy.GetLength(1); tx++)
                _lossy[ty, tx] = Refine != RefineMode.Off;
        return (true, Encode(frame, area, Quality));
    }

    /// <summary>Coalesce runs of changed tiles in a row into single, larger rectangles.</summary>
    private List<Rectangle> ChangedTiles(bool[,] changed)
    {
        int tilesY = changed.GetLength(0), tilesX = changed.GetLength(1);
        var result = new List<Rectangle>();
        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX;)
            {
                // tx advances either here or inside the run loop, so each pass makes progress.
                if (!changed[ty, tx]) { tx++; continue; }
                int start = tx;
                while (tx < tilesX && changed[ty, tx]) tx++;
                int px = start * TileSize, py = ty * TileSize;
                // Adjacent changed tiles in a row become one rectangle. For example, columns 2
                // through 4 on row 1 give (256, 128, 384, 128), clipped at the frame edge.
                result.Add(new Rectangle(px, py,
                    Math.Min(tx * TileSize, _width) - px,
                    Math.Min(py + TileSize, _height) - py));
            }
        }
        return result;
    }

    private byte[] Pack(List<(Rectangle, byte[])> tiles)
    {
        using var ms = new MemoryStream();

        Span<byte> head = stackalloc byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(head[0..4], _width);
        BinaryPrimitives.WriteInt32LittleEndian(head[4..8], _height);
        // The 12-byte header holds width, height and tile count as little-endian Int32. Each tile
        // then has 8 bytes of UInt16 x, y, width and height, a 4-byte Int32 length, and the
        // encoded image bytes.
        BinaryPrimitives.WriteInt32LittleEndian(head[8..12], tiles.Count);
        ms.Write(head);

        // One header buffer reused per tile — this loop runs on every emitted frame.
        Span<byte> hdr = stackalloc byte[12];
        foreach (var (r, data) in tiles)
        {
            // The UInt16 fields cap coordinates and sizes at 65535. Decode rejects frames larger
            // than 16384 on either side.
            BinaryPrimitives.WriteUInt16LittleEndian(hdr[0..2], (ushort)r.X);
            BinaryPrimitives.WriteUInt16LittleEndian(hdr[2..4], (ushort)r.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(hdr[4..6], (ushort)r.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(hdr[6..8], (ushort)r.Height);
            BinaryPrimitives.WriteInt32LittleEndian(hdr[8..12], data.Length);
            ms.Write(hdr);
            ms.Write(data);
        }
        return ms.ToArray();
    }

    /// <summary>Codec-restart payload: current dimensions so the decoder rebuilds a canvas.</summary>
    public byte[] KeyframeDims()
    {
        var b = new byte[12];
        // Bytes 8 to 12 stay zero, so this reads as a tiled header with a tile count of 0.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), _width);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), _height);
        return b;
    }

    public void Dispose()
    {
    }

    /// <summary>Encode a screen region to JPEG bytes at the given quality.</summary>
    private static byte[] Encode(Bitmap frame, Rectangle area, long quality)
    {
        using var ep = new EncoderParameters(1)
        {
            Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality) }
        };
        using var ms = new MemoryStream();

        // A full-frame area is saved directly, skipping the Clone copy.
        if (area.X == 0 && area.Y == 0 && area.Width == frame.Width && area.Height == frame.Height)
        {
            frame.Save(ms, ScreenCapturer.JpegCodec, ep);
        }
        else
        {
            using var crop = frame.Clone(area, PixelFormat.Format24bppRgb);
            crop.Save(ms, ScreenCapturer.JpegCodec, ep);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Encode a screen region losslessly. Used by the refinement flush: on still content with fine
    /// detail (text, a taskbar clock, icons) JPEG artifacts read as blur, and PNG shows the
    /// actual pixels.
    /// </summary>
    private static byte[] EncodePng(Bitmap frame, Rectangle area)
    {
        using var ms = new MemoryStream();
        using var crop = frame.Clone(area, PixelFormat.Format24bppRgb);
        crop.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Same as <see cref="Decode"/>.</summary>
    public static (int width, int height, List<(Rectangle r, byte[] jpeg)> tiles) DecodeTiles(byte[] payload) => Decode(payload);

    /// <summary>Decode a tiled payload into its dimensions and the encoded image bytes of each tile.</summary>
    public static (int width, int height, List<(Rectangle r, byte[] jpeg)> tiles) Decode(byte[] payload)
    {
        // Anything shorter than the 12-byte header is rejected before any field is read.
        if (payload.Length < 12) throw new InvalidDataException(jc.rz.et());
        int w = BinaryPrimitives.ReadInt32LittleEndian(payload);
        int h = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
        int count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
        // These limits bound the list preallocation and reject dimensions that Pack's UInt16
        // fields couldn't describe anyway.
        if (w <= 0 || w > 16384 || h <= 0 || h > 16384 || count < 0 || count > 20000)
            throw new InvalidDataException(jc.rz.et());

        var tiles = new List<(Rectangle, byte[])>(count);
        int pos = 12;
        for (int i = 0; i < count; i++)
        {
            // Each tile header is bounds-checked before it is read, so a truncated payload throws
            // instead of reading out of range.
            if (pos + 12 > payload.Length) throw new InvalidDataException(jc.rz.eU());
            var r = new Rectangle(
                BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(pos)),
                BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(pos + 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(pos + 4)),
                BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(pos + 6)));
            int len = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(pos + 8));
            pos += 12;
            // The length and rectangle are validated against both the remaining payload and the
            // declared canvas. A tile that extends past w or h is rejected.
            if (len < 0 || len > payload.Length - pos || r.Right > w || r.Bottom > h)
                throw new InvalidDataException(jc.rz.et());
            // Each tile is copied out, so the returned tiles don't alias the payload buffer.
            tiles.Add((r, payload.AsSpan(pos, len).ToArray()));
            pos += len;
        }
        return (w, h, tiles);
    }
}
