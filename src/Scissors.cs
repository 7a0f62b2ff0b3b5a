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

    internal unsafe static void ComputeFeatures(Graph* graph, Intelligent_scissors* scissors)
    {
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        int kernel_width = *(byte*)((IntPtr)scissors + 210);
        int n = *(byte*)((IntPtr)scissors + 214);
        double sigma = *(double*)((IntPtr)scissors + 168);
        int half = kernel_width / 2;
        int cells = half * 2 + 1;
        // One kernel cell (i, j), row i and column j, is the integral over the pixel's square.
        double* kernels = (double*)Module1.NewArray((uint)(cells * cells * 3 * 8));
        for (int i = -half; i <= half; i++)
        {
            for (int j = -half; j <= half; j++)
            {
                int cell = ((i + half) * cells + (j + half)) * 3;
                kernels[cell] = Module1.Simpsons_rule_for_LoG(j - 0.5, j + 0.5, i - 0.5, i + 0.5, n, sigma);
                kernels[cell + 1] = Module1.Simpsons_rule_for_der_x_Gaussian(j - 0.5, j + 0.5, i - 0.5, i + 0.5, n, sigma);
                kernels[cell + 2] = Module1.Simpsons_rule_for_der_y_Gaussian(j - 0.5, j + 0.5, i - 0.5, i + 0.5, n, sigma);
            }
        }
        byte* padded = Module1.PadImage(graph, kernel_width, *(byte**)((IntPtr)graph + 16));
        int paddedWidth = width + half * 2;
        short* log = (short*)Module1.NewArray((uint)(width * height * 2));
        double* gx = (double*)Module1.NewArray((uint)(width * height * 8));
        double* gy = (double*)Module1.NewArray((uint)(width * height * 8));
        double* magnitude = (double*)Module1.NewArray((uint)(width * height * 8));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double L = 0.0;
                double X = 0.0;
                double Y = 0.0;
                for (int i = -half; i <= half; i++)
                {
                    for (int j = -half; j <= half; j++)
                    {
                        int cell = ((i + half) * cells + (j + half)) * 3;
                        double value = padded[(y + half + i) * paddedWidth + (x + half + j)];
                        L += kernels[cell] * value;
                        X += kernels[cell + 1] * value;
                        Y += kernels[cell + 2] * value;
                    }
                }
                int p = y * width + x;
                log[p] = (short)Module1.round((float)L);
                gx[p] = X;
                gy[p] = Y;
                magnitude[p] = Module1.hypot(X, Y);
            }
        }
        Module1.DeleteArray(kernels);
        Module1.DeleteArray(padded);
        // A zero crossing lies on the pixel of a sign change whose LoG value is nearer zero.
        short* P = Module1.PadImage(graph, 3, log);
        byte* fZ = (byte*)Module1.NewArray((uint)(width * height));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int q = (y + 1) * (width + 2) + (x + 1);
                fZ[y * width + x] = 1;
                foreach (int r in new int[] { q - 1, q + 1, q - width - 2, q + width + 2 })
                {
                    if (P[q] * P[r] < 0 && Module1.abs(P[q]) <= Module1.abs(P[r]))
                    {
                        fZ[y * width + x] = 0;
                    }
                }
            }
        }
        Module1.DeleteArray(P);
        *(short**)((IntPtr)scissors + 220) = log;
        *(double**)((IntPtr)scissors + 228) = gy;
        *(byte**)((IntPtr)scissors + 236) = fZ;
        *(double**)((IntPtr)scissors + 244) = gx;
        *(double**)((IntPtr)scissors + 252) = magnitude;
    }
}
