using System;
using System.Drawing;

internal partial class Module1
{
    internal static double aak()
    {
        // The smallest positive normal double, the start value of DrawImage's minimum.
        double result = 2.2250738585072014E-308;
        return result;
    }

    internal unsafe static void LoadImage(Graph* graph, Bitmap bmp)
    {
        int width = bmp.Width;
        int height = bmp.Height;
        byte* image = (byte*)Module1.NewArray((uint)(width * height));
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                Color colour = bmp.GetPixel(j, i);
                image[i * width + j] = (byte)((colour.R + colour.G + colour.B) / 3);
            }
        }
        *(int*)((IntPtr)graph + 28) = width;
        *(int*)((IntPtr)graph + 32) = height;
        *(byte**)((IntPtr)graph + 16) = image;
    }
}
