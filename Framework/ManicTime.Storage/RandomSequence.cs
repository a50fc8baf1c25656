using System;
using System.Globalization;

namespace ManicTime.Storage
{
    /// <summary>
    /// An increasing sequence number with a random part, so two writers that reach the same number
    /// still make different values. Its text form is "sequence-random".
    /// </summary>
    public sealed class RandomSequence : IEquatable<RandomSequence>
    {
        public RandomSequence(int sequence, string random)
        {
            Sequence = sequence;
            Random = random;
        }

        public int Sequence { get; }

        public string Random { get; }

        public string Format()
        {
            return Sequence.ToString(CultureInfo.InvariantCulture) + "-" + Random;
        }

        /// <summary>
        /// Null for null; throws FormatException for text that is not "sequence-random".
        /// </summary>
        public static RandomSequence Parse(string value)
        {
            if (value == null)
                return null;
            var separator = value.IndexOf('-');
            if (separator <= 0 || separator == value.Length - 1)
                throw new FormatException("Invalid random sequence: " + value);
            return new RandomSequence(int.Parse(value.Substring(0, separator), CultureInfo.InvariantCulture), value.Substring(separator + 1));
        }

        public static RandomSequence Create(int sequence)
        {
            return new RandomSequence(sequence, Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        public bool Equals(RandomSequence other)
        {
            return other != null && other.Sequence == Sequence && other.Random == Random;
        }

        public override bool Equals(object obj) => Equals(obj as RandomSequence);

        public override int GetHashCode() => Sequence ^ Random.GetHashCode();

        public override string ToString() => Format();
    }

    public static class RandomSequenceExtensions
    {
        /// <summary>
        /// The following sequence number with a new random part; on null, the first one.
        /// </summary>
        public static RandomSequence Next(this RandomSequence sequence)
        {
            return RandomSequence.Create(sequence == null ? 1 : sequence.Sequence + 1);
        }
    }

    public static class ObjectExtensions
    {
        public static T ThrowIfNull<T>(this T value, string message) where T : class
        {
            if (value == null)
                throw new InvalidOperationException(message);
            return value;
        }
    }
}
