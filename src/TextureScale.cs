/*
 * Resizes a texture's pixels by point or bilinear sampling and splits the output rows across
 * worker threads. ThreadedScale puts the source pixels and sizes in static fields and starts one
 * thread per row slice. It runs the last slice itself, then waits until every slice has bumped a
 * shared finish counter. Results go into one cached RGBAHalf texture reused by every call, so a
 * new call overwrites the previous result, and calls must not overlap.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

public class TextureScale
{
    /// <summary>
    /// Half-open output row range [start, end) for one worker, plus whether to gamma-convert its
    /// pixels.
    /// </summary>
    public class ThreadData
    {
        public int start;
        public int end;
        public bool applyGamma;

        public ThreadData(int s, int e, bool ag) { start = s; end = e; applyGamma = ag; }
    }

    /// <summary>
    /// Shared by all workers during one scale; w is the source width and w2 the output width, both
    /// in pixels.
    /// </summary>
    private static Color[] texColors;
    private static Color[] newColors;
    private static int w;
    private static float ratioX;
    private static float ratioY;
    private static int w2;
    /// <summary>
    /// Counts finished slices; workers increment it concurrently, so every increment is taken under
    /// mutex.
    /// </summary>
    private static int finishCount;
    private static Mutex mutex;

    private static Texture2D cachedTex;

    public static void ClearCache()
    {
        UnityEngine.Object.Destroy(cachedTex);
        cachedTex = null;
    }

    /// <summary>
    /// Returns the single cached texture, resizing it in place when the size differs, or creating
    /// it on first use and after ClearCache.
    /// </summary>
    private static Texture2D getCachedTex(int width, int height)
    {
        if (cachedTex != null)
        {
            if (cachedTex.width != width || cachedTex.height != height)
            {
                cachedTex.Reinitialize(width, height);
            }
        }

        if (cachedTex == null)
        {
            cachedTex = new Texture2D(width, height, TextureFormat.RGBAHalf, false);
            cachedTex.name = "CB_TextureScalerCache";
        }

        return cachedTex;
    }


    public static Texture2D Point(Texture2D tex, int newWidth, int newHeight, bool applyGamma)
    {
        return ThreadedScale(tex, newWidth, newHeight, false, applyGamma);
    }

    public static Texture2D Bilinear(Texture2D tex, int newWidth, int newHeight, bool applyGamma)
    {
        return ThreadedScale(tex, newWidth, newHeight, true, applyGamma);
    }

    private static Texture2D ThreadedScale(Texture2D tex, int newWidth, int newHeight, bool useBilinear, bool applyGamma)
    {

        texColors = tex.GetPixels();
        newColors = new Color[newWidth * newHeight];
        if (useBilinear)
        {
            // Bilinear ratios use size minus one, so the highest sample stays below the last
            // source column and xFloor + 1 is a valid index: 101 source columns to 50 output gives
            // ratio 2, and x = 49 reads columns 98 and 99.
            ratioX = 1.0f / ((float)newWidth / (tex.width - 1));
            ratioY = 1.0f / ((float)newHeight / (tex.height - 1));
        }
        else
        {
            // Point ratios use the full size: 100 columns to 50 gives 2, so output x reads source
            // column 2x.
            ratioX = ((float)tex.width) / newWidth;
            ratioY = ((float)tex.height) / newHeight;
        }
        w = tex.width;
        w2 = newWidth;
        var texture = getCachedTex(newWidth, newHeight);
        // Never more slices than output rows. Example: 10 rows on 4 cores gives a slice of 2;
        // threads take rows 0–2, 2–4 and 4–6, and the calling thread does 6–10, remainder
        // included.
        var cores = Mathf.Min(SystemInfo.processorCount, newHeight);
        var slice = newHeight / cores;

        finishCount = 0;
        if (mutex == null)
        {
            mutex = new Mutex(false);
        }
        if (cores > 1)
        {
            int i = 0;
            for (i = 0; i < cores - 1; i++)
            {
                ThreadData threadData = new ThreadData(slice * i, slice * (i + 1), applyGamma);
                Thread thread = new Thread(useBilinear ? new ParameterizedThreadStart(BilinearScale) : new ParameterizedThreadStart(PointScale));
                thread.Start(threadData);
            }
            ThreadData threadData2 = new ThreadData(slice * i, newHeight, applyGamma);
            if (useBilinear)
            {
                BilinearScale(threadData2);
            }
            else
            {
                PointScale(threadData2);
            }

            // Sleeps in 1 ms steps until all slices, the caller's own included, have reported.
            while (finishCount < cores)
            {
                Thread.Sleep(1);
            }
        }
        else
        {
            ThreadData threadData = new ThreadData(0, newHeight, applyGamma);
            if (useBilinear)
            {
                BilinearScale(threadData);
            }
            else
            {
                PointScale(threadData);
            }
        }

        texture.SetPixels(newColors);

        // The shared arrays are released once the pixels are copied into the texture.
        texColors = null;
        newColors = null;

        return texture;
    }

    public static void BilinearScale(System.Object obj)
    {
        ThreadData threadData = (ThreadData)obj;
        for (var y = threadData.start; y < threadData.end; y++)
        {
            // y1 and y2 are the start indices of the two source rows around the sample row.
            int yFloor = (int)Mathf.Floor(y * ratioY);
            var y1 = yFloor * w;
            var y2 = (yFloor + 1) * w;
            var yw = y * w2;

            for (var x = 0; x < w2; x++)
            {
                int xFloor = (int)Mathf.Floor(x * ratioX);
                var xLerp = x * ratioX - xFloor;
                // Interpolates along both rows first, then between them by the fractional row
                // position; both fractions fall in [0, 1), so the unclamped lerp gives ordinary
                // blends.
                Color c = ColorLerpUnclamped(ColorLerpUnclamped(texColors[y1 + xFloor], texColors[y1 + xFloor + 1], xLerp),
                    ColorLerpUnclamped(texColors[y2 + xFloor], texColors[y2 + xFloor + 1], xLerp),
                    y * ratioY - yFloor);
                newColors[yw + x] = threadData.applyGamma ? c.gamma : c;
            }
        }

        // Reporting happens only after the whole slice is written, so the waiting caller sees
        // complete rows.
        mutex.WaitOne();
        finishCount++;
        mutex.ReleaseMutex();
    }

    public static void PointScale(System.Object obj)
    {
        ThreadData threadData = (ThreadData)obj;
        for (var y = threadData.start; y < threadData.end; y++)
        {
            // thisY is the start index of the source row at or below the scaled position; the
            // column offset is added before truncating to an index.
            var thisY = (int)(ratioY * y) * w;
            var yw = y * w2;
            for (var x = 0; x < w2; x++)
            {
                Color temp = texColors[(int)(thisY + ratioX * x)];
                newColors[yw + x] = threadData.applyGamma ? temp.gamma : temp;
            }
        }

        mutex.WaitOne();
        finishCount++;
        mutex.ReleaseMutex();
    }

    /// <summary>
    /// Per-channel linear interpolation, with the factor left unclamped.
    /// </summary>
    private static Color ColorLerpUnclamped(Color c1, Color c2, float value)
    {
        return new Color(c1.r + (c2.r - c1.r) * value,
                          c1.g + (c2.g - c1.g) * value,
                          c1.b + (c2.b - c1.b) * value,
                          c1.a + (c2.a - c1.a) * value);
    }
}
