/*
 * Boxes a string, int, float, bool or string array in one object, with implicit conversions in
 * both directions and typed Equals overloads, so values of mixed types can be stored and compared
 * through a single type.
 */
namespace PELRILOR.Base {
    public class sDynamic : System.IEquatable<string>, System.IEquatable<int>, System.IEquatable<float>, System.IEquatable<string[]>, System.IEquatable<bool> {
        public sDynamic(object p) { b = p; }

        public static implicit operator sDynamic(string d) => new sDynamic(d);
        /// <summary>
        /// Converting to string never fails on type: any non-string value goes through ToString, so
        /// a stored 3 becomes "3".
        /// </summary>
        public static implicit operator string(sDynamic d) { if (d.b is string) { return (string) d.b; } else return d.b.ToString();  }

        public static implicit operator sDynamic(int d) => new sDynamic(d);
        /// <summary>
        /// The int, float, bool and array conversions unbox directly, so a value stored as another
        /// type throws InvalidCastException; a stored int is not read as a float.
        /// </summary>
        public static implicit operator int     (sDynamic d) => (int)d.b;

        public static implicit operator sDynamic(float d) => new (d);
        public static implicit operator float   (sDynamic d) => (float)d.b;

        public static implicit operator sDynamic(bool d) => new (d);
        public static implicit operator bool   (sDynamic d) => (bool)d.b;

        public static implicit operator sDynamic(string[] d) => new (d);
        public static implicit operator string[]   (sDynamic d) => (string[])d.b;

        public bool is_int { get => b is int; }

        private object b;

        /// <summary>
        /// Each Equals returns false unless the stored value has exactly the matching type.
        /// </summary>
        public bool Equals(string  other) => b is string   && (b as string) == other;
        public bool Equals(int     other) => b is   int    && (int)         b == other;
        public bool Equals(float   other) => b is   float  && (float)       b == other;
        /// <summary>
        /// Arrays compare by reference, so two arrays with the same contents are not equal.
        /// </summary>
        public bool Equals(string[]other) => b is   string[]&& (string[])    b == other;
        public bool Equals(bool other)    => b is   bool   && (bool)        b == other;
    }
}
