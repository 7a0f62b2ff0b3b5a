/*
 * Binds C runtime math and allocation functions, then builds numeric and image helpers on them for
 * an edge-tracing program, and starts its window. Three composite Simpson integrators evaluate a
 * Laplacian-of-Gaussian kernel and two Gaussian derivative kernels over a grid. Raw image buffers
 * are mirror-padded, and any buffer can be drawn to a Bitmap as a stretched grayscale image.
 * Native structs are filled, reset and freed by writing at fixed byte offsets. Memory from
 * NewArray (malloc) is owned by the caller and must be released with DeleteArray (free).
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using skuska;

internal partial class Module1
{
    /// <summary>
    /// Uses the ThisCall convention, so the container pointer is passed as the instance.
    /// VectorClear calls it before the element range is destroyed.
    /// </summary>
    [DllImport("msvcr80d.dll", CallingConvention = CallingConvention.ThisCall, PreserveSig = true, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void OrphanAll(std._Container_base12* container);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80D.dll", EntryPoint = "fabs", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern double fabs(double x);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80D.dll", EntryPoint = "exp", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern double exp(double x);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80D.dll", EntryPoint = "_hypot", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern double _hypot(double x, double y);

    /// <summary>
    /// Every pointer from NewArray must come back here. Under the C standard, freeing null does
    /// nothing, and the Free*Buffers methods depend on this when they are called again after
    /// zeroing their pointer fields.
    /// </summary>
    [DllImport("MSVCR80D.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void DeleteArray(void* memory);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80D.dll", EntryPoint = "roundf", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern float roundf(float x);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80D.dll", EntryPoint = "pow", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern double pow(double x, double y);

    /// <summary>
    /// malloc returns memory that is not zeroed. Callers here write every element before they read
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80D.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal unsafe static extern void* NewArray(uint size);

    internal static double hypot(double x, double y)
    {
        return Module1._hypot(x, y);
    }

    internal static double abs(double _X)
    {
        return Module1.fabs(_X);
    }

    /// <summary>
    /// An int exponent selects this overload over the native pow, so a call such as pow(sigma, 4)
    /// goes through PowInt.
    /// </summary>
    internal static double pow(double _X, int _Y)
    {
        return Module1.PowInt(_X, _Y);
    }

    /// <summary>
    /// The C roundf rounds halves away from zero, so 2.5f gives 3 and -2.5f gives -3.
    /// </summary>
    internal static float round(float _X)
    {
        return Module1.roundf(_X);
    }

    /// <summary>
    /// Starting minimum for the byte scan in DrawImage.
    /// </summary>
    internal static byte InitialByteMin()
    {
        return 0;
    }

    /// <summary>
    /// Starting minimum for the short scan in DrawImage.
    /// </summary>
    internal static short InitialShortMin()
    {
        return 0;
    }

    /// <summary>
    /// Computes -(1/(πσ⁴))·(1 - r²/(2σ²))·e^(-r²/(2σ²)) with r² = x² + y². At the origin with σ = 1
    /// this is -1/π ≈ -0.318. The sign flips where r² = 2σ².
    /// </summary>
    internal static double LoG_function(double x, double y, double sigma)
    {
        return -(1.0 / (Math.PI * Module1.pow(sigma, 4))) * (1.0 - (Module1.pow(x, 2) + Module1.pow(y, 2)) / (2.0 * Module1.pow(sigma, 2))) * Module1.exp(-(Module1.pow(x, 2) + Module1.pow(y, 2)) / (2.0 * Module1.pow(sigma, 2)));
    }

    /// <summary>
    /// Computes -x·e^(-r²/(2σ²))/(2πσ²). This is odd in x, so a window symmetric about x = 0
    /// integrates to zero. For x = 1, y = 0, σ = 1 it gives -e^(-0.5)/(2π) ≈ -0.0965.
    /// </summary>
    internal static double Gaussian_der_x(double x, double y, double sigma)
    {
        return -(x * Module1.exp(-(Module1.pow(x, 2) + Module1.pow(y, 2)) / (2.0 * Module1.pow(sigma, 2)))) / (2.0 * Math.PI * Module1.pow(sigma, 2));
    }

    /// <summary>
    /// Same as Gaussian_der_x with y as the factor, so the value is odd in y.
    /// </summary>
    internal static double Gaussian_der_y(double x, double y, double sigma)
    {
        return -(y * Module1.exp(-(Module1.pow(x, 2) + Module1.pow(y, 2)) / (2.0 * Module1.pow(sigma, 2)))) / (2.0 * Math.PI * Module1.pow(sigma, 2));
    }

    /// <summary>
    /// Returns room for 2n+1 doubles, one per grid node; for example, n = 4 gives 9 doubles (72
    /// bytes). 536870911 is the largest count whose byte size (×8) fits in a uint. Past it,
    /// uint.MaxValue is requested, so the product cannot wrap to a small size.
    /// </summary>
    internal unsafe static double* AllocateDoubles(int n)
    {
        uint count = (uint)(n * 2 + 1);
        uint size;
        if (count <= 536870911u)
        {
            size = count * 8u;
        }
        else
        {
            size = uint.MaxValue;
        }
        return (double*)Module1.NewArray(size);
    }

    /// <summary>
    /// Composite 2-D Simpson rule with 2n intervals per axis. Each node's weight is the product of
    /// the 1-D weights 1,4,2,…,2,4,1, and the total is scaled by h²/9. With n = 1 the 3×3 weights
    /// are [1,4,1],[4,16,4],[1,4,1], which sum to 36, so a constant 1 integrates to 4h² = (b-a)².
    /// Both axes use the step h from (b-a), so the y nodes reach d only when d-c equals b-a. n must
    /// be at least 1, since n = 0 divides by zero in h.
    /// </summary>
    internal unsafe static double Simpsons_rule_for_LoG(double a, double b, double c, double d, int n, double sigma)
    {
        double h = (b - a) / (double)(2 * n);
        double* x_array = Module1.AllocateDoubles(n);
        double* y_array = Module1.AllocateDoubles(n);
        double integral = 0.0;
        // Edge sums are named by their edge (x = a or b, y = c or d) and the parity of the grid
        // index along it, inside sums by the parities of the x and then the y index.
        double sum_a_odd = 0.0;
        double sum_a_even = 0.0;
        double sum_b_odd = 0.0;
        double sum_b_even = 0.0;
        double sum_c_odd = 0.0;
        double sum_d_odd = 0.0;
        double sum_c_even = 0.0;
        double sum_d_even = 0.0;
        double sum_inside_odd_odd = 0.0;
        double sum_inside_odd_even = 0.0;
        double sum_inside_even_odd = 0.0;
        double sum_inside_even_even = 0.0;
        for (int i = 0; i <= 2 * n; i++)
        {
            // Node i along each axis is the start plus i steps, filling indices 0..2n of both
            // arrays.
            x_array[i] = a + (double)i * h;
            y_array[i] = c + (double)i * h;
        }
        // Odd nodes along the edge x = a take weight 4. There are n of them: 1, 3, …, 2n-1.
        for (int i = 1; i <= n; i++)
        {
            sum_a_odd += Module1.LoG_function(a, y_array[2 * i - 1], sigma);
        }
        // Even nodes strictly inside the edge (2, 4, …, 2n-2) take weight 2, hence n-1 terms.
        // Corners are added separately in the final sum.
        for (int i = 1; i <= n - 1; i++)
        {
            sum_a_even += Module1.LoG_function(a, y_array[2 * i], sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_b_odd += Module1.LoG_function(b, y_array[2 * i - 1], sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_b_even += Module1.LoG_function(b, y_array[2 * i], sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_c_odd += Module1.LoG_function(x_array[2 * i - 1], c, sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_d_odd += Module1.LoG_function(x_array[2 * i - 1], d, sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_c_even += Module1.LoG_function(x_array[2 * i], c, sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_d_even += Module1.LoG_function(x_array[2 * i], d, sigma);
        }
        // j walks x and i walks y. Odd-by-odd inner nodes weigh 4·4 = 16, mixed nodes 4·2 = 8, and
        // even-by-even nodes 2·2 = 4.
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                sum_inside_odd_odd += Module1.LoG_function(x_array[2 * j - 1], y_array[2 * i - 1], sigma);
            }
        }
        for (int i = 1; i <= n - 1; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                sum_inside_odd_even += Module1.LoG_function(x_array[2 * j - 1], y_array[2 * i], sigma);
            }
        }
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= n - 1; j++)
            {
                sum_inside_even_odd += Module1.LoG_function(x_array[2 * j], y_array[2 * i - 1], sigma);
            }
        }
        for (int i = 1; i <= n - 1; i++)
        {
            for (int j = 1; j <= n - 1; j++)
            {
                sum_inside_even_even += Module1.LoG_function(x_array[2 * j], y_array[2 * i], sigma);
            }
        }
        // The four corners weigh 1 each. The factors applied to every sum match the weights
        // described for each loop.
        integral = h * h / 9.0 * (Module1.LoG_function(a, c, sigma) + Module1.LoG_function(a, d, sigma) + Module1.LoG_function(b, c, sigma) + Module1.LoG_function(b, d, sigma) + 4.0 * sum_a_odd + 2.0 * sum_a_even + 4.0 * sum_b_odd + 2.0 * sum_b_even + 4.0 * sum_c_odd + 4.0 * sum_d_odd + 2.0 * sum_c_even + 2.0 * sum_d_even + 16.0 * sum_inside_odd_odd + 8.0 * sum_inside_odd_even + 8.0 * sum_inside_even_odd + 4.0 * sum_inside_even_even);
        // Both node arrays are released only after the last read of them, in the line above.
        Module1.DeleteArray(x_array);
        Module1.DeleteArray(y_array);
        return integral;
    }

    /// <summary>
    /// Same grid, weights and allocation as Simpsons_rule_for_LoG, with Gaussian_der_x as the
    /// integrand.
    /// </summary>
    internal unsafe static double Simpsons_rule_for_der_x_Gaussian(double a, double b, double c, double d, int n, double sigma)
    {
        double h = (b - a) / (double)(2 * n);
        double* x_array = Module1.AllocateDoubles(n);
        double* y_array = Module1.AllocateDoubles(n);
        double integral = 0.0;
        double sum_a_odd = 0.0;
        double sum_a_even = 0.0;
        double sum_b_odd = 0.0;
        double sum_b_even = 0.0;
        double sum_c_odd = 0.0;
        double sum_d_odd = 0.0;
        double sum_c_even = 0.0;
        double sum_d_even = 0.0;
        double sum_inside_odd_odd = 0.0;
        double sum_inside_odd_even = 0.0;
        double sum_inside_even_odd = 0.0;
        double sum_inside_even_even = 0.0;
        for (int i = 0; i <= 2 * n; i++)
        {
            x_array[i] = a + (double)i * h;
            y_array[i] = c + (double)i * h;
        }
        for (int i = 1; i <= n; i++)
        {
            sum_a_odd += Module1.Gaussian_der_x(a, y_array[2 * i - 1], sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_a_even += Module1.Gaussian_der_x(a, y_array[2 * i], sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_b_odd += Module1.Gaussian_der_x(b, y_array[2 * i - 1], sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_b_even += Module1.Gaussian_der_x(b, y_array[2 * i], sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_c_odd += Module1.Gaussian_der_x(x_array[2 * i - 1], c, sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_d_odd += Module1.Gaussian_der_x(x_array[2 * i - 1], d, sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_c_even += Module1.Gaussian_der_x(x_array[2 * i], c, sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_d_even += Module1.Gaussian_der_x(x_array[2 * i], d, sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                sum_inside_odd_odd += Module1.Gaussian_der_x(x_array[2 * j - 1], y_array[2 * i - 1], sigma);
            }
        }
        for (int i = 1; i <= n - 1; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                sum_inside_odd_even += Module1.Gaussian_der_x(x_array[2 * j - 1], y_array[2 * i], sigma);
            }
        }
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= n - 1; j++)
            {
                sum_inside_even_odd += Module1.Gaussian_der_x(x_array[2 * j], y_array[2 * i - 1], sigma);
            }
        }
        for (int i = 1; i <= n - 1; i++)
        {
            for (int j = 1; j <= n - 1; j++)
            {
                sum_inside_even_even += Module1.Gaussian_der_x(x_array[2 * j], y_array[2 * i], sigma);
            }
        }
        integral = h * h / 9.0 * (Module1.Gaussian_der_x(a, c, sigma) + Module1.Gaussian_der_x(a, d, sigma) + Module1.Gaussian_der_x(b, c, sigma) + Module1.Gaussian_der_x(b, d, sigma) + 4.0 * sum_a_odd + 2.0 * sum_a_even + 4.0 * sum_b_odd + 2.0 * sum_b_even + 4.0 * sum_c_odd + 4.0 * sum_d_odd + 2.0 * sum_c_even + 2.0 * sum_d_even + 16.0 * sum_inside_odd_odd + 8.0 * sum_inside_odd_even + 8.0 * sum_inside_even_odd + 4.0 * sum_inside_even_even);
        Module1.DeleteArray(x_array);
        Module1.DeleteArray(y_array);
        return integral;
    }

    /// <summary>
    /// Same grid, weights and allocation as Simpsons_rule_for_LoG, with Gaussian_der_y as the
    /// integrand.
    /// </summary>
    internal unsafe static double Simpsons_rule_for_der_y_Gaussian(double a, double b, double c, double d, int n, double sigma)
    {
        double h = (b - a) / (double)(2 * n);
        double* x_array = Module1.AllocateDoubles(n);
        double* y_array = Module1.AllocateDoubles(n);
        double integral = 0.0;
        double sum_a_odd = 0.0;
        double sum_a_even = 0.0;
        double sum_b_odd = 0.0;
        double sum_b_even = 0.0;
        double sum_c_odd = 0.0;
        double sum_d_odd = 0.0;
        double sum_c_even = 0.0;
        double sum_d_even = 0.0;
        double sum_inside_odd_odd = 0.0;
        double sum_inside_odd_even = 0.0;
        double sum_inside_even_odd = 0.0;
        double sum_inside_even_even = 0.0;
        for (int i = 0; i <= 2 * n; i++)
        {
            x_array[i] = a + (double)i * h;
            y_array[i] = c + (double)i * h;
        }
        for (int i = 1; i <= n; i++)
        {
            sum_a_odd += Module1.Gaussian_der_y(a, y_array[2 * i - 1], sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_a_even += Module1.Gaussian_der_y(a, y_array[2 * i], sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_b_odd += Module1.Gaussian_der_y(b, y_array[2 * i - 1], sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_b_even += Module1.Gaussian_der_y(b, y_array[2 * i], sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_c_odd += Module1.Gaussian_der_y(x_array[2 * i - 1], c, sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            sum_d_odd += Module1.Gaussian_der_y(x_array[2 * i - 1], d, sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_c_even += Module1.Gaussian_der_y(x_array[2 * i], c, sigma);
        }
        for (int i = 1; i <= n - 1; i++)
        {
            sum_d_even += Module1.Gaussian_der_y(x_array[2 * i], d, sigma);
        }
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                sum_inside_odd_odd += Module1.Gaussian_der_y(x_array[2 * j - 1], y_array[2 * i - 1], sigma);
            }
        }
        for (int i = 1; i <= n - 1; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                sum_inside_odd_even += Module1.Gaussian_der_y(x_array[2 * j - 1], y_array[2 * i], sigma);
            }
        }
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= n - 1; j++)
            {
                sum_inside_even_odd += Module1.Gaussian_der_y(x_array[2 * j], y_array[2 * i - 1], sigma);
            }
        }
        for (int i = 1; i <= n - 1; i++)
        {
            for (int j = 1; j <= n - 1; j++)
            {
                sum_inside_even_even += Module1.Gaussian_der_y(x_array[2 * j], y_array[2 * i], sigma);
            }
        }
        integral = h * h / 9.0 * (Module1.Gaussian_der_y(a, c, sigma) + Module1.Gaussian_der_y(a, d, sigma) + Module1.Gaussian_der_y(b, c, sigma) + Module1.Gaussian_der_y(b, d, sigma) + 4.0 * sum_a_odd + 2.0 * sum_a_even + 4.0 * sum_b_odd + 2.0 * sum_b_even + 4.0 * sum_c_odd + 4.0 * sum_d_odd + 2.0 * sum_c_even + 2.0 * sum_d_even + 16.0 * sum_inside_odd_odd + 8.0 * sum_inside_odd_even + 8.0 * sum_inside_even_odd + 4.0 * sum_inside_even_even);
        Module1.DeleteArray(x_array);
        Module1.DeleteArray(y_array);
        return integral;
    }

    /// <summary>
    /// Writes -1 into eight consecutive 16-bit slots, covering the first 16 bytes of the node, and
    /// returns the same pointer.
    /// </summary>
    internal unsafe static Node_for_static_link_map* InitNodeForStaticLinkMap(Node_for_static_link_map* node)
    {
        for (int i = 0; i < 8; i++)
        {
            *(short*)((IntPtr)node + i * 2) = -1;
        }
        return node;
    }

    /// <summary>
    /// Writes -1.0 into eight consecutive doubles, covering the first 64 bytes of the node, and
    /// returns the same pointer.
    /// </summary>
    internal unsafe static Node_for_grad_direction* InitNodeForGradDirection(Node_for_grad_direction* node)
    {
        for (int i = 0; i < 8; i++)
        {
            *(double*)((IntPtr)node + i * 8) = -1.0;
        }
        return node;
    }

    /// <summary>
    /// Stores R, G and B as single bytes at offsets 0, 1 and 2. In the default unchecked context
    /// only the low 8 bits survive, so 255 keeps the bit pattern 0xFF and 256 becomes 0.
    /// </summary>
    internal unsafe static void SetRGBcolor(RGBcolor* color, int R, int G, int B)
    {
        *(sbyte*)color = (sbyte)R;
        *(sbyte*)((IntPtr)color + 1) = (sbyte)G;
        *(sbyte*)((IntPtr)color + 2) = (sbyte)B;
    }

    /// <summary>
    /// Sets a 32-bit -1 at offset 0 and a 16-bit 0 at offset 4, then returns the same pointer.
    /// </summary>
    internal unsafe static Edge* InitEdge(Edge* edge)
    {
        *(int*)edge = -1;
        *(short*)((IntPtr)edge + 4) = 0;
        return edge;
    }

    /// <summary>
    /// Frees five buffers held in the graph and zeroes each 8-byte pointer field, so a repeated
    /// call passes null to free.
    /// </summary>
    internal unsafe static void FreeGraphBuffers(Graph* graph)
    {
        Module1.DeleteArray(*(void**)((IntPtr)graph + 16));
        *(long*)((IntPtr)graph + 16) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)graph + 76));
        *(long*)((IntPtr)graph + 76) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)graph + 124));
        *(long*)((IntPtr)graph + 124) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)graph + 132));
        *(long*)((IntPtr)graph + 132) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)graph + 140));
        *(long*)((IntPtr)graph + 140) = 0L;
    }

    /// <summary>
    /// Returns a new buffer, owned by the caller, that adds half = kernel_width/2 pixels on each
    /// side, filled by mirror reflection that repeats the edge pixel. With half = 2, the padded
    /// rows read image rows 1,0,0,1,2,… The column pass runs over every padded row after the row
    /// pass, so the corners reflect rows that are already padded. Together the passes write every
    /// cell of the malloc buffer. half is held in a byte, so kernel_width/2 above 255 wraps.
    /// </summary>
    internal unsafe static short* PadImage(Graph* graph, int kernel_width, short* img)
    {
        byte half = (byte)(kernel_width / 2);
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        int paddedWidth = width + half * 2;
        int paddedHeight = height + half * 2;
        uint count = (uint)(paddedWidth * paddedHeight);
        uint size;
        // 2147483647 is the largest element count whose byte size (×2) fits in a uint.
        if (count <= 2147483647u)
        {
            size = count * 2u;
        }
        else
        {
            size = uint.MaxValue;
        }
        short* ptr = (short*)Module1.NewArray(size);
        for (int i = half; i < height + half; i++)
        {
            for (int j = half; j < width + half; j++)
            {
                // Width and height are read from the graph, so img must hold at least width×height
                // values in row-major order.
                ptr[i * paddedWidth + j] = img[(i - half) * width + (j - half)];
            }
        }
        for (int k = 1; k <= half; k++)
        {
            for (int l = half; l < width + half; l++)
            {
                // Top and bottom pad rows are filled only across the image columns. The side
                // columns are filled next.
                ptr[(half - k) * paddedWidth + l] = ptr[(half + k - 1) * paddedWidth + l];
                ptr[(height + half + k - 1) * paddedWidth + l] = ptr[(height + half - k) * paddedWidth + l];
            }
        }
        for (int m = 1; m <= half; m++)
        {
            for (int n = 0; n < paddedHeight; n++)
            {
                ptr[n * paddedWidth + (half - m)] = ptr[n * paddedWidth + (half + m - 1)];
                ptr[n * paddedWidth + (width + half + m - 1)] = ptr[n * paddedWidth + (width + half - m)];
            }
        }
        return ptr;
    }

    internal unsafe static byte* PadImage(Graph* graph, int kernel_width, byte* img)
    {
        byte half = (byte)(kernel_width / 2);
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        int paddedWidth = width + half * 2;
        int paddedHeight = height + half * 2;
        // For bytes the element count equals the byte size, so no scaling guard is needed.
        byte* ptr = (byte*)Module1.NewArray((uint)(paddedWidth * paddedHeight));
        for (int i = half; i < height + half; i++)
        {
            for (int j = half; j < width + half; j++)
            {
                ptr[i * paddedWidth + j] = img[(i - half) * width + (j - half)];
            }
        }
        for (int k = 1; k <= half; k++)
        {
            for (int l = half; l < width + half; l++)
            {
                ptr[(half - k) * paddedWidth + l] = ptr[(half + k - 1) * paddedWidth + l];
                ptr[(height + half + k - 1) * paddedWidth + l] = ptr[(height + half - k) * paddedWidth + l];
            }
        }
        for (int m = 1; m <= half; m++)
        {
            for (int n = 0; n < paddedHeight; n++)
            {
                ptr[n * paddedWidth + (half - m)] = ptr[n * paddedWidth + (half + m - 1)];
                ptr[n * paddedWidth + (width + half + m - 1)] = ptr[n * paddedWidth + (width + half - m)];
            }
        }
        return ptr;
    }

    /// <summary>
    /// Scans once for the extremes, then maps each value to a gray level. The pixel at column j,
    /// row i comes from img[i*width+j]. The bitmap must be at least width×height, or SetPixel
    /// throws. With min 0 and max 10, a value of 5 maps to (int)127.5 = 127.
    /// </summary>
    internal unsafe static void DrawImage(Graph* graph, double* img, Bitmap bmp)
    {
        int low = 0;
        int high = 255;
        double max_img = 0.0;
        double min_img = Module1.InitialDoubleMin();
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                if (img[i * width + j] < min_img)
                {
                    min_img = img[i * width + j];
                }
                if (img[i * width + j] > max_img)
                {
                    max_img = img[i * width + j];
                }
            }
        }
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                // Linear stretch of [min,max] onto 0..255. max starts at 0 and min at InitialDoubleMin(), so a
                // range that lies entirely below 0 or above InitialDoubleMin() is not tracked. A zero range
                // (every pixel 0) is taken as 1, so the pixels draw as low.
                int res = (int)((img[i * width + j] - min_img) * ((high - low) / (max_img > min_img ? max_img - min_img : 1.0)) + low);
                Color colourRes = Color.FromArgb(res, res, res);
                bmp.SetPixel(j, i, colourRes);
            }
        }
    }

    /// <summary>
    /// Byte form of the same two-pass stretch. With max 200, a value of 100 maps to 127.5, cast to
    /// 127.
    /// </summary>
    internal unsafe static void DrawImage(Graph* graph, byte* img, Bitmap bmp)
    {
        byte low = 0;
        byte high = 255;
        byte max_img = 0;
        byte min_img = Module1.InitialByteMin();
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                if (img[i * width + j] < min_img)
                {
                    min_img = img[i * width + j];
                }
                if (img[i * width + j] > max_img)
                {
                    max_img = img[i * width + j];
                }
            }
        }
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                // Linear stretch of [min,max] onto 0..255. A zero range (every pixel at min) is
                // taken as 1, so the pixels draw as low. min starts at 0, so for bytes min always
                // stays 0.
                byte res = (byte)((img[i * width + j] - min_img) * (double)(high - low) / Math.Max(max_img - min_img, 1) + low);
                Color colourRes = Color.FromArgb((int)res, (int)res, (int)res);
                bmp.SetPixel(j, i, colourRes);
            }
        }
    }

    /// <summary>
    /// Short form of the two-pass stretch. The scan tracks min and max across the whole
    /// width×height image before drawing any pixel.
    /// </summary>
    internal unsafe static void DrawImage(Graph* graph, short* img, Bitmap bmp)
    {
        short low = 0;
        short high = 255;
        short max_img = 0;
        short min_img = Module1.InitialShortMin();
        int width = *(int*)((IntPtr)graph + 28);
        int height = *(int*)((IntPtr)graph + 32);
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                if (img[i * width + j] < min_img)
                {
                    min_img = img[i * width + j];
                }
                if (img[i * width + j] > max_img)
                {
                    max_img = img[i * width + j];
                }
            }
        }
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                // The same stretch as in the byte overload, with a zero range taken as 1. min
                // starts at 0, so negative values do lower it, while max starts at 0 and misses
                // values that are all negative. Results above 255 make Color.FromArgb throw.
                short res = (short)((img[i * width + j] - min_img) * (double)(high - low) / Math.Max(max_img - min_img, 1) + low);
                Color colourRes = Color.FromArgb((int)res, (int)res, (int)res);
                bmp.SetPixel(j, i, colourRes);
            }
        }
    }

    /// <summary>
    /// Returns true only when the first node's double at offset 72 is strictly greater, so equal
    /// values compare as false both ways.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool CompareNodes(Compare_nodes* comparer, Node* node1, Node* node2)
    {
        return *(double*)((IntPtr)node1 + 72) > *(double*)((IntPtr)node2 + 72);
    }

    /// <summary>
    /// Clears the vector embedded at offset 4 through VectorClear.
    /// </summary>
    internal unsafe static void ClearFirstVector(Intelligent_scissors* scissors)
    {
        Module1.VectorClear((std.vector*)((IntPtr)scissors + 4));
    }

    /// <summary>
    /// Clears the vector embedded at offset 264.
    /// </summary>
    internal unsafe static void ClearSecondVector(Intelligent_scissors* scissors)
    {
        Module1.VectorClear((std.vector*)((IntPtr)scissors + 264));
    }

    /// <summary>
    /// Clears the vector embedded at offset 296.
    /// </summary>
    internal unsafe static void ClearThirdVector(Intelligent_scissors* scissors)
    {
        Module1.VectorClear((std.vector*)((IntPtr)scissors + 296));
    }

    internal unsafe static double LinearWeight(Intelligent_scissors* scissors, double a, double b, double N, byte value)
    {
        // Computes 1 - value/(2(N-1)). With N = 256, value 0 gives 1 and value 255 gives 0.5. N =
        // 1 divides by zero.
        return -(value / (2.0 * (N - 1.0))) + 1.0;
    }

    /// <summary>
    /// Draws 256 columns, one per intensity, upward from row 99 of a 100-pixel strip, so the bitmap
    /// must be at least 256 wide and 100 tall. Each height is a count from a 16-bit table starting
    /// at offset 4336, divided by the short at 5872 times the double at 88. After SetDefaults that
    /// divisor is 100·0.1 = 10, so a count of 5 draws 50 pixels. Zero or negative counts draw
    /// nothing.
    /// </summary>
    internal unsafe static void DrawHistogram(Intelligent_scissors* scissors, short* img, Bitmap bmp)
    {
        int height_of_probability_histogram = 100;
        for (int intensityLevel = 0; intensityLevel < 256; intensityLevel++)
        {
            double prob = (double)(*(short*)((IntPtr)scissors + 4336 + intensityLevel * 2)) / ((double)(*(short*)((IntPtr)scissors + 5872)) * *(double*)((IntPtr)scissors + 88));
            // Capped at the strip's height: a taller column would reach negative y.
            int height_of_column = Math.Min((int)(prob * height_of_probability_histogram), height_of_probability_histogram);
            for (int currHightColumnPixel = 0; currHightColumnPixel < height_of_column; currHightColumnPixel++)
            {
                Color colourRes = Color.FromArgb(200, 0, 100);
                bmp.SetPixel(intensityLevel, height_of_probability_histogram - 1 - currHightColumnPixel, colourRes);
            }
        }
    }

    /// <summary>
    /// Frees five buffers held in the scissors and zeroes each pointer field, so a repeated call
    /// passes null to free.
    /// </summary>
    internal unsafe static void FreeScissorsBuffers(Intelligent_scissors* scissors)
    {
        Module1.DeleteArray(*(void**)((IntPtr)scissors + 220));
        *(long*)((IntPtr)scissors + 220) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)scissors + 244));
        *(long*)((IntPtr)scissors + 244) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)scissors + 228));
        *(long*)((IntPtr)scissors + 228) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)scissors + 252));
        *(long*)((IntPtr)scissors + 252) = 0L;
        Module1.DeleteArray(*(void**)((IntPtr)scissors + 236));
        *(long*)((IntPtr)scissors + 236) = 0L;
    }

    /// <summary>
    /// Writes fixed starting values into the scissors fields. Red is stored at 5874 and green at
    /// 5879. The byte at 210 is copied from 213 only after 213 is set to 6, so this order gives it
    /// 6.
    /// </summary>
    internal unsafe static void SetDefaults(Intelligent_scissors* scissors)
    {
        *(int*)((IntPtr)scissors + 192) = -1;
        *(int*)((IntPtr)scissors + 196) = -1;
        *(int*)((IntPtr)scissors + 200) = -1;
        *(sbyte*)((IntPtr)scissors + 5877) = 0;
        *(sbyte*)((IntPtr)scissors + 217) = 0;
        *(int*)((IntPtr)scissors + 204) = -1;
        *(sbyte*)((IntPtr)scissors + 208) = 0;
        *(sbyte*)((IntPtr)scissors + 209) = 1;
        *(sbyte*)((IntPtr)scissors + 213) = 6;
        *(sbyte*)((IntPtr)scissors + 214) = 2;
        *(sbyte*)((IntPtr)scissors + 215) = 32;
        *(sbyte*)((IntPtr)scissors + 216) = 16;
        *(short*)((IntPtr)scissors + 5872) = 100;
        Module1.SetRGBcolor((RGBcolor*)((IntPtr)scissors + 5874), 255, 0, 0);
        Module1.SetRGBcolor((RGBcolor*)((IntPtr)scissors + 5879), 0, 255, 0);
        *(sbyte*)((IntPtr)scissors + 5878) = 0;
        *(sbyte*)((IntPtr)scissors + 5882) = 2;
        *(sbyte*)((IntPtr)scissors + 211) = 0;
        *(sbyte*)((IntPtr)scissors + 212) = 2;
        *(byte*)((IntPtr)scissors + 210) = *(byte*)((IntPtr)scissors + 213);
        *(double*)((IntPtr)scissors + 64) = 0.3;
        *(double*)((IntPtr)scissors + 72) = 0.3;
        *(double*)((IntPtr)scissors + 80) = 0.1;
        *(double*)((IntPtr)scissors + 88) = 0.1;
        *(double*)((IntPtr)scissors + 96) = 0.1;
        *(double*)((IntPtr)scissors + 104) = 0.1;
        *(int*)((IntPtr)scissors + 112) = 1;
        *(int*)((IntPtr)scissors + 116) = 1;
        *(double*)((IntPtr)scissors + 144) = 0.3;
        *(double*)((IntPtr)scissors + 152) = 0.6;
        *(double*)((IntPtr)scissors + 160) = 1.0;
        *(double*)((IntPtr)scissors + 120) = 0.3;
        *(double*)((IntPtr)scissors + 128) = 0.6;
        *(double*)((IntPtr)scissors + 136) = 1.0;
        *(double*)((IntPtr)scissors + 168) = 1.0;
        *(double*)((IntPtr)scissors + 176) = 0.3;
        *(double*)((IntPtr)scissors + 184) = 0.5;
    }

    /// <summary>
    /// Resets a subset of what SetDefaults writes, leaving the weights and colors as they are. It
    /// also clears the byte at 218, which SetDefaults does not set.
    /// </summary>
    internal unsafe static void ResetSelection(Intelligent_scissors* scissors)
    {
        *(int*)((IntPtr)scissors + 192) = -1;
        *(int*)((IntPtr)scissors + 196) = -1;
        *(int*)((IntPtr)scissors + 200) = -1;
        *(int*)((IntPtr)scissors + 204) = -1;
        *(sbyte*)((IntPtr)scissors + 5877) = 0;
        *(sbyte*)((IntPtr)scissors + 217) = 0;
        *(sbyte*)((IntPtr)scissors + 218) = 0;
    }

    /// <summary>
    /// Windows Forms needs the single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    internal static void Main(string[] args)
    {
        // Both settings must be made before any window is created.
        // SetCompatibleTextRenderingDefault throws if a window already exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        MyForm mainWindow = new MyForm();
        try
        {
            Application.Run(mainWindow);
        }
        finally
        {
            // Disposes the form once, whether Run returns or throws.
            mainWindow.Dispose();
        }
    }

    /// <summary>
    /// Calls OrphanAll on the container base first, then hands the range between the words at
    /// offsets 8 and 16 to DestroyRange. Copying 8 into 16 afterwards makes the two stored
    /// positions equal.
    /// </summary>
    internal unsafe static void VectorClear(std.vector* vector)
    {
        Module1.OrphanAll((std._Container_base12*)vector);
        Module1.DestroyRange(vector, *(long*)((IntPtr)vector + 8), *(long*)((IntPtr)vector + 16));
        *(long*)((IntPtr)vector + 16) = *(long*)((IntPtr)vector + 8);
    }

    /// <summary>
    /// Binary exponentiation on |_Y|, then a reciprocal for a negative _Y. For 3^5 (binary 101),
    /// result becomes 3, the base squares to 9 and then 81, and 3·81 = 243. _Y = 0 returns 1 even
    /// for _X = 0. For int.MinValue the negation wraps, and the uint cast still yields 2147483648.
    /// </summary>
    internal static double PowInt(double _X, int _Y)
    {
        uint exponent;
        if (_Y >= 0)
        {
            exponent = (uint)_Y;
        }
        else
        {
            exponent = (uint)(-_Y);
        }
        double result = 1.0;
        for (;;)
        {
            if ((exponent & 1u) != 0u)
            {
                result *= _X;
            }
            exponent >>= 1;
            // The loop exits before squaring once no bits remain, so the base is never squared
            // beyond the highest bit.
            if (exponent == 0u)
            {
                break;
            }
            _X *= _X;
        }
        return _Y >= 0 ? result : 1.0 / result;
    }
}
