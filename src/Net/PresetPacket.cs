/*
 * Builds and parses the byte packets used for preset sync: a 27-byte header of magic, version 1,
 * kind, flags, board Guid and revision, followed in a snapshot by the selected slot index and
 * three presets, deflated when that saves space. Encode yields a request when given no library and
 * a snapshot otherwise. TryRead runs the reverse checks and answers false rather than throwing on
 * malformed input.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using TSDynamicFoV.Presets;

namespace TSDynamicFoV.Net {
  internal static class PresetPacket {
    public const byte Request = 1, Snapshot = 2;
    /// <summary>
    /// MaxBody is the largest body TryRead accepts: one selected byte plus three slots, each a
    /// length byte, at most 84 name bytes and three value bytes, which gives 265 body bytes and 292
    /// per packet.
    /// </summary>
    private const int HeaderSize = 27, MaxBody = 1 + 3 * (1 + 84 + 3); public const int MaxBytes = HeaderSize + MaxBody;
    private const uint Magic = 0x564F4654u; private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    public static byte[] Encode(Guid board, uint revision, PresetLibrary library) {
      byte[] raw = Array.Empty<byte>(); bool compressed = false;
      if (library != null) {
        using var body = new MemoryStream();
        body.WriteByte((byte)library.Selected);
        for (int i = 0; i < PresetLibrary.Count; i++) { var p = library[i]; byte[] name = Utf8.GetBytes(p.Name); body.WriteByte((byte)name.Length); body.Write(name, 0, name.Length); body.WriteByte((byte)p.Darkness); body.WriteByte((byte)p.Desaturation); body.WriteByte((byte)p.CoolTint); }
        raw = body.ToArray();
        // Deflate is tried only for bodies of 96 bytes or more, and its output is kept only if
        // shorter. For example, three 10-byte names give 1 + 3 × 14 = 43 bytes, sent raw in a
        // 70-byte packet.
        if (raw.Length >= 96) using (var compressor = new MemoryStream()) { using (var d = new DeflateStream(compressor, CompressionLevel.Fastest, true)) d.Write(raw, 0, raw.Length); if (compressor.Length < raw.Length) { raw = compressor.ToArray(); compressed = true; } }
      }
      using var output = new MemoryStream(HeaderSize + raw.Length); using var writer = new BinaryWriter(output);
      writer.Write(Magic); writer.Write((byte)1); writer.Write(library == null ? Request : Snapshot); writer.Write((byte)(compressed ? 1 : 0));
      writer.Write(board.ToByteArray()); writer.Write(revision); writer.Write(raw); return output.ToArray();
    }

    public static bool TryRead(byte[] packet, Guid board, bool expectSnapshot, out uint revision, out PresetLibrary library) {
      revision = 0; library = null;
      // Byte 5 is the kind field, so a packet of the wrong kind is refused before any stream is
      // opened.
      if (packet == null || packet.Length < HeaderSize || packet.Length > MaxBytes || packet[5] != (expectSnapshot ? Snapshot : Request)) return false;
      try {
        using var input = new MemoryStream(packet, false); using var reader = new BinaryReader(input);
        if (reader.ReadUInt32() != Magic || reader.ReadByte() != 1 || reader.ReadByte() != (expectSnapshot ? Snapshot : Request)) return false;
        byte flags = reader.ReadByte(); if (flags > 1 || new Guid(reader.ReadBytes(16)) != board) return false;
        // A request must carry revision 0, no flags and no body, while a snapshot must carry a
        // nonzero revision.
        revision = reader.ReadUInt32(); if (!expectSnapshot) return revision == 0 && flags == 0 && input.Position == input.Length; if (revision == 0) return false;
        // Decompression gives up as soon as the output would pass MaxBody, so a small compressed
        // payload cannot expand without limit.
        using var body = new MemoryStream(); if (flags == 1) { using var d = new DeflateStream(input, CompressionMode.Decompress, true); var b = new byte[MaxBody + 1]; int n; while ((n = d.Read(b, 0, b.Length)) > 0) { if (body.Length + n > MaxBody) return false; body.Write(b, 0, n); } body.Position = 0; }
        using var values = new BinaryReader(flags == 1 ? body : input, Utf8, true);
        // A zero or over-84 name length throws here, and the strict UTF-8 encoding throws on
        // invalid bytes. Truncated input throws EndOfStreamException. The catch blocks turn all of
        // these into false, and leftover bytes after the third slot are refused as well.
        ShadowPreset ReadSlot() { int n = values.ReadByte(); if (n == 0 || n > 84) throw new InvalidDataException(); return new ShadowPreset(Utf8.GetString(values.ReadBytes(n)), values.ReadByte(), values.ReadByte(), values.ReadByte()); }
        int selected = values.ReadByte(); if (selected >= PresetLibrary.Count) return false;
        var value = new PresetLibrary(selected, ReadSlot(), ReadSlot(), ReadSlot()); if (values.BaseStream.Position != values.BaseStream.Length) return false;
        library = value; return true;
      } catch (IOException) {
        return false;
      } catch (InvalidDataException) {
        return false;
      } catch (ArgumentException) {
        return false;
      }
    }
  }
}
