/*
 * Draws the marble backdrop: dark stone crossed by pale veins, from layered value noise. Rows are
 * shared across every core, which is also what makes it a fair processor benchmark. The noise
 * comes from a hash of the seed and the lattice point only, so a seed always gives the same image.
 */
namespace Drarimex.Core.Visual;

public static class MarbleGenerator
{
    private const int DefaultSeed = 1618;

    /// <summary>BGRA32 pixels, <paramref name="width"/> × <paramref name="height"/> × 4 bytes, top row first.</summary>
    /// <param name="seed">Picks the pattern; null gives the app's own backdrop.</param>
    public static byte[] Generate(int width, int height, int? seed)
    {
        var s = seed ?? DefaultSeed;
        var pixels = new byte[width * height * 4];
        // The pattern is scaled to the shorter side, so a wider image shows more stone, not
        // stretched stone.
        var scale = 4.0 / Math.Max(1, Math.Min(width, height));

        Parallel.For(0, height, y =>
        {
            var row = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                double u = x * scale, v = y * scale;
                var turbulence = Fractal(u, v, s);
                // Veins run diagonally and bend with the turbulence; the sharp power keeps them thin.
                var vein = Math.Pow(1 - Math.Abs(Math.Sin((u + v * 0.6 + turbulence * 3.2) * Math.PI)), 6);
                var cloud = Fractal(u * 0.5 + 7.3, v * 0.5 + 3.1, s + 1);
                var i = row + x * 4;
                pixels[i] = Channel(14 + cloud * 10 + vein * 120);      // blue
                pixels[i + 1] = Channel(15 + cloud * 12 + vein * 150);  // green
                pixels[i + 2] = Channel(18 + cloud * 14 + vein * 170);  // red
                pixels[i + 3] = 255;
            }
        });
        return pixels;
    }

    private static byte Channel(double value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>Five octaves of value noise, 0 to about 1.</summary>
    private static double Fractal(double x, double y, int seed)
    {
        double sum = 0, amplitude = 0.5;
        for (var octave = 0; octave < 5; octave++)
        {
            sum += amplitude * Noise(x, y, seed + octave * 101);
            x *= 2; y *= 2; amplitude *= 0.5;
        }
        return sum;
    }

    /// <summary>Smoothly blended random values at whole-number lattice points.</summary>
    private static double Noise(double x, double y, int seed)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        var top = Lerp(Lattice(x0, y0, seed), Lattice(x0 + 1, y0, seed), fx);
        var bottom = Lerp(Lattice(x0, y0 + 1, seed), Lattice(x0 + 1, y0 + 1, seed), fx);
        return Lerp(top, bottom, fy);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double Lattice(int x, int y, int seed)
    {
        unchecked
        {
            var h = (uint)(x * 374761393 + y * 668265263 + seed * 982451653);
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / (double)0xFFFFFF;
        }
    }
}
