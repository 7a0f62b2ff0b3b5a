/*
 * Turns a bitmap into the cost graph of intelligent scissors and searches it. LoadImage stores a
 * grey copy in the graph block, and ComputeFeatures convolves it into five per-pixel buffers in
 * the scissors block. BuildGraph combines those buffers into eight weighted edges per pixel.
 * FindPaths then runs Dijkstra from a seed, leaving a parent index and a cost in each node;
 * TracePath walks those parents back from any pixel, and FillHistogram counts grey levels at the
 * end of the committed contour. Each step reads what the one before it stored, so the order is
 * fixed.
 */
using System;
using System.Drawing;

internal partial class Module1
{
    internal static double InitialDoubleMin()
    {
        // The smallest positive normal double, the start value of DrawImage's minimum.
        return 2.2250738585072014E-308;
    }

    /// <summary>
    /// Grey is the integer mean of the three channels, so (10, 20, 31) gives 61 / 3 = 20.
    /// </summary>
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
        // The cell grid is always odd-sized: kernel width 5 and kernel width 4 both give half 2
        // and a 5-by-5 grid. The three kernels are interleaved, three doubles per cell.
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
        // The image is padded by half pixels on every side, mirrored as the tests show, so every
        // window stays inside the buffer and border pixels need no special case.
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
                        // Cell (i, j) weights the pixel i rows down and j columns right of (x, y);
                        // the kernel is applied without flipping.
                        double value = padded[(y + half + i) * paddedWidth + (x + half + j)];
                        L += kernels[cell] * value;
                        X += kernels[cell + 1] * value;
                        Y += kernels[cell + 2] * value;
                    }
                }
                int p = y * width + x;
                // LoG is rounded to a short, while the gradients and their length stay doubles;
                // hypot gives 5 for components 3 and 4.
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
                // The four neighbours in the padded grid lie at q ± 1 and q ± (width + 2). A pixel
                // with LoG exactly zero is never marked because its product is 0, and on a tie
                // both pixels are marked. For example, 5 beside -3 marks the -3 pixel and leaves
                // fZ 1 at the 5.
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

    // Neighbour k of a pixel lies at (dx[k], dy[k]); odd k are diagonal.
    private static readonly int[] dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
    private static readonly int[] dy = { 0, 1, 1, 1, 0, -1, -1, -1 };

    /// <summary>
    /// Each pixel p owns eight 8-byte edges at nodes + p, with the target index at +0 and a short
    /// cost at +4. The static link cost of each direction also goes to links, and the direction
    /// cost goes to directions.
    /// </summary>
    internal unsafe static void BuildGraph(Graph* graph, Intelligent_scissors* scissors)
    {
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        int count = width * height;
        byte* image = *(byte**)((IntPtr)graph + 16);
        double* gx = *(double**)((IntPtr)scissors + 244);
        double* gy = *(double**)((IntPtr)scissors + 228);
        double* G = *(double**)((IntPtr)scissors + 252);
        byte* fZ = *(byte**)((IntPtr)scissors + 236);
        double wZ = *(double*)((IntPtr)scissors + 64);
        double wG = *(double*)((IntPtr)scissors + 72);
        double wD = *(double*)((IntPtr)scissors + 80);
        double wP = *(double*)((IntPtr)scissors + 88);
        Node* nodes = (Node*)Module1.NewArray((uint)(count * sizeof(Node)));
        Node_for_static_link_map* links = (Node_for_static_link_map*)Module1.NewArray((uint)(count * sizeof(Node_for_static_link_map)));
        Node_for_grad_direction* directions = (Node_for_grad_direction*)Module1.NewArray((uint)(count * sizeof(Node_for_grad_direction)));
        *(Node**)((IntPtr)graph + 76) = nodes;
        *(Node_for_static_link_map**)((IntPtr)graph + 124) = links;
        *(Node_for_grad_direction**)((IntPtr)graph + 132) = directions;
        *(Node***)((IntPtr)graph + 140) = (Node**)Module1.NewArray((uint)((8 * count + 1) * 8));
        // The heap stored above holds 8 * count + 1 pointers, because FindPaths pushes the seed
        // once and each settled node at most eight times. maxG makes the strongest gradient cost 0
        // and a flat pixel cost 1.
        double maxG = 0.0;
        for (int p = 0; p < count; p++)
        {
            maxG = Math.Max(maxG, G[p]);
        }
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int p = y * width + x;
                Module1.InitNodeForStaticLinkMap(links + p);
                Module1.InitNodeForGradDirection(directions + p);
                // Dp is the gradient turned a quarter turn, (gy, -gx) / G, a unit vector along the
                // edge; a zero gradient gives (0, 0).
                double Dpx = G[p] == 0.0 ? 0.0 : gy[p] / G[p];
                double Dpy = G[p] == 0.0 ? 0.0 : -gx[p] / G[p];
                for (int k = 0; k < 8; k++)
                {
                    // An edge to a neighbour outside the image keeps the state InitEdge gave it;
                    // FindPaths skips a target of -1.
                    Edge* edge = Module1.InitEdge((Edge*)((IntPtr)(nodes + p) + k * 8));
                    int qx = x + dx[k];
                    int qy = y + dy[k];
                    if (qx < 0 || qy < 0 || qx >= width || qy >= height)
                    {
                        continue;
                    }
                    int q = qy * width + qx;
                    double fG = 1.0 - G[q] / maxG;
                    if (k % 2 == 0)
                    {
                        // Even k are the straight neighbours, whose gradient cost is divided by
                        // √2: fG 1 becomes about 0.707.
                        fG /= Math.Sqrt(2.0);
                    }
                    double fP = Module1.LinearWeight(scissors, 0.0, 255.0, 256.0, image[q]);
                    // The link part is scaled by 1000 and rounded. It is stored per direction, and
                    // the edge cost adds round(1000 · wD · fD), so every edge weight is a whole
                    // number.
                    short link = (short)Module1.round((float)(1000.0 * (wZ * fZ[q] + wG * fG + wP * fP)));
                    double length = Math.Sqrt(dx[k] * dx[k] + dy[k] * dy[k]);
                    double Lx = dx[k] / length;
                    double Ly = dy[k] / length;
                    double Dqx = G[q] == 0.0 ? 0.0 : gy[q] / G[q];
                    double Dqy = G[q] == 0.0 ? 0.0 : -gx[q] / G[q];
                    // Flipping L makes Dp · L non-negative, so the first angle lies in [0, π/2]
                    // and the second in [0, π], which keeps fD in [0, 1]. Parallel directions give
                    // 0, and zero gradients at both ends give (π/2 + π/2) · 2 / (3π) = 2/3.
                    if (Dpx * Lx + Dpy * Ly < 0.0)
                    {
                        Lx = -Lx;
                        Ly = -Ly;
                    }
                    double fD = 2.0 / (3.0 * Math.PI) * (Acos(Dpx * Lx + Dpy * Ly) + Acos(Lx * Dqx + Ly * Dqy));
                    *(short*)((IntPtr)(links + p) + k * 2) = link;
                    *(double*)((IntPtr)(directions + p) + k * 8) = fD;
                    *(int*)edge = q;
                    *(short*)((IntPtr)edge + 4) = (short)(link + Module1.round((float)(1000.0 * wD * fD)));
                }
            }
        }
    }

    private static double Acos(double cosine)
    {
        // Rounding can carry a product of unit vectors just past +-1.
        return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine)));
    }

    /// <summary>
    /// This is Dijkstra with a lazy heap: every cost is reset to infinity, a node may sit in the
    /// heap several times, and stale copies are dropped by the settled flag at +68 when popped. The
    /// parent index at +64 stays -1 at the seed, and the cost is at +72.
    /// </summary>
    internal unsafe static void FindPaths(Graph* graph, int seed)
    {
        int count = *(int*)((IntPtr)graph + 28) * *(int*)((IntPtr)graph + 32);
        Node* nodes = *(Node**)((IntPtr)graph + 76);
        Node** heap = *(Node***)((IntPtr)graph + 140);
        // CompareNodes(a, b) is true when a costs more than b, so the cheapest node stays at the
        // root.
        Compare_nodes comparer = default(Compare_nodes);
        for (int p = 0; p < count; p++)
        {
            *(int*)((IntPtr)(nodes + p) + 64) = -1;
            *(int*)((IntPtr)(nodes + p) + 68) = 0;
            *(double*)((IntPtr)(nodes + p) + 72) = double.PositiveInfinity;
        }
        *(double*)((IntPtr)(nodes + seed) + 72) = 0.0;
        heap[0] = nodes + seed;
        int size = 1;
        while (size > 0)
        {
            // Pop the cheapest node: the last one takes the root's place and sinks.
            Node* node = heap[0];
            heap[0] = heap[--size];
            for (int i = 0, child; (child = 2 * i + 1) < size; i = child)
            {
                // The cheaper child is chosen, and sinking stops once the parent is no costlier,
                // so equal costs never swap.
                if (child + 1 < size && Module1.CompareNodes(&comparer, heap[child], heap[child + 1]))
                {
                    child++;
                }
                if (!Module1.CompareNodes(&comparer, heap[i], heap[child]))
                {
                    break;
                }
                Node* swap = heap[i];
                heap[i] = heap[child];
                heap[child] = swap;
            }
            // A node popped a second time already has its final cost.
            if (*(int*)((IntPtr)node + 68) != 0)
            {
                continue;
            }
            *(int*)((IntPtr)node + 68) = 1;
            for (int k = 0; k < 8; k++)
            {
                int to = *(int*)((IntPtr)node + k * 8);
                if (to == -1 || *(int*)((IntPtr)(nodes + to) + 68) != 0)
                {
                    continue;
                }
                double cost = *(double*)((IntPtr)node + 72) + *(short*)((IntPtr)node + k * 8 + 4);
                // Only a strictly cheaper cost relaxes, so among equal-cost paths the first one
                // found keeps the parent link.
                if (cost >= *(double*)((IntPtr)(nodes + to) + 72))
                {
                    continue;
                }
                *(double*)((IntPtr)(nodes + to) + 72) = cost;
                *(int*)((IntPtr)(nodes + to) + 64) = (int)(node - nodes);
                // Push it again and let it rise above every costlier parent.
                int i = size++;
                heap[i] = nodes + to;
                for (; i > 0 && Module1.CompareNodes(&comparer, heap[(i - 1) / 2], heap[i]); i = (i - 1) / 2)
                {
                    Node* swap = heap[i];
                    heap[i] = heap[(i - 1) / 2];
                    heap[(i - 1) / 2] = swap;
                }
            }
        }
    }

    /// <summary>
    /// The path lists the target first and the seed last, both included; a target whose parent is
    /// -1 yields a one-element path.
    /// </summary>
    internal unsafe static void TracePath(Graph* graph, std.vector* path, int target)
    {
        Module1.VectorClear(path);
        Node* nodes = *(Node**)((IntPtr)graph + 76);
        for (int p = target; p != -1; p = *(int*)((IntPtr)(nodes + p) + 64))
        {
            Module1.VectorPushBack(path, p);
        }
    }

    /// <summary>
    /// Counts the grey levels of the last length contour pixels, where length is the byte at
    /// scissors+215. With 16 pixels and length 32 the start is clamped to first and all 16 are
    /// counted.
    /// </summary>
    internal unsafe static void FillHistogram(Graph* graph, Intelligent_scissors* scissors)
    {
        byte* image = *(byte**)((IntPtr)graph + 16);
        int* first = *(int**)((IntPtr)scissors + 296 + 8);
        int* last = *(int**)((IntPtr)scissors + 296 + 16);
        for (int i = 0; i < 256; i++)
        {
            *(short*)((IntPtr)scissors + 4336 + i * 2) = 0;
        }
        int length = *(byte*)((IntPtr)scissors + 215);
        for (int* p = last - length < first ? first : last - length; p < last; p++)
        {
            *(short*)((IntPtr)scissors + 4336 + image[*p] * 2) += 1;
        }
    }
}
