/*
 * Adds or removes the gallery override key in the game's LevelDB by encoding one WriteBatch and
 * appending it as a log record. Write reads the current manifest and every active log through the
 * reader to pick a sequence number above any already used. EncodeBatch then builds the batch, and
 * AppendRecord frames it into the block-based log format with checksummed fragments. Nothing is
 * rewritten in place: a later open replays the appended record over older data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SpiteTrainer
{
    // Writes the override the way LevelDB itself does: one WriteBatch appended
    // to the newest active log, so the reader and the game see it at next open.
    internal static class NativeGalleryOverrideWriter
    {
        private const byte TypeDeletion = 0x00;
        private const byte TypeValue = 0x01;

        // Chromium's Latin-1 localStorage form of the string "true".
        private static readonly byte[] TrueValue =
            { 0x01, (byte)'t', (byte)'r', (byte)'u', (byte)'e' };

        public static void Write(string dbRoot, bool enabled)
        {
            string root = Path.GetFullPath(dbRoot);
            var manifest = NativeGalleryOverrideReader.ReadCurrentManifest(root);
            List<ulong> logs = manifest.GetActiveLogs(root);
            if (logs.Count == 0)
                throw new InvalidDataException("LevelDB has no active log.");

            // Each batch starts with an 8-byte sequence and a 4-byte count, and it uses the
            // numbers from sequence to sequence+count−1, so end is the first unused one. For
            // example, a batch at 10 with 3 entries gives 13. The maximum over the manifest and
            // all logs is kept, and checked makes an overflow throw instead of wrapping.
            ulong nextSequence = checked(manifest.LastSequence + 1);
            string path = null;
            for (int i = 0; i < logs.Count; i++)
            {
                path = NativeGalleryOverrideReader.LogPath(root, logs[i]);
                List<byte[]> batches = NativeGalleryOverrideReader.ReadPhysicalLogRecords(path);
                for (int j = 0; j < batches.Count; j++)
                {
                    ulong end = checked(NativeGalleryOverrideReader.ReadUInt64LE(batches[j], 0) +
                        NativeGalleryOverrideReader.ReadUInt32LE(batches[j], 8));
                    if (end > nextSequence) nextSequence = end;
                }
            }
            // GetActiveLogs sorts the logs: path is now the newest one.
            AppendRecord(path, EncodeBatch(nextSequence, enabled));
        }

        private static byte[] EncodeBatch(ulong sequence, bool enabled)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // The layout follows BinaryWriter's little-endian output: sequence, a count of
                // one, the tag, a length-prefixed key and, only for a put, a length-prefixed
                // value. A disable therefore writes a deletion tag with no value.
                writer.Write(sequence);
                writer.Write(1u);
                writer.Write(enabled ? TypeValue : TypeDeletion);
                WriteLengthPrefixed(writer, NativeGalleryOverrideReader.WantedKey);
                if (enabled) WriteLengthPrefixed(writer, TrueValue);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static void WriteLengthPrefixed(BinaryWriter writer, byte[] bytes)
        {
            uint length = (uint)bytes.Length;
            // The length is a varint: seven bits per byte, low bits first, with the high bit set
            // on every byte but the last. For example, 300 is written as 0xAC, 0x02.
            for (; length >= 0x80; length >>= 7)
                writer.Write((byte)(length | 0x80));
            writer.Write((byte)length);
            writer.Write(bytes);
        }

        private static void AppendRecord(string path, byte[] record)
        {
            const int blockSize = NativeGalleryOverrideReader.LogBlockSize;
            const int headerSize = NativeGalleryOverrideReader.LogHeaderSize;
            // Append mode puts the stream at the file's end, and the share flags let other handles
            // on the log stay open.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete))
            using (var writer = new BinaryWriter(stream))
            {
                int blockOffset = (int)(stream.Length % blockSize);
                int position = 0;
                bool first = true;
                do
                {
                    // A header can't straddle two blocks, so when fewer than headerSize bytes are
                    // left they are zero-filled and the record continues at the start of the next
                    // block.
                    if (blockSize - blockOffset < headerSize)
                    {
                        writer.Write(new byte[blockSize - blockOffset]);
                        blockOffset = 0;
                    }
                    int length = Math.Min(record.Length - position,
                        blockSize - blockOffset - headerSize);
                    bool last = position + length == record.Length;
                    // Type 1 is a record held whole in one fragment; otherwise 2 opens it, 3
                    // continues it and 4 ends it. For example, with 30 bytes left in the block, 23
                    // payload bytes go out as type 2 and the rest as type 4 in the next block.
                    byte type = (byte)(first ? (last ? 1 : 2) : (last ? 4 : 3));
                    // The checksum covers the type byte plus this fragment's payload, and it is
                    // masked before it is stored.
                    writer.Write(NativeGalleryOverrideReader.MaskCrc(
                        NativeGalleryOverrideReader.Crc32CWithByte(type, record, position, length)));
                    writer.Write((ushort)length);
                    writer.Write(type);
                    writer.Write(record, position, length);
                    position += length;
                    blockOffset += headerSize + length;
                    first = false;
                }
                while (position < record.Length);
                writer.Flush();
                // Flush(true) asks the OS to write the record through to disk before Write
                // returns.
                stream.Flush(true);
            }
        }
    }
}
