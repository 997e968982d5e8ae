/*
 * Tests the library's text encodings and its progress tracker: a national ASCII variant that puts
 * accented letters on ASCII punctuation code points, a UTF-16 little-endian encoding that keeps a
 * trailing NUL, and a child progress scaled into its parent's range.
 */
using Fentevo.FentevoLib.Locale;
using Fentevo.FentevoLib.Utils;
using Xunit;

namespace PelmeRiaControllers.Tests
{
    public class EncodingTests
    {
        [Fact]
        public void YUAsciiPutsLettersOnNationalCodePoints()
        {
            var bytes = new FentevoYUAsciiEncoding().GetBytesChangeYU("ČĆŽŠĐčćžšđ Aé");
            // One byte per letter; é has no place in the table and becomes 0x3F ('?'), while plain
            // ASCII passes through.
            Assert.Equal(new byte[] { 0x5E, 0x5D, 0x40, 0x5B, 0x5C, 0x7E, 0x7D, 0x60, 0x7B, 0x7C, 0x20, 0x41, 0x3F }, bytes);
        }

        [Fact]
        public void UnicodeTextIsUtf16LittleEndian()
        {
            var encoding = new FentevoUnicodeEncoding();
            var bytes = encoding.GetFentevoBytes("Aš\0");
            Assert.Equal(new byte[] { 0x41, 0, 0x61, 0x01, 0, 0 }, bytes);
            Assert.Equal("Aš\0", encoding.GetString(bytes));
        }

        [Fact]
        public void ChildProgressCoversItsShareOfTheParent()
        {
            var parent = new TaskProgress();
            parent.Report(30, "Write users");
            // The child covers the 60 points above the parent's 30, so child 50% gives 30 + 60 ×
            // 0.5 = 60 and completing it gives 90, leaving the parent unfinished.
            var child = parent.AttachChildProgress(60);
            child.Report(50);
            Assert.Equal((60, "Write users"), (parent.Percent, parent.Text));
            child.Complete();
            Assert.Equal(90, parent.Percent);
            Assert.False(parent.IsCompleted);
        }
    }
}
