/*
 * Sorts colours into biomes by HSV: grey tones by brightness, dark colours as Barren, the rest by
 * hue band.
 */
using UnityEngine;

public static class Biomes
{
    public enum Biome
    {
        Grassland,
        Desert,
        Snow,
        Barren,
        Exotic
    }

    public static Biome GetBiome(Island.Settings.ColorMap colorMap)
    {
        Biome a = GetBiome(colorMap.a), b = GetBiome(colorMap.b), c = GetBiome(colorMap.c);
        // When a and c agree, that biome wins; otherwise b decides, e.g. Grassland, Desert, Snow
        // gives Desert.
        return a == c ? a : b;
    }

    public static Biome GetBiome(Color color)
    {
        Color.RGBToHSV(color, out float h, out float s, out float v);

        if (s < 0.2f)
        {
            return v > 0.7f ? Biome.Snow : Biome.Barren;
        }
        if (v < 0.25f)
        {
            return Biome.Barren;
        }
        if (h >= 0.05f && h < 0.17f)
        {
            return Biome.Desert;
        }
        if (h >= 0.17f && h < 0.45f)
        {
            return Biome.Grassland;
        }
        return Biome.Exotic;
    }
}
