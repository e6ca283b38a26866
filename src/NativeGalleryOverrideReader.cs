/*
 * Decides whether a LevelDB-backed localStorage database holds the single key in WantedKey with
 * the value "true". Read follows CURRENT to the MANIFEST and replays its version edits into a
 * ManifestState, which reports the live table files and write-ahead logs. It then scans every live
 * table and every live log, passing each key record to ApplyRecord. ApplyRecord keeps only the
 * newest-sequence record for the wanted key in one dictionary shared across the whole read. Any
 * structural inconsistency, such as a bad CRC, a bad varint, a size mismatch or an unknown tag,
 * throws InvalidDataException; false means the directory, the database or the key is absent or
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SpiteTrainer
{
    internal static class NativeGalleryOverrideReader
    {
        /// <summary>
        /// Log files are split into 32 KiB blocks, and a physical record never crosses a block
        /// boundary; ReadPhysicalLogRecords enforces this.
        /// </summary>
        internal const int LogBlockSize = 32768;
        /// <summary>
        /// A physical log header is a 4-byte masked CRC, a 2-byte little-endian payload length and
        /// a 1-byte record type.
        /// </summary>
        internal const int LogHeaderSize = 7;
        /// <summary>
        /// The table footer holds two varint block handles zero-padded to 40 bytes, followed by the
        /// 8-byte magic.
        /// </summary>
        private const int TableFooterSize = 48;
        /// <summary>
        /// Compared against the last eight bytes of every table file; a mismatch rejects the file.
        /// </summary>
        private const ulong TableMagic = 0xdb4775248b80fb57UL;
        /// <summary>
        /// Caps a reassembled log record, and each key and value inside a write batch;
        /// AppendFragment and ParseWriteBatch enforce it.
        /// </summary>
        private const int MaxLogRecordSize = 64 * 1024 * 1024;
        /// <summary>
        /// Caps a single table block and the declared uncompressed size of a Snappy block.
        /// </summary>
        private const int MaxBlockSize = 64 * 1024 * 1024;
        private const int MaxManifestFieldSize = 4 * 1024 * 1024;
        /// <summary>
        /// ReadAllBytesShared loads a whole file into memory, so logs, the MANIFEST and CURRENT are
        /// refused above 256 MiB.
        /// </summary>
        private const long MaxReadableLogFileSize = 256L * 1024L * 1024L;

        /// <summary>
        /// Exact raw user key, compared byte for byte against every record key; anything else is
        /// discarded in ApplyRecord.
        /// </summary>
        internal static readonly byte[] WantedKey = Encoding.UTF8.GetBytes(
            "_spite-app://localhost\0\x01gallery_unlock_all_override");
        /// <summary>
        /// Decodes values stored as one byte per character, so each byte maps to exactly one char.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Little-endian, no byte-order mark, and throwOnInvalidBytes set, so malformed input
        /// raises DecoderFallbackException instead of being silently replaced.
        /// </summary>
        private static readonly UnicodeEncoding StrictUtf16Le =
            new UnicodeEncoding(false, false, true);
        /// <summary>
        /// Built once when the type initializes and shared by both CRC routines.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>
        /// Combines the roaming application-data folder with a fixed subpath ending in Local
        /// Storage\leveldb; nothing here checks that the directory exists.
        /// </summary>
        public static string GetDefaultDbPath()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(Path.Combine(roaming, "SPITE"),
                Path.Combine("Local Storage", "leveldb"));
        }

        /// <summary>
        /// Returns true only when the newest record for WantedKey is a live put whose value decodes
        /// to exactly "true". A null or empty path throws ArgumentNullException, and a path
        /// GetFullPath rejects becomes InvalidDataException. A missing directory, or one with no
        /// LevelDB file names, returns false rather than throwing.
        /// </summary>
        public static bool Read(string dbRoot)
        {
            if (string.IsNullOrEmpty(dbRoot))
            {
                throw new ArgumentNullException("dbRoot");
            }
            string root;
            try
            {
                root = Path.GetFullPath(dbRoot);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Invalid LevelDB path.", ex);
            }
            if (!Directory.Exists(root)) return false;
            if (!HasDatabaseArtifacts(root)) return false;

            // The manifest is read first because it alone lists which tables and logs are live;
            // only those files are scanned.
            ManifestState manifest = ReadCurrentManifest(root);
            var latest = new Dictionary<ulong, LatestRecord>();

            // Tables are scanned before logs, but the result does not depend on that order,
            // because ApplyRecord chooses by sequence number, not by arrival.
            var tables = manifest.GetActiveTables();
            for (int i = 0; i < tables.Count; i++)
            {
                string path = FindTablePath(root, tables[i].Number);
                long expected = CheckedFileSize(tables[i].Size);
                long actual = new FileInfo(path).Length;
                // The on-disk length must match the size recorded in the manifest exactly; a
                // shorter or longer file aborts the whole read.
                if (expected != actual)
                    throw new InvalidDataException("Active SST size differs from MANIFEST.");
                ReadTable(path, expected, latest);
            }

            // GetActiveLogs returns log numbers already sorted ascending.
            var logs = manifest.GetActiveLogs(root);
            for (int i = 0; i < logs.Count; i++)
                ReadWal(LogPath(root, logs[i]), latest);

            LatestRecord record;
            // The dictionary is keyed by hash, so a hit is confirmed by a full byte comparison
            // before the record is trusted.
            ulong wantedHash = ByteHash(WantedKey);
            if (!latest.TryGetValue(wantedHash, out record)) return false;
            if (!ByteEquals(record.Key, WantedKey))
                throw new InvalidDataException("Hash collision in LevelDB key index.");
            // A deletion as the newest record means the key is gone, which reads as false rather
            // than as an error.
            if (record.Deleted) return false;
            return IsTrueLocalStorageValue(record.Value);
        }

        /// <summary>
        /// CURRENT names the manifest file. After combining it with root, the file name must come
        /// back unchanged, so the resolved path cannot point outside root even though
        /// ReadCurrentFile already rejects separators.
        /// </summary>
        internal static ManifestState ReadCurrentManifest(string root)
        {
            string currentPath = Path.Combine(root, "CURRENT");
            if (!File.Exists(currentPath))
                throw new InvalidDataException("LevelDB has files but no CURRENT file.");
            string manifestName = ReadCurrentFile(currentPath);
            string manifestPath = Path.Combine(root, manifestName);
            if (!File.Exists(manifestPath) ||
                !string.Equals(Path.GetFileName(manifestPath), manifestName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("CURRENT points to a missing or unsafe MANIFEST.");
            }

            return ReadManifest(manifestPath);
        }

        /// <summary>
        /// Zero-pads to six digits, e.g. 5 becomes 000005.log; numbers with more digits print in
        /// full.
        /// </summary>
        internal static string LogPath(string root, ulong number)
        {
            return Path.Combine(root,
                number.ToString("D6", CultureInfo.InvariantCulture) + ".log");
        }

        /// <summary>
        /// Lets Read return false for an empty or unrelated directory instead of failing on a
        /// missing CURRENT. A CURRENT file short-circuits to true; otherwise any MANIFEST-, .log,
        /// .ldb or .sst name counts.
        /// </summary>
        internal static bool HasDatabaseArtifacts(string root)
        {
            string[] entries = Directory.GetFileSystemEntries(root);
            if (entries.Length == 0) return false;

            string current = Path.Combine(root, "CURRENT");
            if (File.Exists(current)) return true;

            for (int i = 0; i < entries.Length; i++)
            {
                string name = Path.GetFileName(entries[i]);
                if (name.StartsWith("MANIFEST-", StringComparison.Ordinal) ||
                    name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".ldb", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".sst", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strips a UTF-8 byte-order mark and requires exactly one non-empty line;
        /// RemoveEmptyEntries drops the trailing newline and any blank lines. The name must have
        /// something after MANIFEST- and contain no slash, backslash, colon or "..".
        /// </summary>
        private static string ReadCurrentFile(string path)
        {
            byte[] bytes = ReadAllBytesShared(path);
            string text;
            if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
                text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            else text = Encoding.UTF8.GetString(bytes);
            string[] parts = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 1)
                throw new InvalidDataException("CURRENT is malformed.");
            string name = parts[0].Trim();
            if (!name.StartsWith("MANIFEST-", StringComparison.Ordinal) ||
                name.Length <= "MANIFEST-".Length ||
                name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0 ||
                name.IndexOf(':') >= 0 || name.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                throw new InvalidDataException("CURRENT contains an unsafe manifest name.");
            }
            return name;
        }

        /// <summary>
        /// The manifest uses the same block framing as the write-ahead log, and each logical record
        /// is one version edit. Edits are applied in file order, so later adds and removals
        /// override earlier ones; required fields are checked only after all edits.
        /// </summary>
        private static ManifestState ReadManifest(string path)
        {
            var records = ReadPhysicalLogRecords(path);
            if (records.Count == 0)
                throw new InvalidDataException("MANIFEST is empty.");
            var state = new ManifestState();
            for (int i = 0; i < records.Count; i++) state.Apply(records[i]);
            state.RequireValid();
            return state;
        }

        /// <summary>
        /// Every logical record in a write-ahead log is one write batch.
        /// </summary>
        private static void ReadWal(string path,
            Dictionary<ulong, LatestRecord> latest)
        {
            var records = ReadPhysicalLogRecords(path);
            for (int i = 0; i < records.Count; i++)
                ParseWriteBatch(records[i], latest);
        }

        /// <summary>
        /// Reassembles logical records from the block-framed log format. Each record is checked
        /// against its masked CRC and must fit inside its block; FIRST, MIDDLE and LAST fragments
        /// are concatenated into one record. Zero padding is skipped, but any non-zero trailing
        /// garbage throws.
        /// </summary>
        internal static List<byte[]> ReadPhysicalLogRecords(string path)
        {
            byte[] bytes = ReadAllBytesShared(path);
            var records = new List<byte[]>();
            MemoryStream fragmented = null;
            int position = 0;
            while (position < bytes.Length)
            {
                // Records restart at every 32 KiB boundary, so the remaining room is measured from
                // the current offset within the block.
                int blockOffset = position % LogBlockSize;
                int blockRemaining = LogBlockSize - blockOffset;
                // The final block may be shorter than 32 KiB when the file ends early.
                if (blockRemaining > bytes.Length - position)
                    blockRemaining = bytes.Length - position;
                // Fewer than 7 bytes cannot hold a header, so they are block trailer and must be
                // zero. For example, at position 32765 only 3 bytes remain, and those 3 bytes are
                // skipped to reach 32768.
                if (blockRemaining < LogHeaderSize)
                {
                    if (!AllZero(bytes, position, blockRemaining))
                        throw new InvalidDataException("Non-zero truncated LevelDB log trailer.");
                    position += blockRemaining;
                    continue;
                }

                uint storedCrc = ReadUInt32LE(bytes, position);
                int length = ReadUInt16LE(bytes, position + 4);
                byte type = bytes[position + 6];
                // An all-zero header marks zero-filled space such as preallocated file tail; the
                // rest of the block must be zero too, and reading resumes at the next block.
                if (storedCrc == 0 && length == 0 && type == 0)
                {
                    if (!AllZero(bytes, position, blockRemaining))
                        throw new InvalidDataException("Malformed LevelDB log padding.");
                    position += blockRemaining;
                    continue;
                }
                // A payload that would run past the block end cannot be valid under this framing.
                if (length > blockRemaining - LogHeaderSize)
                    throw new InvalidDataException("LevelDB log record crosses a block.");

                int payloadOffset = position + LogHeaderSize;
                // The stored CRC covers the type byte followed by the payload, and is stored
                // masked.
                uint crc = Crc32CWithByte(type, bytes, payloadOffset, length);
                if (storedCrc != MaskCrc(crc))
                    throw new InvalidDataException("LevelDB log CRC32C mismatch.");
                byte[] fragment = new byte[length];
                Buffer.BlockCopy(bytes, payloadOffset, fragment, 0, length);

                // Types are 1 full, 2 first, 3 middle and 4 last. A full record cannot appear
                // while a fragmented one is open, and middle or last requires an open first.
                switch (type)
                {
                    case 1:
                        if (fragmented != null)
                            throw new InvalidDataException("Unexpected FULL record in fragmented log.");
                        records.Add(fragment);
                        break;
                    case 2:
                        if (fragmented != null)
                            throw new InvalidDataException("Nested FIRST record in fragmented log.");
                        fragmented = new MemoryStream();
                        AppendFragment(fragmented, fragment);
                        break;
                    case 3:
                        if (fragmented == null)
                            throw new InvalidDataException("MIDDLE record without FIRST.");
                        AppendFragment(fragmented, fragment);
                        break;
                    case 4:
                        if (fragmented == null)
                            throw new InvalidDataException("LAST record without FIRST.");
                        AppendFragment(fragmented, fragment);
                        records.Add(fragmented.ToArray());
                        fragmented.Dispose();
                        fragmented = null;
                        break;
                    default:
                        throw new InvalidDataException("Unknown LevelDB log record type.");
                }
                // Advances past the header and payload; the next record may start in the same
                // block.
                position += LogHeaderSize + length;
            }
            // A first fragment never closed by a last fragment means the log ends mid-record.
            if (fragmented != null)
            {
                fragmented.Dispose();
                throw new InvalidDataException("Truncated fragmented LevelDB log record.");
            }
            return records;
        }

        /// <summary>
        /// The limit test subtracts instead of adding, so the current length plus the fragment
        /// length cannot overflow before comparison.
        /// </summary>
        private static void AppendFragment(MemoryStream stream, byte[] fragment)
        {
            if (stream.Length > MaxLogRecordSize ||
                fragment.Length > MaxLogRecordSize - stream.Length)
            {
                throw new InvalidDataException("LevelDB log record is too large.");
            }
            stream.Write(fragment, 0, fragment.Length);
        }

        /// <summary>
        /// A batch is an 8-byte base sequence, a 4-byte operation count, then that many operations.
        /// Each operation gets base plus its index; for example, base 100 with 3 operations yields
        /// 100, 101 and 102. The body must be consumed exactly.
        /// </summary>
        private static void ParseWriteBatch(byte[] batch,
            Dictionary<ulong, LatestRecord> latest)
        {
            if (batch.Length < 12)
                throw new InvalidDataException("WriteBatch header is truncated.");
            ulong sequence = ReadUInt64LE(batch, 0);
            uint count = ReadUInt32LE(batch, 8);
            // Rejects absurd counts before looping, since each operation needs at least two bytes
            // anyway.
            if (count > 10000000u)
                throw new InvalidDataException("WriteBatch operation count is unreasonable.");
            ByteReader reader = new ByteReader(batch, 12);
            for (uint i = 0; i < count; i++)
            {
                byte operation = reader.ReadByte();
                byte[] key = reader.ReadLengthPrefixed(MaxLogRecordSize);
                // Operation 0x01 is a put with key and value; 0x00 is a deletion carrying only a
                // key.
                if (operation == 0x01)
                {
                    byte[] value = reader.ReadLengthPrefixed(MaxLogRecordSize);
                    ApplyRecord(latest, key, value, false, sequence);
                }
                else if (operation == 0x00)
                {
                    ApplyRecord(latest, key, null, true, sequence);
                }
                else
                {
                    throw new InvalidDataException("Unknown WriteBatch operation.");
                }
                // The sequence advances only between operations, so a last operation at
                // ulong.MaxValue is allowed while a true overflow throws.
                if (i + 1 < count)
                {
                    if (sequence == ulong.MaxValue)
                        throw new InvalidDataException("WriteBatch sequence overflows.");
                    sequence++;
                }
            }
            reader.RequireEnd();
        }

        /// <summary>
        /// Newest known state of a key; Value is null when Deleted is true.
        /// </summary>
        private sealed class LatestRecord
        {
            public readonly byte[] Key;
            public readonly byte[] Value;
            public readonly bool Deleted;
            public readonly ulong Sequence;

            public LatestRecord(byte[] key, byte[] value,
                bool deleted, ulong sequence)
            {
                Key = key;
                Value = value;
                Deleted = deleted;
                Sequence = sequence;
            }
        }

        /// <summary>
        /// Keeps the newest record per key. A higher sequence replaces the stored record and a
        /// lower one is ignored. An equal sequence must describe the same operation and value,
        /// since one write can appear in both a table and a log. For example, a stored put at 7 is
        /// replaced by a delete at 9, and a later put at 5 is ignored.
        /// </summary>
        private static void ApplyRecord(Dictionary<ulong, LatestRecord> latest,
            byte[] key, byte[] value, bool deleted, ulong sequence)
        {
            // Only the wanted key is stored, so the dictionary holds at most one entry.
            if (!ByteEquals(key, WantedKey)) return;
            ulong hash = ByteHash(key);
            LatestRecord existing;
            if (latest.TryGetValue(hash, out existing))
            {
                if (!ByteEquals(existing.Key, key))
                    throw new InvalidDataException("Hash collision in LevelDB key index.");
                if (sequence < existing.Sequence) return;
                if (sequence == existing.Sequence)
                {
                    if (existing.Deleted != deleted ||
                        (!deleted && !ByteEquals(existing.Value, value)))
                    {
                        throw new InvalidDataException("Conflicting LevelDB records share a sequence.");
                    }
                    return;
                }
            }
            latest[hash] = new LatestRecord(key, value, deleted, sequence);
        }

        /// <summary>
        /// One decoded key/value pair from a table block, with the prefix-compressed key already
        /// rebuilt.
        /// </summary>
        private sealed class BlockEntry
        {
            public readonly byte[] Key;
            public readonly byte[] Value;

            public BlockEntry(byte[] key, byte[] value)
            {
                Key = key;
                Value = value;
            }
        }

        /// <summary>
        /// Locates a block inside a table file; Size excludes the 5-byte trailer that follows the
        /// block.
        /// </summary>
        private struct BlockHandle
        {
            public readonly ulong Offset;
            public readonly ulong Size;

            public BlockHandle(ulong offset, ulong size)
            {
                Offset = offset;
                Size = size;
            }
        }

        /// <summary>
        /// Reads the footer, checks its padding and magic, and validates the meta-index block's
        /// entries as handles. It then reads the index block and feeds every entry of each distinct
        /// data block to ReadInternalEntry. Data blocks named twice by the index are read only
        /// once.
        /// </summary>
        private static void ReadTable(string path, long expectedSize,
            Dictionary<ulong, LatestRecord> latest)
        {
            using (FileStream stream = OpenSharedRead(path))
            {
                if (stream.Length != expectedSize || stream.Length < TableFooterSize)
                    throw new InvalidDataException("SST file size is invalid.");
                long footerOffset = stream.Length - TableFooterSize;
                byte[] footer = ReadAt(stream, footerOffset, TableFooterSize);
                int footerPosition = 0;
                // Both handles are varints that must fit within the first 40 footer bytes;
                // whatever follows them up to byte 40 must be zero.
                BlockHandle metaIndex = DecodeBlockHandle(footer, ref footerPosition, 40);
                BlockHandle index = DecodeBlockHandle(footer, ref footerPosition, 40);
                for (; footerPosition < 40; footerPosition++)
                {
                    if (footer[footerPosition] != 0)
                        throw new InvalidDataException("SST footer padding is non-zero.");
                }
                ulong magic = ReadUInt64LE(footer, 40);
                if (magic != TableMagic)
                    throw new InvalidDataException("SST footer magic is invalid.");
                ValidateHandle(metaIndex, footerOffset);
                ValidateHandle(index, footerOffset);

                byte[] metaBlock = ReadBlock(stream, metaIndex, footerOffset);
                List<BlockEntry> metaEntries = ParseBlockEntries(metaBlock);
                // Meta-index values are only decoded to confirm they are well-formed handles; the
                // blocks they name are never read.
                for (int i = 0; i < metaEntries.Count; i++)
                    DecodeExactHandle(metaEntries[i].Value);

                byte[] indexBlock = ReadBlock(stream, index, footerOffset);
                List<BlockEntry> indexEntries = ParseBlockEntries(indexBlock);
                var seenDataBlocks = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < indexEntries.Count; i++)
                {
                    BlockHandle handle = DecodeExactHandle(indexEntries[i].Value);
                    ValidateHandle(handle, footerOffset);
                    string identity = handle.Offset.ToString(CultureInfo.InvariantCulture) + ":" +
                        handle.Size.ToString(CultureInfo.InvariantCulture);
                    // Deduplicates on the offset:size pair, so a repeated index entry does not
                    // re-read the same block.
                    if (!seenDataBlocks.Add(identity)) continue;
                    byte[] dataBlock = ReadBlock(stream, handle, footerOffset);
                    List<BlockEntry> entries = ParseBlockEntries(dataBlock);
                    for (int j = 0; j < entries.Count; j++)
                    {
                        ReadInternalEntry(entries[j].Key, entries[j].Value, latest);
                    }
                }
            }
        }

        /// <summary>
        /// An internal key is the user key followed by an 8-byte little-endian tag. The tag's high
        /// 56 bits hold the sequence and its low byte holds the type: 1 is a value and 0 is a
        /// deletion. For example, tag 0x2A01 gives sequence 42 with type 1, a put.
        /// </summary>
        private static void ReadInternalEntry(byte[] internalKey,
            byte[] value, Dictionary<ulong, LatestRecord> latest)
        {
            if (internalKey.Length < 8)
                throw new InvalidDataException("SST contains a truncated internal key.");
            int userLength = internalKey.Length - 8;
            ulong tag = ReadUInt64LE(internalKey, userLength);
            ulong sequence = tag >> 8;
            byte type = (byte)(tag & 0xff);
            if (type != 0 && type != 1)
                throw new InvalidDataException("SST contains an unknown value type.");
            byte[] userKey = new byte[userLength];
            Buffer.BlockCopy(internalKey, 0, userKey, 0, userLength);
            ApplyRecord(latest, userKey, value, type == 0, sequence);
        }

        /// <summary>
        /// Reads the block plus its 5-byte trailer: one compression byte, then a masked CRC over
        /// the block and that byte. Compression 0 returns the bytes as stored, and 1 is Snappy; any
        /// other value throws.
        /// </summary>
        private static byte[] ReadBlock(FileStream stream,
            BlockHandle handle, long footerOffset)
        {
            ValidateHandle(handle, footerOffset);
            // The handle has been validated, so Size is at most 64 MiB and adding 5 stays far
            // below the int range.
            long total = checked((long)handle.Size + 5);
            byte[] framed = checked(ReadAt(stream, (long)handle.Offset, (int)total));
            int blockSize = checked((int)handle.Size);
            byte compression = framed[blockSize];
            byte[] block = new byte[blockSize];
            Buffer.BlockCopy(framed, 0, block, 0, blockSize);
            byte[] covered = new byte[blockSize + 1];
            Buffer.BlockCopy(block, 0, covered, 0, blockSize);
            covered[blockSize] = compression;
            uint stored = ReadUInt32LE(framed, blockSize + 1);
            if (stored != MaskCrc(Crc32C(covered, 0, covered.Length)))
                throw new InvalidDataException("SST block CRC32C mismatch.");

            if (compression == 0) return block;
            if (compression == 1) return DecompressSnappy(block);
            throw new InvalidDataException("Unsupported SST block compression.");
        }

        /// <summary>
        /// A block ends with an array of 4-byte restart offsets and a 4-byte count. Each entry is
        /// varints for shared, unshared and value length, then the unshared key suffix and the
        /// value. For example, previous key "apple" with shared 3 and suffix "ricot" yields
        /// "apricot". Each restart offset must start an entry whose shared length is 0.
        /// </summary>
        private static List<BlockEntry> ParseBlockEntries(byte[] block)
        {
            if (block == null || block.Length < 8)
                throw new InvalidDataException("SST block is too short.");
            uint restartCount = ReadUInt32LE(block, block.Length - 4);
            // The restart array plus its count must fit in the block, so the count is at most
            // (length - 4) / 4.
            if (restartCount == 0 ||
                restartCount > (uint)((block.Length - 4) / 4))
            {
                throw new InvalidDataException("SST restart array is invalid.");
            }
            // Length of the entry area before the restart array; a 100-byte block with 2 restarts
            // gives 100 - 4 - 8 = 88.
            int restartBytes = checked(block.Length - 4 - (int)restartCount * 4);
            // An empty block has one restart at 0 and no entries. It is handled here because the
            // loop below would reject offset 0 when the entry area is empty.
            if (restartBytes == 0 && restartCount == 1 &&
                ReadUInt32LE(block, 0) == 0u)
            {
                return new List<BlockEntry>();
            }

            int[] restarts = new int[checked((int)restartCount)];
            int restart;
            int previousRestart = -1;
            for (restart = 0; restart < restarts.Length; restart++)
            {
                int offset = checked((int)ReadUInt32LE(block,
                    restartBytes + restart * 4));
                // Each offset must lie inside the entry area and must not decrease.
                if (offset < 0 || offset >= restartBytes ||
                    offset < previousRestart)
                {
                    throw new InvalidDataException("SST restart offset is invalid.");
                }
                if (restart == 0 && offset != 0)
                    throw new InvalidDataException("SST first restart offset is not zero.");
                restarts[restart] = offset;
                previousRestart = offset;
            }
            var restartSet = new HashSet<int>();
            var seenRestartSet = new HashSet<int>();
            for (restart = 0; restart < restarts.Length; restart++)
                restartSet.Add(restarts[restart]);

            var entries = new List<BlockEntry>();
            ByteReader reader = new ByteReader(block, 0, restartBytes);
            byte[] previous = new byte[0];
            while (!reader.End)
            {
                int entryOffset = reader.Position;
                // Records which restart offsets actually begin an entry, so an offset pointing
                // into the middle of an entry is caught after the loop.
                if (restartSet.Contains(entryOffset)) seenRestartSet.Add(entryOffset);
                uint shared = reader.ReadVarint32();
                uint unshared = reader.ReadVarint32();
                uint valueSize = reader.ReadVarint32();
                // An entry cannot reuse more prefix bytes than the previous key has; the first
                // entry must therefore share 0.
                if (shared > (uint)previous.Length)
                    throw new InvalidDataException("SST shared key length is invalid.");
                if (restartSet.Contains(entryOffset) && shared != 0)
                    throw new InvalidDataException("SST restart entry is not unshared.");
                byte[] suffix = reader.ReadBytesChecked(unshared);
                byte[] value = reader.ReadBytesChecked(valueSize);
                byte[] key = new byte[checked((int)shared + suffix.Length)];
                if (shared != 0) Buffer.BlockCopy(previous, 0, key, 0, (int)shared);
                Buffer.BlockCopy(suffix, 0, key, (int)shared, suffix.Length);
                entries.Add(new BlockEntry(key, value));
                previous = key;
            }
            reader.RequireEnd();
            // A restart that never matched an entry start points into the middle of some entry.
            if (seenRestartSet.Count != restartSet.Count)
                throw new InvalidDataException("SST restart offset does not point to an entry.");
            return entries;
        }

        /// <summary>
        /// Decodes raw Snappy: a varint uncompressed length, then tagged elements whose low two tag
        /// bits select a literal or a copy with a 1-, 2- or 4-byte offset. The output buffer is
        /// allocated up front, and every element is bounds-checked against it. Decoding stops when
        /// the output is full, and the input must then be exhausted.
        /// </summary>
        private static byte[] DecompressSnappy(byte[] compressed)
        {
            ByteReader reader = new ByteReader(compressed, 0);
            uint expected = reader.ReadVarint32();
            if (expected > MaxBlockSize)
                throw new InvalidDataException("Snappy block is too large.");
            byte[] output = new byte[(int)expected];
            int outputPosition = 0;
            while (outputPosition < output.Length)
            {
                byte tag = reader.ReadByte();
                int mode = tag & 0x03;
                if (mode == 0)
                {
                    int literalLength;
                    // Codes below 60 store length minus 1 directly; codes 60 to 63 mean 1 to 4
                    // following bytes hold length minus 1. For example, tag 0x0C is code 3, a
                    // 4-byte literal, while tag 0xF0 is code 60 with one extra length byte.
                    int lengthCode = tag >> 2;
                    if (lengthCode < 60)
                    {
                        literalLength = lengthCode + 1;
                    }
                    else
                    {
                        int extra = lengthCode - 59;
                        if (extra > 4)
                            throw new InvalidDataException("Snappy literal length is invalid.");
                        uint value = reader.ReadLittleEndian(extra);
                        if (value > 0x7fffffffu - 1u)
                            throw new InvalidDataException("Snappy literal length overflows.");
                        literalLength = checked((int)value + 1);
                    }
                    if (literalLength > output.Length - outputPosition)
                        throw new InvalidDataException("Snappy literal exceeds output.");
                    byte[] literal = reader.ReadBytesChecked((uint)literalLength);
                    Buffer.BlockCopy(literal, 0, output, outputPosition, literalLength);
                    outputPosition += literalLength;
                }
                else
                {
                    int length;
                    uint offset;
                    if (mode == 1)
                    {
                        // Length 4 to 11 comes from tag bits 2 to 4, and the 11-bit offset comes
                        // from the top three tag bits plus the next byte. For example, tag 0x2D
                        // gives length 7 and high offset part 0x100.
                        length = ((tag >> 2) & 0x07) + 4;
                        int low = reader.ReadByte();
                        offset = (uint)(((tag & 0xe0) << 3) | low);
                    }
                    else if (mode == 2)
                    {
                        // Length 1 to 64 comes from the upper six tag bits; the offset is a
                        // little-endian field of 2 bytes here and 4 bytes in the next branch.
                        length = (tag >> 2) + 1;
                        offset = reader.ReadLittleEndian(2);
                    }
                    else
                    {
                        length = (tag >> 2) + 1;
                        offset = reader.ReadLittleEndian(4);
                    }
                    // A copy must reach back into bytes already produced and must not overrun the
                    // declared output size.
                    if (offset == 0 || offset > (uint)outputPosition ||
                        length > output.Length - outputPosition)
                    {
                        throw new InvalidDataException("Snappy copy is invalid.");
                    }
                    int source = outputPosition - checked((int)offset);
                    // Copying byte by byte lets overlapping copies repeat recent output; offset 1
                    // with length 4 writes the last byte four more times.
                    for (int i = 0; i < length; i++) output[outputPosition++] = output[source + i];
                }
            }
            reader.RequireEnd();
            return output;
        }

        /// <summary>
        /// A live table may carry either extension, but exactly one of the two files must exist;
        /// neither or both throws.
        /// </summary>
        private static string FindTablePath(string root, ulong number)
        {
            string prefix = number.ToString("D6", CultureInfo.InvariantCulture);
            string ldb = Path.Combine(root, prefix + ".ldb");
            string sst = Path.Combine(root, prefix + ".sst");
            bool hasLdb = File.Exists(ldb);
            bool hasSst = File.Exists(sst);
            if (hasLdb == hasSst)
                throw new InvalidDataException("Active SST is missing or ambiguous.");
            return hasLdb ? ldb : sst;
        }

        /// <summary>
        /// The block plus its 5-byte trailer must end at or before the footer. Offset is checked
        /// against footerOffset before the subtraction, so the subtraction cannot wrap, and Size is
        /// capped so Size + 5 cannot overflow. For example, with footerOffset 1000 and offset 990,
        /// size 5 fits exactly but size 6 is rejected.
        /// </summary>
        private static void ValidateHandle(BlockHandle handle, long footerOffset)
        {
            if (handle.Size > MaxBlockSize ||
                handle.Offset > long.MaxValue ||
                handle.Size > long.MaxValue ||
                handle.Offset > (ulong)footerOffset ||
                handle.Size + 5UL > (ulong)footerOffset - handle.Offset)
            {
                throw new InvalidDataException("SST block handle is out of bounds.");
            }
        }

        /// <summary>
        /// Used for index and meta-index values, which must consist of exactly one handle and
        /// nothing more.
        /// </summary>
        private static BlockHandle DecodeExactHandle(byte[] bytes)
        {
            int position = 0;
            BlockHandle handle = DecodeBlockHandle(bytes, ref position, bytes.Length);
            if (position != bytes.Length)
                throw new InvalidDataException("SST block handle has trailing bytes.");
            return handle;
        }

        /// <summary>
        /// The limit bounds both varints; in the footer it is 40, so a handle cannot spill into the
        /// magic.
        /// </summary>
        private static BlockHandle DecodeBlockHandle(byte[] bytes, ref int position, int limit)
        {
            ulong offset = ReadVarint64(bytes, ref position, limit);
            ulong size = ReadVarint64(bytes, ref position, limit);
            return new BlockHandle(offset, size);
        }

        /// <summary>
        /// Opens for reading while allowing other processes to keep writing, renaming or deleting
        /// the file. Any open failure is rethrown as InvalidDataException, so callers handle a
        /// single exception type.
        /// </summary>
        private static FileStream OpenSharedRead(string path)
        {
            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Cannot read LevelDB file.", ex);
            }
        }

        /// <summary>
        /// Reads a whole file in one piece; the int.MaxValue check guards the cast below.
        /// </summary>
        private static byte[] ReadAllBytesShared(string path)
        {
            using (FileStream stream = OpenSharedRead(path))
            {
                if (stream.Length > MaxReadableLogFileSize)
                    throw new InvalidDataException("LevelDB log or metadata file is too large.");
                if (stream.Length > int.MaxValue)
                    throw new InvalidDataException("LevelDB file is too large.");
                return ReadAt(stream, 0, (int)stream.Length);
            }
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops. A return of zero before the
        /// requested length means the file ended early, for example because it shrank after Length
        /// was checked.
        /// </summary>
        private static byte[] ReadAt(FileStream stream, long offset, int length)
        {
            if (offset < 0 || length < 0 || offset > stream.Length ||
                length > stream.Length - offset)
            {
                throw new InvalidDataException("LevelDB read is out of bounds.");
            }
            byte[] bytes = new byte[length];
            stream.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < length)
            {
                int read = stream.Read(bytes, total, length - total);
                if (read <= 0)
                    throw new InvalidDataException("Unexpected end of LevelDB file.");
                total += read;
            }
            return bytes;
        }

        /// <summary>
        /// Manifest sizes are unsigned but FileInfo.Length is signed, so values above long.MaxValue
        /// are rejected before the cast.
        /// </summary>
        private static long CheckedFileSize(ulong size)
        {
            if (size > long.MaxValue)
                throw new InvalidDataException("MANIFEST file size overflows.");
            return (long)size;
        }

        /// <summary>
        /// Table-driven reflected CRC-32C, with all-ones initial value and final inversion.
        /// </summary>
        private static uint Crc32C(byte[] bytes, int offset, int count)
        {
            uint crc = 0xffffffffu;
            for (int i = offset; i < offset + count; i++)
                crc = CrcTable[(crc ^ bytes[i]) & 0xff] ^ (crc >> 8);
            return crc ^ 0xffffffffu;
        }

        /// <summary>
        /// Same CRC, but with the type byte fed in first so the log payload needs no copy to
        /// prepend it.
        /// </summary>
        internal static uint Crc32CWithByte(byte type, byte[] bytes,
            int offset, int count)
        {
            uint crc = 0xffffffffu;
            crc = CrcTable[(crc ^ type) & 0xff] ^ (crc >> 8);
            for (int i = offset; i < offset + count; i++)
                crc = CrcTable[(crc ^ bytes[i]) & 0xff] ^ (crc >> 8);
            return crc ^ 0xffffffffu;
        }

        /// <summary>
        /// Rotates right by 15 bits and adds a constant, LevelDB's masking for stored CRCs; stored
        /// values are compared against this masked form.
        /// </summary>
        internal static uint MaskCrc(uint crc)
        {
            return ((crc >> 15) | (crc << 17)) + 0xa282ead8u;
        }

        /// <summary>
        /// Standard byte-at-a-time table for the reflected Castagnoli polynomial.
        /// </summary>
        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            const uint polynomial = 0x82f63b78u;
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1u) != 0u ?
                        (value >> 1) ^ polynomial : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }

        private static bool AllZero(byte[] bytes, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                if (bytes[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// When either array is null or the lengths differ, the result is true only for the same
        /// reference, so two nulls are equal. Otherwise differences are OR-ed over every byte
        /// instead of returning at the first mismatch.
        /// </summary>
        private static bool ByteEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
                return object.ReferenceEquals(left, right);
            int difference = 0;
            for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }

        /// <summary>
        /// The first byte selects the encoding: 0x01 means one byte per character, and 0x00 means
        /// UTF-16 little-endian. The decoded text must equal "true" exactly, so bytes 01 74 72 75
        /// 65 pass while "True" or "true " do not. Null, empty or unknown-prefix values throw.
        /// </summary>
        private static bool IsTrueLocalStorageValue(byte[] value)
        {
            if (value == null || value.Length == 0)
                throw new InvalidDataException("Chromium localStorage value is empty.");
            string text;
            if (value[0] == 0x01)
            {
                text = Latin1.GetString(value, 1, value.Length - 1);
                return string.Equals(text, "true", StringComparison.Ordinal);
            }
            if (value[0] == 0x00)
            {
                int textBytes = value.Length - 1;
                // UTF-16 needs an even number of bytes after the prefix; an odd count means a byte
                // is missing.
                if ((textBytes & 1) != 0)
                    throw new InvalidDataException("Chromium UTF-16 localStorage value is truncated.");
                try
                {
                    text = StrictUtf16Le.GetString(value, 1, textBytes);
                    return string.Equals(text, "true", StringComparison.Ordinal);
                }
                catch (DecoderFallbackException ex)
                {
                    throw new InvalidDataException(
                        "Chromium UTF-16 localStorage value is invalid.", ex);
                }
            }
            throw new InvalidDataException("Unknown Chromium localStorage value encoding.");
        }

        /// <summary>
        /// 64-bit FNV-1a: XOR each byte, then multiply by the prime. The unchecked block lets the
        /// multiply wrap modulo 2^64.
        /// </summary>
        private static ulong ByteHash(byte[] bytes)
        {
            unchecked
            {
                ulong hash = 1469598103934665603UL;
                for (int i = 0; i < bytes.Length; i++)
                {
                    hash ^= bytes[i];
                    hash *= 1099511628211UL;
                }
                return hash;
            }
        }

        /// <summary>
        /// For arrays shorter than 4 bytes, Length - 4 is negative, so every offset is rejected.
        /// </summary>
        internal static uint ReadUInt32LE(byte[] bytes, int offset)
        {
            if (offset < 0 || offset > bytes.Length - 4)
                throw new InvalidDataException("Cannot read UInt32.");
            return (uint)(bytes[offset] | (bytes[offset + 1] << 8) |
                (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        private static int ReadUInt16LE(byte[] bytes, int offset)
        {
            if (offset < 0 || offset > bytes.Length - 2)
                throw new InvalidDataException("Cannot read UInt16.");
            return bytes[offset] | (bytes[offset + 1] << 8);
        }

        internal static ulong ReadUInt64LE(byte[] bytes, int offset)
        {
            if (offset < 0 || offset > bytes.Length - 8)
                throw new InvalidDataException("Cannot read UInt64.");
            return bytes[offset] |
                ((ulong)bytes[offset + 1] << 8) |
                ((ulong)bytes[offset + 2] << 16) |
                ((ulong)bytes[offset + 3] << 24) |
                ((ulong)bytes[offset + 4] << 32) |
                ((ulong)bytes[offset + 5] << 40) |
                ((ulong)bytes[offset + 6] << 48) |
                ((ulong)bytes[offset + 7] << 56);
        }

        /// <summary>
        /// Decodes 7 bits per byte, low group first, with the high bit marking continuation,
        /// reading only below limit. For example, 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. The
        /// tenth byte may only contribute bit 63, and an eleventh byte is rejected.
        /// </summary>
        private static ulong ReadVarint64(byte[] bytes, ref int position, int limit)
        {
            ulong value = 0;
            for (int group = 0; group < 64; group += 7)
            {
                if (position >= limit)
                    throw new InvalidDataException("Truncated block handle.");
                byte b = bytes[position++];
                if (group == 63 && b > 1)
                    throw new InvalidDataException("Block handle varint overflows.");
                value |= ((ulong)(b & 0x7f)) << group;
                if ((b & 0x80) == 0) return value;
            }
            throw new InvalidDataException("Block handle varint is too long.");
        }

        /// <summary>
        /// Number and recorded byte size of one live table file, as reported by GetActiveTables.
        /// </summary>
        internal sealed class ManifestFile
        {
            public readonly ulong Number;
            public readonly ulong Size;
            public ManifestFile(ulong number, ulong size)
            { Number = number; Size = size; }
        }

        /// <summary>
        /// Accumulates the effect of all version edits: live table files by level and number with
        /// their sizes, the current and previous log numbers, and presence flags for the fields
        /// RequireValid demands.
        /// </summary>
        internal sealed class ManifestState
        {
            private readonly Dictionary<int, Dictionary<ulong, ulong>> files =
                new Dictionary<int, Dictionary<ulong, ulong>>();
            private ulong? logNumber;
            private ulong? previousLogNumber;
            private bool hasComparator;
            private bool hasNextFileNumber;
            private bool hasLastSequence;
            private ulong lastSequence;

            /// <summary>
            /// Decodes one version edit as repeated tag-and-field pairs and requires the record to
            /// be consumed exactly. Only a bytewise comparator is accepted. Next-file-number and
            /// compact-pointer fields are read just to move past them. Unknown tags throw rather
            /// than being skipped.
            /// </summary>
            public void Apply(byte[] bytes)
            {
                ByteReader reader = new ByteReader(bytes, 0);
                // Tag 100 must follow a tag 7 in the same edit; a removal in between resets this.
                bool havePreviousAdd = false;
                while (!reader.End)
                {
                    uint tag = reader.ReadVarint32();
                    switch (tag)
                    {
                        case 1:
                        {
                            byte[] raw = reader.ReadLengthPrefixed(MaxManifestFieldSize);
                            string comparator = Encoding.ASCII.GetString(raw);
                            if (!string.Equals(comparator,
                                "leveldb.BytewiseComparator", StringComparison.Ordinal))
                            {
                                throw new InvalidDataException(
                                    "Unsupported MANIFEST comparator.");
                            }
                            hasComparator = true;
                            break;
                        }
                        case 2:
                            logNumber = reader.ReadVarint64();
                            break;
                        case 3:
                            reader.ReadVarint64();
                            hasNextFileNumber = true;
                            break;
                        case 4:
                            lastSequence = reader.ReadVarint64();
                            hasLastSequence = true;
                            break;
                        case 5:
                            reader.ReadVarint32();
                            reader.ReadLengthPrefixed(MaxManifestFieldSize);
                            break;
                        case 6:
                        {
                            int level = CheckedLevel(reader.ReadVarint32());
                            // Removing a file that is not recorded is ignored.
                            RemoveFile(level, reader.ReadVarint64());
                            havePreviousAdd = false;
                            break;
                        }
                        case 7:
                        {
                            int level = CheckedLevel(reader.ReadVarint32());
                            ulong number = reader.ReadVarint64();
                            ulong size = reader.ReadVarint64();
                            // The smallest and largest keys of the new file are read and
                            // discarded; only level, number and size are kept.
                            reader.ReadLengthPrefixed(MaxManifestFieldSize);
                            reader.ReadLengthPrefixed(MaxManifestFieldSize);
                            AddFile(level, number, size);
                            havePreviousAdd = true;
                            break;
                        }
                        case 9:
                            previousLogNumber = reader.ReadVarint64();
                            break;
                        case 100:
                            if (!havePreviousAdd)
                                throw new InvalidDataException(
                                    "MANIFEST NewFile2 has no preceding NewFile.");
                            reader.ReadVarint64();
                            reader.ReadVarint64();
                            break;
                        case 200:
                            // Only column family 0 is accepted; records for any other family would
                            // need separate handling.
                            if (reader.ReadVarint32() != 0u)
                                throw new InvalidDataException(
                                    "Non-default column family is unsupported.");
                            break;
                        case 201:
                        case 202:
                        case 203:
                            throw new InvalidDataException(
                                "Unsupported column-family MANIFEST record.");
                        case 204:
                        {
                            int level = CheckedLevel(reader.ReadVarint32());
                            RemoveFile(level, reader.ReadVarint64());
                            havePreviousAdd = false;
                            break;
                        }
                        default:
                            throw new InvalidDataException("Unknown MANIFEST tag.");
                    }
                }
                reader.RequireEnd();
            }

            public ulong LastSequence { get { return lastSequence; } }

            /// <summary>
            /// Flattens all levels into one list. Enumeration order is not defined, which is
            /// acceptable because ApplyRecord resolves records by sequence.
            /// </summary>
            public List<ManifestFile> GetActiveTables()
            {
                var all = new List<ManifestFile>();
                foreach (KeyValuePair<int, Dictionary<ulong, ulong>> level in files)
                    foreach (KeyValuePair<ulong, ulong> file in level.Value)
                        all.Add(new ManifestFile(file.Key, file.Value));
                return all;
            }

            /// <summary>
            /// Checked once after every edit is applied, because the required fields may be spread
            /// across separate edits.
            /// </summary>
            public void RequireValid()
            {
                if (!hasComparator || !hasNextFileNumber || !hasLastSequence ||
                    !logNumber.HasValue)
                {
                    throw new InvalidDataException(
                        "MANIFEST is missing required version state.");
                }
            }

            /// <summary>
            /// Lists write-ahead logs to replay. When the log number is 0 and no previous log is
            /// set, every canonically named log counts; otherwise logs numbered at or above the
            /// current one count, plus the previous log. With current 12 and previous 10, files 10
            /// through 13 yield [10, 12, 13]. A required current or previous log that is absent
            /// throws.
            /// </summary>
            public List<ulong> GetActiveLogs(string root)
            {
                var active = new List<ulong>();
                if (!logNumber.HasValue && !previousLogNumber.HasValue) return active;
                bool allLogsActive = logNumber.HasValue && logNumber.Value == 0UL &&
                    (!previousLogNumber.HasValue || previousLogNumber.Value == 0UL);
                ulong current = logNumber.HasValue ? logNumber.Value : 0UL;
                ulong previous = previousLogNumber.HasValue ? previousLogNumber.Value : 0UL;
                string[] allFiles = Directory.GetFiles(root, "*.log", SearchOption.TopDirectoryOnly);
                var candidates = new HashSet<ulong>();
                for (int i = 0; i < allFiles.Length; i++)
                {
                    string name = Path.GetFileName(allFiles[i]);
                    string stem = Path.GetFileNameWithoutExtension(name);
                    ulong number;
                    // NumberStyles.None accepts digits only, with no sign, whitespace or
                    // separators.
                    if (!name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                        !ulong.TryParse(stem, NumberStyles.None,
                        CultureInfo.InvariantCulture, out number)) continue;
                    string canonical = number.ToString("D6", CultureInfo.InvariantCulture) + ".log";
                    // Only canonical names pass: 5.log and 000005.LOG parse to 5 but fail this
                    // ordinal comparison and are skipped.
                    if (!string.Equals(name, canonical, StringComparison.Ordinal)) continue;
                    if (allLogsActive ||
                        (current != 0UL && number >= current) ||
                        (previous != 0UL && number == previous))
                    {
                        candidates.Add(number);
                    }
                }
                if (!allLogsActive && current != 0UL && !candidates.Contains(current))
                    throw new InvalidDataException("Current WAL is missing.");
                if (!allLogsActive && previous != 0UL && !candidates.Contains(previous))
                    throw new InvalidDataException("Previous WAL is missing.");
                foreach (ulong number in candidates) active.Add(number);
                active.Sort();
                return active;
            }

            /// <summary>
            /// File number 0 is rejected. Adding the same number again on a level overwrites its
            /// recorded size.
            /// </summary>
            private void AddFile(int level, ulong number, ulong size)
            {
                if (number == 0)
                    throw new InvalidDataException("MANIFEST contains file number zero.");
                Dictionary<ulong, ulong> levelFiles;
                if (!files.TryGetValue(level, out levelFiles))
                {
                    levelFiles = new Dictionary<ulong, ulong>();
                    files.Add(level, levelFiles);
                }
                levelFiles[number] = size;
            }

            private void RemoveFile(int level, ulong number)
            {
                Dictionary<ulong, ulong> levelFiles;
                if (files.TryGetValue(level, out levelFiles))
                    levelFiles.Remove(number);
            }

            /// <summary>
            /// Levels above 100 are treated as corrupt data.
            /// </summary>
            private static int CheckedLevel(uint level)
            {
                if (level > 100)
                    throw new InvalidDataException("MANIFEST level is unreasonable.");
                return (int)level;
            }
        }

        /// <summary>
        /// Cursor over the range from start to end. Every read checks against end rather than the
        /// array length, so ParseBlockEntries can stop at the restart array.
        /// </summary>
        private sealed class ByteReader
        {
            private readonly byte[] bytes;
            private readonly int end;
            private int position;

            public ByteReader(byte[] bytes, int start)
                : this(bytes, start, bytes.Length)
            {
            }

            public ByteReader(byte[] bytes, int start, int end)
            {
                if (bytes == null || start < 0 || end < start || end > bytes.Length)
                    throw new InvalidDataException("Invalid byte reader bounds.");
                this.bytes = bytes;
                this.position = start;
                this.end = end;
            }

            public bool End { get { return position == end; } }

            public int Position { get { return position; } }

            public byte ReadByte()
            {
                if (position >= end)
                    throw new InvalidDataException("Unexpected end of LevelDB record.");
                return bytes[position++];
            }

            /// <summary>
            /// Decoded as 64-bit and then range-checked, so encodings of values above uint.MaxValue
            /// throw.
            /// </summary>
            public uint ReadVarint32()
            {
                ulong value = ReadVarint64();
                if (value > 0xffffffffUL)
                    throw new InvalidDataException("Varint32 overflows.");
                return (uint)value;
            }

            public ulong ReadVarint64()
            {
                ulong value = 0;
                for (int shift = 0; shift < 64; shift += 7)
                {
                    byte b = ReadByte();
                    if (shift == 63 && b > 1)
                        throw new InvalidDataException("Varint64 overflows.");
                    value |= ((ulong)(b & 0x7f)) << shift;
                    if ((b & 0x80) == 0) return value;
                }
                throw new InvalidDataException("Varint64 is too long.");
            }

            /// <summary>
            /// The maximum is checked before allocation, so a huge declared length cannot force a
            /// large buffer.
            /// </summary>
            public byte[] ReadLengthPrefixed(int maximum)
            {
                uint length = ReadVarint32();
                if (length > (uint)maximum)
                    throw new InvalidDataException("Length-prefixed field is too large.");
                return ReadBytesChecked(length);
            }

            /// <summary>
            /// The comparison is done in uint, so a length above int.MaxValue is rejected before
            /// the int cast.
            /// </summary>
            public byte[] ReadBytesChecked(uint length)
            {
                if (length > (uint)(end - position))
                    throw new InvalidDataException("Length-prefixed field exceeds record.");
                byte[] result = new byte[(int)length];
                Buffer.BlockCopy(bytes, position, result, 0, (int)length);
                position += (int)length;
                return result;
            }

            /// <summary>
            /// Reads 1 to 4 bytes, low byte first; bytes 0x34 0x12 give 0x1234.
            /// </summary>
            public uint ReadLittleEndian(int byteCount)
            {
                if (byteCount < 1 || byteCount > 4 || byteCount > end - position)
                    throw new InvalidDataException("Invalid little-endian field.");
                uint result = 0;
                for (int i = 0; i < byteCount; i++)
                    result |= ((uint)ReadByte()) << (8 * i);
                return result;
            }

            public void RequireEnd()
            {
                if (!End)
                    throw new InvalidDataException("Trailing bytes in LevelDB record.");
            }
        }
    }
}
