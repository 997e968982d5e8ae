/*
 * Tests StructureOptimizer: users with the same set of entries share a group id whatever order the
 * entries were added in, and within a group, readers with the same functions and intervals merge
 * into reader ranges.
 */
using PelmeRia.Definitions;
using Xunit;

namespace PelmeRiaControllers.Tests
{
    public class StructureOptimizerTests
    {
        [Fact]
        public void UsersWithTheSameEntriesShareAGroup()
        {
            var so = new StructureOptimizer();
            so.NewUser();
            so.Add(1, 10, 1, 0, 0, 0);
            so.Add(2, 11, 1, 0, 0, 0);
            Assert.Equal(1, so.GetUserGroupId());
            so.NewUser();
            // A user with no entries is a new, empty set, so it gets group 2.
            Assert.Equal(2, so.GetUserGroupId());
            so.NewUser();
            so.Add(2, 11, 1, 0, 0, 0);
            so.Add(1, 10, 1, 0, 0, 0);
            Assert.Equal(1, so.GetUserGroupId());
            so.NewUser();
            // Only the outputs override differs from the first user's entry, but it is part of the
            // tuple, so a third group is made.
            so.Add(1, 10, 1, 0, 0, 1);
            Assert.Equal(3, so.GetUserGroupId());
            Assert.Equal(3, so.Groups.Count);
        }

        [Fact]
        public void AdjacentReadersWithTheSameIntervalsMerge()
        {
            var so = new StructureOptimizer();
            so.NewUser();
            foreach (int reader in new[] { 3, 1, 2, 5 })
            {
                so.Add(reader, 10, 1, 2, 0, 0);
                so.Add(reader, 11, 1, 2, 3, 0);
            }
            // Readers are sorted before merging, so 3, 1, 2 join as 1–3; reader 5 does not follow
            // 3 within function 1/2 and gets its own structure, and reader 4 with function 7/0
            // gets a third.
            so.Add(4, 10, 7, 0, 0, 0);
            so.GetUserGroupId();

            var structures = so.GetAllStructures().OrderBy(s => s.ReaderFrom).ToList();
            Assert.Equal(new[] { "1-3:1/2", "4-4:7/0", "5-5:1/2" },
                structures.Select(s => $"{s.ReaderFrom}-{s.ReaderTo}:{s.Function}/{s.AlternativeFunction}"));
            Assert.All(structures, s => Assert.Equal(1, s.Group));
            Assert.Equal(new[] { Tuple.Create(10, 1, 2, 0, 0), Tuple.Create(11, 1, 2, 3, 0) }, structures[0].IntervalIds);
        }
    }
}
