/*
 * xUnit tests open generated grey pictures through the form's own private handlers. They then
 * check its pixels, native buffers and vectors at the byte offsets the form uses. Drive writes
 * each picture to a temporary PNG and invokes OpenImage and the mouse handlers by reflection.
 * Malloc reads glibc's allocation total to catch leaks in the integration routines.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using skuska;
using Xunit;

public unsafe class OpenTests
{
    [Fact]
    public void OpenShowsThePictureInGreyStretchedToWhite()
    {
        // The picture has three-column bands of 0, 90 and 200. With 200 the brightest level, the
        // view scales by 255 / 200, so 90 shows as 22950 / 200 = 114.
        int[] levels = { 0, 90, 200 };
        using (MyForm form = Drive.Open(9, 4, (x, y) => levels[x / 3]))
        {
            Bitmap shown = (Bitmap)Drive.Field<PictureBox>(form, "pictureBox1").Image;
            Assert.Equal(new Size(9, 4), shown.Size);
            for (int x = 0; x < 9; x++)
            {
                int grey = levels[x / 3] * 255 / 200;
                Assert.Equal(Color.FromArgb(grey, grey, grey), shown.GetPixel(x, 2));
            }
        }
    }

    [Fact]
    public void EveryViewOfABlackPictureIsBlack()
    {
        using (MyForm form = Drive.Open(6, 4, (x, y) => 0))
        {
            for (int view = 0; view < 3; view++)
            {
                // Setting SelectedIndex fires comboBox1_SelectedIndexChanged, which redraws
                // pictureBox1 for that view.
                Drive.Field<ComboBox>(form, "comboBox1").SelectedIndex = view;
                Bitmap shown = (Bitmap)Drive.Field<PictureBox>(form, "pictureBox1").Image;
                Assert.Equal(Color.FromArgb(0, 0, 0), shown.GetPixel(3, 2));
            }
        }
    }
}

public unsafe class FeatureTests
{
    [Fact]
    public void OpenFindsTheEdgesOfAStep()
    {
        using (MyForm form = Drive.Open(20, 12, (x, y) => x < 10 ? 0 : 200))
        {
            // The buffer pointers can be read once before switching views, since ShowView only
            // reads them.
            byte* scissors = (byte*)form.scissors;
            byte* fZ = *(byte**)(scissors + 236);
            double* magnitude = *(double**)(scissors + 252);
            Drive.Field<ComboBox>(form, "comboBox1").SelectedIndex = 1;
            Bitmap log = (Bitmap)Drive.Field<PictureBox>(form, "pictureBox1").Image;
            Assert.Contains(255, Enumerable.Range(0, 20).Select(x => (int)log.GetPixel(x, 6).R));
            Drive.Field<ComboBox>(form, "comboBox1").SelectedIndex = 2;
            Bitmap shown = (Bitmap)Drive.Field<PictureBox>(form, "pictureBox1").Image;
            for (int y = 0; y < 12; y++)
            {
                int strongest = 0;
                for (int x = 0; x < 20; x++)
                {
                    // Zero crossings (fZ 0) may fall only on columns 9 and 10 beside the step, and
                    // the product check below requires at least one of the two to be marked.
                    Assert.True(fZ[y * 20 + x] == 1 || x == 9 || x == 10);
                    Assert.True(fZ[y * 20 + x] == 1 || x > 4 && x < 15);
                    strongest = magnitude[y * 20 + x] > magnitude[y * 20 + strongest] ? x : strongest;
                }
                // The gradient peaks on the step, and that pixel shows white in the magnitude
                // view.
                Assert.InRange(strongest, 9, 10);
                Assert.Equal(Color.FromArgb(255, 255, 255), shown.GetPixel(strongest, y));
                Assert.Equal(0, fZ[y * 20 + 9] * fZ[y * 20 + 10]);
            }
        }
    }

    [Fact]
    public void SimpsonRulesWeightTheGridAndCancelOddFunctions()
    {
        // With n = 1 on [-1, 1] the step is 1 and Simpson's weights are 1, 4, 1 over 3 in each
        // axis; their products over the 3-by-3 grid are divided by 9.
        double[] weights = { 1, 4, 1, 4, 16, 4, 1, 4, 1 };
        double expected = 0.0;
        for (int i = 0; i < 9; i++)
        {
            expected += weights[i] * Module1.LoG_function(i % 3 - 1, i / 3 - 1, 1.0) / 9.0;
        }
        Assert.Equal(expected, Module1.Simpsons_rule_for_LoG(-1, 1, -1, 1, 1, 1.0), 12);
        // The x derivative of a Gaussian is odd in x, so over the symmetric range [-0.5, 0.5] it
        // integrates to 0 whatever the y range.
        Assert.Equal(0.0, Module1.Simpsons_rule_for_der_x_Gaussian(-0.5, 0.5, 0.5, 1.5, 2, 1.0), 12);
    }

    [Fact]
    public void SimpsonRulesFreeTheirGrids()
    {
        Action integrate = () =>
        {
            Module1.Simpsons_rule_for_LoG(-0.5, 0.5, -0.5, 0.5, 2, 1.0);
            Module1.Simpsons_rule_for_der_x_Gaussian(-0.5, 0.5, -0.5, 0.5, 2, 1.0);
            Module1.Simpsons_rule_for_der_y_Gaussian(-0.5, 0.5, -0.5, 0.5, 2, 1.0);
        };
        // One run beforehand keeps any one-time allocation out of the measured difference.
        integrate();
        long before = Malloc.InUse();
        for (int i = 0; i < 1000; i++)
        {
            integrate();
        }
        // Leaking the two 40-byte grids of each call would keep at least 240000 bytes.
        Assert.InRange(Malloc.InUse() - before, long.MinValue, 24000);
    }

    [Fact]
    public void PadImageMirrorsTheEdgeRowsAndColumns()
    {
        byte* graph = (byte*)Module1.NewArray((uint)sizeof(Graph));
        *(int*)(graph + 28) = 3;
        *(int*)(graph + 32) = 2;
        // A 3-by-2 image padded for a 5-wide kernel becomes 7 by 6, so (y + 2) * 7 + x + 2
        // addresses the padded grid.
        byte* image = stackalloc byte[] { 1, 2, 3, 4, 5, 6 };
        short* shorts = stackalloc short[] { 1, 2, 3, 4, 5, 6 };
        byte* padded = Module1.PadImage((Graph*)graph, 5, image);
        short* paddedShorts = Module1.PadImage((Graph*)graph, 5, shorts);
        // Half is 2: padded index -2..-1 mirrors 1..0 and index n..n+1 mirrors n-1..n-2.
        Func<int, int, int> mirror = (i, n) => i < 0 ? -i - 1 : i >= n ? 2 * n - 1 - i : i;
        for (int y = -2; y < 4; y++)
        {
            for (int x = -2; x < 5; x++)
            {
                Assert.Equal(image[mirror(y, 2) * 3 + mirror(x, 3)], padded[(y + 2) * 7 + x + 2]);
                Assert.Equal(shorts[mirror(y, 2) * 3 + mirror(x, 3)], paddedShorts[(y + 2) * 7 + x + 2]);
            }
        }
        Module1.DeleteArray(padded);
        Module1.DeleteArray(paddedShorts);
        Module1.DeleteArray(graph);
    }
}

public unsafe class TracingTests
{
    // A dark left half beside a light grey right half, the step between columns 9 and 10.
    private static MyForm TraceTheStep()
    {
        // Both clicks sit on column 10, the first light column, 15 rows apart.
        MyForm form = Drive.Open(20, 20, (x, y) => x < 10 ? 0 : 200);
        Drive.Click(form, 10, 2);
        Drive.Click(form, 10, 17);
        return form;
    }

    private static int[] Vector(MyForm form, int offset)
    {
        byte* scissors = (byte*)form.scissors;
        int* first = *(int**)(scissors + offset + 8);
        // The element count is last minus first, read from the vector's +8 and +16 pointers at the
        // given scissors offset.
        int[] items = new int[*(int**)(scissors + offset + 16) - first];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = first[i];
        }
        return items;
    }

    [Fact]
    public void ClicksAlongAStepTraceIt()
    {
        using (MyForm form = TraceTheStep())
        {
            int[] contour = Vector(form, 296);
            // Only the second click commits a path, from row 2 to row 17 with both ends included,
            // which gives 16 pixels.
            Assert.Equal(16, contour.Length);
            Assert.All(contour, p => Assert.InRange(p % 20, 9, 10));
            // Seeds are stored in click order: 2 * 20 + 10 = 50 and 17 * 20 + 10 = 350.
            Assert.Equal(new[] { 2 * 20 + 10, 17 * 20 + 10 }, Vector(form, 4));
        }
    }

    [Fact]
    public void HistogramCountsTheLastTracedGreyLevels()
    {
        using (MyForm form = TraceTheStep())
        {
            byte* scissors = (byte*)form.scissors;
            byte* image = *(byte**)((byte*)form.graph + 16);
            int[] counts = new int[256];
            int[] contour = Vector(form, 296);
            // Recomputes the counts over at most the last 32 contour pixels, the window
            // FillHistogram takes here.
            for (int i = Math.Max(0, contour.Length - 32); i < contour.Length; i++)
            {
                counts[image[contour[i]]]++;
            }
            Bitmap histogram = (Bitmap)Drive.Field<PictureBox>(form, "pictureBox2").Image;
            for (int level = 0; level < 256; level++)
            {
                Assert.Equal(counts[level], ((short*)(scissors + 4336))[level]);
                // The bottom row (y 99) of the drawn histogram is non-white exactly where a level
                // has a count.
                Assert.Equal(counts[level] == 0, histogram.GetPixel(level, 99).ToArgb() == Color.White.ToArgb());
            }
        }
    }

    [Fact]
    public void ResetClearsTheSelection()
    {
        using (MyForm form = TraceTheStep())
        {
            Drive.Call(form, "button2_Click", null, EventArgs.Empty);
            byte* scissors = (byte*)form.scissors;
            // An anchor of -1 is what the click and move handlers read as having no seed.
            Assert.Equal(-1, *(int*)(scissors + 192));
            Assert.Empty(Vector(form, 4));
            Assert.Empty(Vector(form, 264));
            Assert.Empty(Vector(form, 296));
            for (int level = 0; level < 256; level++)
            {
                Assert.Equal(0, ((short*)(scissors + 4336))[level]);
            }
            Assert.Null(Drive.Field<PictureBox>(form, "pictureBox2").Image);
        }
    }

    [Fact]
    public void CompareNodesPutsTheCheaperNodeFirst()
    {
        byte* nodes = stackalloc byte[2 * sizeof(Node)];
        *(double*)(nodes + 72) = 1.0;
        *(double*)(nodes + sizeof(Node) + 72) = 2.0;
        // The comparison is strict: the costlier node first gives true, and equal costs give
        // false.
        Assert.True(Module1.CompareNodes(null, (Node*)(nodes + sizeof(Node)), (Node*)nodes));
        Assert.False(Module1.CompareNodes(null, (Node*)nodes, (Node*)(nodes + sizeof(Node))));
        Assert.False(Module1.CompareNodes(null, (Node*)nodes, (Node*)nodes));
    }

    [Fact]
    public void PathAcrossAFlatAreaIsStraight()
    {
        // The left part is flat grey up to column 20; the seed (2, 5) and the cursor (12, 5) lie
        // on one row inside it.
        using (MyForm form = Drive.Open(30, 10, (x, y) => x < 20 ? 100 : 250))
        {
            Drive.Click(form, 2, 5);
            Drive.Call(form, "pictureBox1_MouseMove", null, new MouseEventArgs(MouseButtons.None, 0, 12, 5, 0));
            int[] path = Vector(form, 264);
            // The 11 pixels are x from 2 to 12 on row 5, with cursor and seed both included.
            Assert.Equal(11, path.Length);
            Assert.All(path, p => Assert.Equal(5, p / 30));
        }
    }
}

// Drives MyForm through its own handlers, as the user's clicks would.
internal static unsafe class Drive
{
    internal static MyForm Open(int width, int height, Func<int, int, int> grey)
    {
        // A unique name keeps tests apart. The file can be deleted right after OpenImage, whose
        // using has already disposed the Bitmap that held it open.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        using (Bitmap bmp = new Bitmap(width, height))
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bmp.SetPixel(x, y, Color.FromArgb(grey(x, y), grey(x, y), grey(x, y)));
                }
            }
            bmp.Save(path, ImageFormat.Png);
        }
        MyForm form = new MyForm();
        Call(form, "OpenImage", path);
        File.Delete(path);
        return form;
    }

    internal static T Field<T>(MyForm form, string name)
    {
        // A misspelt name makes GetField return null, so GetValue throws at once.
        return (T)typeof(MyForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    internal static void Call(MyForm form, string name, params object[] args)
    {
        typeof(MyForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    internal static void Click(MyForm form, int x, int y)
    {
        // Sends a left button with one click, since the handler ignores other buttons; the sender
        // is null.
        Call(form, "pictureBox1_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
    }
}

// The C library's count of the bytes that malloc has handed out and not taken back.
internal static unsafe class Malloc
{
    private struct Totals
    {
        /// <summary>
        /// The ten 8-byte fields mirror glibc's struct mallinfo2, whose eighth field, uordblks, is
        /// the total bytes in allocated blocks.
        /// </summary>
        public fixed long fields[10];
    }

    [DllImport("libc.so.6")]
    private static extern Totals mallinfo2();

    internal static long InUse()
    {
        Totals totals = mallinfo2();
        return totals.fields[7];
    }
}
