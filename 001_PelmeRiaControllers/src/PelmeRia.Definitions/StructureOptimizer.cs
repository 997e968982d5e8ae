using Fentevo.Models;

namespace PelmeRia.Definitions
{
    /// <summary>
    /// Groups users by their access entries (reader, interval id): users with the same set of
    /// entries share a group, and each group becomes as few structures as possible.
    /// </summary>
    public class StructureOptimizer
    {
        private readonly Dictionary<List<(int Reader, Tuple<int, int, int, int, int> IntervalId)>, int> _GroupIds =
            new Dictionary<List<(int, Tuple<int, int, int, int, int>)>, int>(new SequenceEqualComparer<(int, Tuple<int, int, int, int, int>)>());
        private List<(int Reader, Tuple<int, int, int, int, int> IntervalId)> _Current = new List<(int, Tuple<int, int, int, int, int>)>();

        /// <summary>
        /// The entry lists of the groups, in the order of their ids (1, 2, ...).
        /// </summary>
        public List<List<(int Reader, Tuple<int, int, int, int, int> IntervalId)>> Groups { get; } = new List<List<(int, Tuple<int, int, int, int, int>)>>();

        /// <summary>
        /// Starts the entries of the next user.
        /// </summary>
        public void NewUser()
        {
            _Current = new List<(int, Tuple<int, int, int, int, int>)>();
        }

        public void Add(int reader, int timeInterval, int function, int altFunction, int intervalFunction, int outputsOverride)
        {
            var entry = (reader, Tuple.Create(timeInterval, function, altFunction, intervalFunction, outputsOverride));
            if (!_Current.Contains(entry)) _Current.Add(entry);
        }

        /// <summary>
        /// The group of the current user's entries, whatever their order; a new set gets the next id.
        /// </summary>
        public int GetUserGroupId()
        {
            var key = _Current.OrderBy(e => e.Reader).ThenBy(e => e.IntervalId).ToList();
            if (!_GroupIds.TryGetValue(key, out int id))
            {
                Groups.Add(_Current);
                id = Groups.Count;
                _GroupIds.Add(key, id);
            }
            return id;
        }

        /// <summary>
        /// Per group and (function, alternative function), the readers that have them with their
        /// interval ids; neighbouring readers with the same interval ids share one structure.
        /// </summary>
        public List<Structure> GetAllStructures()
        {
            var structures = new List<Structure>();
            for (int g = 0; g < Groups.Count; g++)
            {
                var byFunction = Groups[g].GroupBy(e => (Function: e.IntervalId.Item2, Alternative: e.IntervalId.Item3));
                foreach (var function in byFunction)
                {
                    Structure? last = null;
                    foreach (var reader in function.GroupBy(e => e.Reader).OrderBy(r => r.Key))
                    {
                        var intervalIds = reader.Select(e => e.IntervalId).ToList();
                        if (last != null && last.ReaderTo + 1 == reader.Key && last.IntervalIds.SequenceEqual(intervalIds))
                        {
                            last.ReaderTo = reader.Key;
                            continue;
                        }
                        last = new Structure
                        {
                            Group = g + 1,
                            ReaderFrom = reader.Key,
                            ReaderTo = reader.Key,
                            Function = function.Key.Function,
                            AlternativeFunction = function.Key.Alternative,
                            IntervalIds = intervalIds,
                        };
                        structures.Add(last);
                    }
                }
            }
            return structures;
        }
    }
}
