using System;

namespace System
{
    /// <summary>
    /// http://stackoverflow.com/a/17147584
    /// </summary>
    public static class TemperatureExtensionMethods
    {
        /// <summary>
        /// Converts a degrees in celsius to degrees in fahrenheit
        /// </summary>
        public static double ToFahrenheit(this float celsius)
        {
            // Widened to double so float and double inputs share one formula.
            return ToFahrenheit((double) celsius);
        }

        /// <summary>
        /// Converts a degrees in celsius to degrees in fahrenheit
        /// </summary>
        public static double ToFahrenheit(this double celsius)
        {
            // For example, 100 °C gives 212 °F and -40 °C gives -40 °F.
            return celsius * 1.8 + 32;
        }

        /// <summary>
        /// Converts a degrees in fahrenheit to degrees in celsius
        /// </summary>
        public static double ToCelsius(this float fahrenheit)
        {
            return ToCelsius((double) fahrenheit);
        }

        /// <summary>
        /// Converts a degrees in fahrenheit to degrees in celsius
        /// </summary>
        public static double ToCelsius(this double fahrenheit)
        {
            // Inverse of ToFahrenheit, so 212 °F gives 100 °C.
            return (fahrenheit - 32) / 1.8;
        }

        /// <summary>
        /// Calculates the dew point from the humidity.
        /// </summary>
        /// <param name="celsius">in celsius</param>
        /// <param name="humidity">in %</param>
        public static double DewPoint(this float celsius, float humidity)
        {
            return DewPoint((double) celsius, (double) humidity);
        }

        /// <summary>
        /// Calculates the dew point from the humidity.
        /// </summary>
        /// <param name="celsius">in celsius</param>
        /// <param name="humidity">in %</param>
        public static double DewPoint(this double celsius, double humidity)
        {
            const Single b = 17.27f;
            const Single c = 237.3f;
            // Magnus approximation with humidity turned from a percent into a fraction. At 100 %
            // the log term is 0, so 20 °C gives g = 20 / 257.3 ≈ 0.0777 and a dew point of 20 °C.
            // At 0 % the log is negative infinity and the result is not a finite number.
            double g = (Math.Log(humidity / 100) + (b * celsius / (c + celsius))) / b;
            return c * g / (1 - g);
        }

        /// <summary>
        /// Calculates the heatindex given the humidity and the temperature in C
        /// </summary>
        public static double HeatIndex(this float celsius, float humidity)
        {
            return HeatIndex((double) celsius, (double) humidity);
        }

        /// <summary>
        /// Calculates the heatindex given the humidity and the temperature in C
        /// </summary>
        public static double HeatIndex(this double celsius, double humidity)
        {
            // The regression below works in Fahrenheit, with humidity as a percent.
            double tempF = ToFahrenheit(celsius), heatIndex;
            heatIndex =
                (-42.379f + (2.04901523f * tempF) + (10.14333127f * humidity) + (-0.22475541f * tempF * humidity))
                + ((-0.00683783f * tempF * tempF)) + (-0.05481717f * humidity * humidity)
                + (0.00122874f * tempF * tempF * humidity)
                + (0.00085282f * tempF * humidity * humidity)
                + ((-0.00000199f * tempF * tempF * humidity * humidity));

            // The low-humidity correction applies only strictly between 80 and 112 °F. At exactly
            // 80 °F no branch runs and the regression value stays.
            if ((humidity < 13f) && ((80f < tempF) && (tempF < 112f)))
            {
                heatIndex -= ((13f - humidity) / 4f) *
                             (Single) Math.Sqrt((17f - Math.Abs(tempF - 95f)) / 17f);
            }
            else if ((humidity > 85f) && ((80f < tempF) && (tempF < 87f)))
            {
                // For example, 95 % at 82 °F adds (10 / 10) × (5 / 5) = 1 °F.
                heatIndex += ((humidity - 85f) / 10) * ((87f - tempF) / 5f);
            }
            else if (tempF < 80f)
            {
                // Below 80 °F the regression is replaced. For example, 68 °F at 50 % gives 0.5 ×
                // (68 + 61 + 0 + 4.7) = 66.85 °F.
                heatIndex =
                    0.5f *
                    (tempF + 61.0f + ((tempF - 68.0f) * 1.2f) + (humidity * 0.094f));
            }

            // Converted back, so callers get Celsius in and Celsius out.
            return heatIndex.ToCelsius();
        }
    }
}
