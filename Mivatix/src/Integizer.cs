using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivatix
{
    /// <summary>
    ///     Translates an <see cref="IEnumerable{Int32}" /> into a long value, which can be further verified at a later
    ///     time.
    /// </summary>
    /// <remarks>     
    ///     It should be used for setting values that start out as an <c>enum</c> converted to an <see cref="Int16" /> or
    ///     <see cref="Int32" />, with corresponding set integer values ( 2^n) instead of incremenal values (0, 1, 2 , 3).<br />
    ///     This allows single value match checking via bitwise operators, such as <c>value & "2" == "2"</c>, or in C<c>#</c> <c>value & 2 == 2)
    ///         </c></remarks>
    /// <example>
    ///     Given <c>enum PNIRights { Save = 0, Read = 1, Grant = 2 }</c> a value of <c>new[] {0, 1}</c> translates to the
    ///     integer value <c>3</c>.
    /// </example>
    public sealed class Integizer
    {
        private readonly IEnumerable<Int32> _Values;
        private readonly Lazy<IDictionary<Int32, Int64>> _MappingInstance;

        public Integizer(IEnumerable<Int32> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            // Negative values and duplicates are dropped. The query is deferred, but Mapping is
            // built once, from its first enumeration.
            _Values = values.Where(v => Math.Sign(v) >= 0).Distinct();
            _MappingInstance = new Lazy<IDictionary<Int32, Int64>>(CreateMapping);
        }

        private IDictionary<Int32, Int64> Mapping => _MappingInstance.Value;

        private IDictionary<Int32, Int64> CreateMapping()
        {
            var mapping = new Dictionary<Int32, Int64>();

            foreach (var value in _Values)
            {
                // Each value maps to 2^value, so {0, 1} gives {0:1, 1:2} and {3} gives 8. Values
                // above 62 do not fit in a positive Int64.
                mapping.Add(value, (Int64)Math.Pow(2, value));
            }

            return mapping;
        }

        public Int64 Translate()
        {
            // ORs the powers together, so {0, 1} gives 3 and an empty set gives 0.
            return Mapping.Where(k => _Values.Contains(k.Key)).Select(v => v.Value)
                .Aggregate(0L, (total, next) => total | next);
        }

        public Boolean ContainsAll(IEnumerable<Int32> values)
        {
            return RequiredValuesAreInSet(_Values, values);
        }

        public Boolean Contains(Int64 value)
        {
            var values = new List<Int32>();
            var item = 0L;
            var num = 0;

            // Breaks value into bit positions. For example, 5 gives {0, 2}, and the loop stops
            // once the power reaches or passes value, or after bit 62, the highest positive one.
            // A value of 0 gives no positions and is always contained.
            do
            {
                item = (Int64)Math.Pow(2, num);

                if ((value & item) == item)
                {
                    values.Add(num);
                }

                num++;
            } while (num < 63 && item < value);

            return ContainsAll(values);
        }

        public static Boolean RequiredValuesAreInSet(IEnumerable<Int32> set, IEnumerable<Int32> required)
        {
            // True when every required value is in the set. An empty required list always returns
            // true.
            return !required.Except(set).Any();
        }

        public static implicit operator Int64(Integizer value)
        {
            return value.Translate();
        }
    }
}
