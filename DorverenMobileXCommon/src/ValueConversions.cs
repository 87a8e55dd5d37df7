namespace Dorveren.MobileX.Common
{
    public static class ValueConversions
    {
        /// <summary>
        /// Calculates a value base on a value between 0.0 and 1.0, representing a 
        /// percentage, or a number greater than 1.0, representing an exact number.
        /// For example: 0 is calculated to 0, 0.1 with totalCount 100 is calulated to 10.
        /// 1 is calculated to totalCount (or 1 without a totalCount), and 90 is calculated to 90.
        /// </summary>
        /// <param name="value">A value between 0.0 and 1.0 or greater than 1.0</param>
        /// <param name="totalCount">If value requires a total count (value not greater than 1.0)</param>
        /// <returns>An integer value</returns>
        public static int CalculateEffectiveValue(double value, int totalCount = 0)
        {
            int effectiveValue = 1;

            // Without a total count, any value up to 1 (including 0 and negatives) gives 1.
            if (totalCount != 0 || value > 1)
            {
                if (value > 1)
                {
                    // Values above 1 are truncated, not rounded: 90.7 gives 90.
                    effectiveValue = (int)value;
                }
                else if (value == 0)
                {
                    effectiveValue = 0;
                }
                else if (value == 1)
                {
                    effectiveValue = totalCount;
                }
                else
                {
                    // Fractions are truncated and lifted to at least 1: 0.001 with totalCount 100
                    // gives 0, then 1. Negative values also end at 1.
                    effectiveValue = (int)(value * totalCount);
                    if (effectiveValue < 1)
                    {
                        effectiveValue = 1;
                    }
                }
            }

            return effectiveValue;
        }

        /// <summary>
        /// Calculate a value based on a value between 0.0 and 1.0, representing a
        /// percentage, or a number greater than 1.0, representing an exact number.
        /// For example: 0 is calculated to 0, 0.1 with totalCount 100 is calulated to 10.
        /// 1 is calculated to totalCount (or 1 without a totalCount), and 90 is calculated to 90.
        /// Test the result against a min and max value.
        /// </summary>
        /// <param name="value">A value between 0.0 and 1.0 or greater than 1.0</param>
        /// <param name="minValue">Calculated value must be greater than or equal to this</param>
        /// <param name="maxValue">Calculated value must be less than or equal to this</param>
        /// <param name="totalCount">If value requires a total count (value not greater than 1.0)</param>
        /// <returns>An integer value</returns>
        public static int CalculateEffectiveValue(double value, int minValue, int maxValue, int totalCount = 0)
        {
            int evaluatedValue = CalculateEffectiveValue(value, totalCount);

            // The minimum is applied first, so if minValue exceeds maxValue the result is
            // maxValue.
            if (evaluatedValue < minValue)
            {
                evaluatedValue = minValue;
            }
            if (evaluatedValue > maxValue)
            {
                evaluatedValue = maxValue;
            }
            return evaluatedValue;
        }
    }
}
