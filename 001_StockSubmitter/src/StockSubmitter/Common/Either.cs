#nullable enable
using System;
#nullable disable
namespace StockSubmitter.Common
{
    /// <summary>
    /// Simple and small implementation of Either, meaning that one piece of data must be either
    /// type 1 or type 2 (but since we do not have a discriminated union type that can be either null or
    /// either of the other types, left or right can always be null)
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    /// <typeparam name="T2"></typeparam>
    // ReSharper disable once InconsistentNaming
    internal class Either<T1, T2>
    {
        private readonly T1 left;
        private readonly T2 right;
        /// <summary>
        /// Asking for the side that was not set throws NullReferenceException. The stored value
        /// itself may still be null.
        /// </summary>
        public T1 Left => IsLeft ? left : throw new NullReferenceException("Left is queried for a right-value Either!");
        public T2 Right => !IsLeft ? right : throw new NullReferenceException("Right is queried for a left-value Either!");
        public bool IsLeft { get; }
        public bool IsRight => !IsLeft;
        /// <summary>
        /// When T1 and T2 are the same type, a call to either constructor is ambiguous and will not
        /// compile.
        /// </summary>
        public Either(T1 data)
        {
            left = data;
            // IsLeft is fixed at construction, and the side that was not chosen keeps its default
            // value.
            IsLeft = true;
        }
        public Either(T2 data)
        {
            right = data;
            IsLeft = false;
        }
    }
}
