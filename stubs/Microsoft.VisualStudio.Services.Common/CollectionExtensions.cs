// Stand-in for the collection helpers of Microsoft.VisualStudio.Services.Common (package
// Microsoft.VisualStudio.Services.Client), which is not served here: only the two extension
// methods the service calls.
namespace Microsoft.VisualStudio.Services.Common
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Runs the action on every element.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
        {
            foreach (var item in collection)
            {
                action(item);
            }
        }

        /// <summary>
        /// Adds all values to the collection and returns that same collection.
        /// </summary>
        public static TCollection AddRange<T, TCollection>(this TCollection collection, IEnumerable<T> values)
            where TCollection : ICollection<T>
        {
            foreach (var value in values)
            {
                collection.Add(value);
            }
            return collection;
        }
    }
}
