/*
 * Tree node holding a non-null item together with its parent, children and depth; nodes compare
 * and test equal by their items.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace System
{
    /// <summary>
    /// The DataContract name replaces {0} with the type argument's name, so each closed node type
    /// gets its own contract name.
    /// </summary>
    [DebuggerDisplay("{Item}")]
    [DataContract(Name = "HierarchyNodeOf{0}")]
    public sealed class HierarchyNode<T> : IComparable<HierarchyNode<T>>, IEquatable<HierarchyNode<T>> where T : class
    {
        public HierarchyNode(T item)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }

        [JsonPropertyName("parent")]
        public HierarchyNode<T> Parent { get; internal set; }

        [JsonPropertyName("item")]
        public T Item { [return: NotNull] get; }

        /// <summary>
        /// Depth is left out of JSON, while parent, item and children are written under the names
        /// given.
        /// </summary>
        [JsonIgnore()]
        public int Depth { get; internal set; }

        [JsonPropertyName("children")]
        public IEnumerable<HierarchyNode<T>> Children { get; internal set; }

        int IComparable<HierarchyNode<T>>.CompareTo(HierarchyNode<T> other)
        {
            // A null other compares as a null item, which sorts before any non-null Item. Two
            // non-null items need T to implement IComparable, or Compare throws.
            return Comparer<T>.Default.Compare(Item, other == null ? default(T) : other.Item);
        }

        public bool Equals(HierarchyNode<T> other)
        {
            // Item is never null, so a null other is never equal.
            return EqualityComparer<T>.Default.Equals(Item, other == null ? default(T) : other.Item);
        }
    }
}
