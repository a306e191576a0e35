/*
 * Easing curves over 0 to 1, each giving 0 at 0 and 1 at 1; only the exponential and elastic
 * curves clamp inputs outside that range.
 */
using System;

namespace Pigeon
{
    public static class EaseFunctions
    {
        public static float EaseInQuadratic(float x)
        {
            return x * x;
        }

        public static float EaseInOutQuadratic(float x)
        {
            // The two halves meet at x 0.5, where both give 0.5.
            return x < 0.5f ? 2f * x * x : 1f - MathF.Pow(-2f * x + 2f, 2f) / 2f;
        }

        public static float EaseOutCubic(float x)
        {
            return 1f - MathF.Pow(1f - x, 3f);
        }

        public static float EaseInQuartic(float x)
        {
            return x * x * x * x;
        }

        public static float EaseInOutQuartic(float x)
        {
            return x < 0.5f ? 8f * x * x * x * x : 1f - MathF.Pow(-2f * x + 2f, 4f) / 2f;
        }

        public static float EaseOutQuintic(float x)
        {
            return 1f - MathF.Pow(1f - x, 5f);
        }

        public static float EaseInOutQuintic(float x)
        {
            return x < 0.5f ? 16f * x * x * x * x * x : 1f - MathF.Pow(-2f * x + 2f, 5f) / 2f;
        }

        public static float EaseInOutExponential(float x)
        {
            // Clamped because the formula gives 2^-10 / 2, about 0.0005, at x 0 rather than
            // exactly 0.
            if (x <= 0f) return 0f;
            if (x >= 1f) return 1f;
            return x < 0.5f ? MathF.Pow(2f, 20f * x - 10f) / 2f : (2f - MathF.Pow(2f, -20f * x + 10f)) / 2f;
        }

        public static float EaseOutElastic(float x)
        {
            if (x <= 0f) return 0f;
            if (x >= 1f) return 1f;
            // Overshoots before settling: x 0.1 gives 0.5 * sin(π/6) + 1 = 1.25.
            return MathF.Pow(2f, -10f * x) * MathF.Sin((x * 10f - 0.75f) * (2f * MathF.PI / 3f)) + 1f;
        }
    }
}
