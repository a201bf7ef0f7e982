using System;


namespace CustomControl.Utils
{
    static class HelperExtensions
    {

        /// <summary>
        /// Clamps the specified value within a range.
        /// </summary>
        /// <param name="val">The value to clamp.</param>
        /// <param name="min">The minimum allowable value.</param>
        /// <param name="max">The maximum allowable value.</param>
        /// <returns>
		/// A value indicating the result of the <see cref="Clamp"/> method call.
        /// </returns>
	    public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // min is tested first, so if min exceeds max, values below min return min. A null
            // reference-type val throws NullReferenceException.
            if (val.CompareTo(min) < 0) return min;
            if (val.CompareTo(max) > 0) return max;
            return val;
        }

    }
}
