/*
 * Builds small databases with a real LevelDB and checks how the reader handles them. The reader
 * must find the override in tables and in logs, in both string forms, let later log records win,
 * and fail on a damaged log.
 */
using System.IO;
using Xunit;

namespace SpiteTrainer.Tests
{
    public class ReaderTests
    {
        [Theory]
        // In a table file whose data block is snappy-compressed (the values repeat).
        [InlineData(@"db.put(K, b'\x01true')
for i in range(20): db.put(b'_spite-app://localhost\x00\x01seen_%02d' % i, b'\x01' + b'scene' * 20)
db.compact_range()")]
        // In the log only, as Chromium's UTF-16 form.
        [InlineData(@"db.put(K, b'\x00' + 'true'.encode('utf-16-le'))")]
        public void Read_TrueValue_IsEnabled(string code)
        {
            string db = LevelDb.TempDir();
            LevelDb.Run(db, code);
            Assert.True(NativeGalleryOverrideReader.Read(db));
        }

        [Theory]
        [InlineData(@"db.put(K, b'\x01false')")]
        [InlineData(@"db.delete(K)")]
        public void Read_LaterLogRecordOverridesTable(string laterRecord)
        {
            string db = LevelDb.TempDir();
            // compact_range pushes the true value into a table while the later record stays in the
            // log. Only a reader that ranks the log above the table returns false.
            LevelDb.Run(db, "db.put(K, b'\\x01true')\ndb.compact_range()\n" + laterRecord);
            Assert.False(NativeGalleryOverrideReader.Read(db));
        }

        [Fact]
        public void Read_DamagedLogCrc_Throws()
        {
            string db = LevelDb.TempDir();
            LevelDb.Run(db, @"db.put(K, b'\x01true')");
            string log = Directory.GetFiles(db, "*.log")[0];
            byte[] bytes = File.ReadAllBytes(log);
            // The last byte belongs to the record payload, so flipping it breaks the stored
            // checksum rather than the length.
            bytes[bytes.Length - 1] ^= 0xff;
            File.WriteAllBytes(log, bytes);
            Assert.Throws<InvalidDataException>(() => NativeGalleryOverrideReader.Read(db));
        }

        [Fact]
        public void Read_NoDatabase_IsFalse()
        {
            // The leveldb folder is never created, so the reader sees no database and returns
            // false instead of throwing.
            Assert.False(NativeGalleryOverrideReader.Read(Path.Combine(LevelDb.TempDir(), "leveldb")));
        }
    }
}
