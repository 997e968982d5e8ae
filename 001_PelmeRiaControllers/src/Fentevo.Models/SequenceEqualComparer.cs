namespace Fentevo.Models
{
    /// <summary>
    /// Compares sequences element by element, so lists with the same items in the same order
    /// are one dictionary key.
    /// </summary>
    public class SequenceEqualComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        public bool Equals(IEnumerable<T>? x, IEnumerable<T>? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.SequenceEqual(y);
        }

        public int GetHashCode(IEnumerable<T> obj)
        {
            var hash = new HashCode();
            foreach (T item in obj) hash.Add(item);
            return hash.ToHashCode();
        }
    }
}
