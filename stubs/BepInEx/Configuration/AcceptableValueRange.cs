// Stands in for BepInEx.Configuration.AcceptableValueRange<T>: a setting kept between a least and a greatest value.
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are private fields here, while the BepInEx class exposes them as public
        /// MinValue and MaxValue properties.
        /// </summary>
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is greater than maxValue.");
            _min = minValue;
            _max = maxValue;
        }

        public override bool IsValid(object value)
        {
            var v = (T)value;
            return _min.CompareTo(v) <= 0 && _max.CompareTo(v) >= 0;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (_min.CompareTo(v) > 0) return _min;
            if (_max.CompareTo(v) < 0) return _max;
            return v;
        }

        internal override string Describe() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(_min, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(_max, typeof(T));
    }
}
