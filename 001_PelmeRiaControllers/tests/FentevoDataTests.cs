/*
 * Tests FentevoData, a string-to-string map of settings: Get returns text or throws on a missing
 * key unless told to allow it, typed Get overloads parse the text into the default's type, and
 * Merge and Set update entries.
 */
using PelmeRia.Controllers;
using Xunit;

namespace PelmeRiaControllers.Tests
{
    public class FentevoDataTests
    {
        [Fact]
        public void GetReadsTextAndConvertsTypedValues()
        {
            var data = new FentevoData { { "Day", "Friday" }, { "DayNr", "2" }, { "Size", "12" }, { "Key", "0A-1b" }, { "Empty", "" } };
            Assert.Equal("12", data.Get("Size"));
            Assert.Throws<KeyNotFoundException>(() => data.Get("Missing"));
            // Passing true returns null for a missing key; passing false keeps the throw.
            Assert.Null(data.Get("Missing", true));
            Assert.Throws<KeyNotFoundException>(() => data.Get("Missing", false));
            // Enum text parses by name or by number ("2" is Tuesday); "0A-1b" parses as hex bytes
            // in either letter case; an empty or missing value gives the default passed in.
            Assert.Equal(DayOfWeek.Friday, data.Get("Day", DayOfWeek.Monday));
            Assert.Equal(DayOfWeek.Tuesday, data.Get("DayNr", DayOfWeek.Monday));
            Assert.Equal(12, data.Get("Size", 0));
            Assert.Equal(new byte[] { 0x0A, 0x1B }, data.Get("Key", new byte[0]));
            Assert.Equal(7, data.Get("Empty", 7));
            Assert.Equal(7, data.Get("Missing", 7));
        }

        [Fact]
        public void MergeReplacesAndAdds()
        {
            var data = new FentevoData { { "A", "1" }, { "B", "2" } };
            data.Merge(new FentevoData { { "B", "3" }, { "C", "4" } });
            // Set with null stores an empty string, as the later read of "A" shows.
            data.Set("A", null);
            Assert.Equal(new[] { "", "3", "4" }, new[] { data["A"], data["B"], data["C"] });
        }
    }
}
