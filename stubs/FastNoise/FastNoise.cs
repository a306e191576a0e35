// Stand-in for FastNoise: seeded 2-D simplex and cellular noise in [-1, 1] (default frequency 0.01; cellular returns the nearest cell's value).
using System;

public class FastNoise
{
    const float frequency = 0.01f;
    const float F2 = 0.36602540378f, G2 = 0.2113248654f;
    static readonly int[] gradX = { 1, -1, 1, -1, 1, -1, 0, 0 }, gradY = { 1, 1, -1, -1, 0, 0, 1, -1 };
    readonly int seed;

    /// <summary>
    /// The seed only feeds this stub's own hash, so values do not match the real FastNoise for the
    /// same seed. The frequency is fixed at 0.01 here, while the real class lets it be set.
    /// </summary>
    public FastNoise(int seed)
    {
        this.seed = seed;
    }

    int Hash(int x, int y)
    {
        unchecked
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du;
            h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            h = (h ^ (h >> 12)) * 0x297A2D39u;
            return (int)(h ^ (h >> 15));
        }
    }

    public float GetSimplex(float x, float y)
    {
        x *= frequency;
        y *= frequency;
        float s = (x + y) * F2;
        int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s);
        float t = (i + j) * G2;
        float x0 = x - (i - t), y0 = y - (j - t);
        int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
        float x1 = x0 - i1 + G2, y1 = y0 - j1 + G2, x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
        return 70f * (Corner(i, j, x0, y0) + Corner(i + i1, j + j1, x1, y1) + Corner(i + 1, j + 1, x2, y2)) / 1.0111f;
    }

    float Corner(int i, int j, float x, float y)
    {
        float t = 0.5f - x * x - y * y;
        if (t < 0)
        {
            return 0;
        }
        int g = Hash(i, j) & 7;
        t *= t;
        return t * t * (gradX[g] * x + gradY[g] * y);
    }

    public float GetCellular(float x, float y)
    {
        x *= frequency;
        y *= frequency;
        int xr = (int)Math.Round(x), yr = (int)Math.Round(y);
        float nearest = float.MaxValue;
        int cell = 0;
        for (int xi = xr - 1; xi <= xr + 1; xi++)
        {
            for (int yi = yr - 1; yi <= yr + 1; yi++)
            {
                int h = Hash(xi, yi);
                float dx = xi + ((h & 255) / 255f - 0.5f) * 0.9f - x, dy = yi + (((h >> 8) & 255) / 255f - 0.5f) * 0.9f - y;
                float d = dx * dx + dy * dy;
                if (d < nearest)
                {
                    nearest = d;
                    cell = h;
                }
            }
        }
        return ((cell >> 16) & 65535) / 32767.5f - 1f;
    }
}
