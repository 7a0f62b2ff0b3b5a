/*
 * Shows a picture and lets the user trace a contour over it with intelligent scissors. The form
 * owns two native blocks, graph and scissors, and reads and writes their fields by byte offset,
 * while Module1 fills them. Opening a file builds the cost graph. Each left click commits the path
 * back to the previous seed, starts a new search from the clicked pixel and redraws the grey-level
 * histogram. Mouse moves trace a live path that the paint handler draws, and Reset empties the
 * selection but keeps the image and graph.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace skuska
{
    public unsafe class MyForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button button1;
        private Button button2;
        private ComboBox comboBox1;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private OpenFileDialog openFileDialog1;
        internal Graph* graph;
        internal Intelligent_scissors* scissors;

        public MyForm()
        {
            InitializeComponent();
            graph = (Graph*)Module1.NewArray((uint)sizeof(Graph));
            scissors = (Intelligent_scissors*)Module1.NewArray((uint)sizeof(Intelligent_scissors));
            // Both blocks are zeroed byte by byte before SetDefaults writes its values, so the
            // image pointer at graph+16 starts null; ShowView and the click handler test that
            // pointer.
            for (int i = 0; i < sizeof(Graph); i++)
            {
                ((byte*)graph)[i] = 0;
            }
            for (int i = 0; i < sizeof(Intelligent_scissors); i++)
            {
                ((byte*)scissors)[i] = 0;
            }
            Module1.SetDefaults(scissors);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // graph also marks whether the blocks still exist; nulling both pointers makes a
            // second Dispose call skip this block.
            if (graph != null)
            {
                Module1.FreeGraphBuffers(graph);
                Module1.FreeScissorsBuffers(scissors);
                Module1.DeleteArray(graph);
                Module1.DeleteArray(scissors);
                graph = null;
                scissors = null;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            button1 = new Button();
            button2 = new Button();
            comboBox1 = new ComboBox();
            pictureBox1 = new PictureBox();
            pictureBox2 = new PictureBox();
            openFileDialog1 = new OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).BeginInit();
            SuspendLayout();
            button1.Location = new Point(12, 12);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.Text = "Open";
            button1.Click += new EventHandler(button1_Click);
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox1.Items.AddRange(new object[] { "Image", "Laplacian of Gaussian", "Gradient magnitude" });
            comboBox1.Location = new Point(93, 13);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new Size(160, 21);
            comboBox1.SelectedIndex = 0;
            comboBox1.SelectedIndexChanged += new EventHandler(comboBox1_SelectedIndexChanged);
            button2.Location = new Point(259, 12);
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.Text = "Reset";
            button2.Click += new EventHandler(button2_Click);
            pictureBox2.BackColor = Color.White;
            pictureBox2.Location = new Point(340, 12);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new Size(256, 100);
            pictureBox1.Location = new Point(12, 118);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.MouseClick += new MouseEventHandler(pictureBox1_MouseClick);
            pictureBox1.MouseMove += new MouseEventHandler(pictureBox1_MouseMove);
            pictureBox1.Paint += new PaintEventHandler(pictureBox1_Paint);
            openFileDialog1.Filter = "Pictures|*.png;*.bmp;*.jpg;*.jpeg;*.gif;*.tif;*.tiff|All files|*.*";
            AutoScroll = true;
            ClientSize = new Size(640, 480);
            Controls.Add(button1);
            Controls.Add(comboBox1);
            Controls.Add(button2);
            Controls.Add(pictureBox2);
            Controls.Add(pictureBox1);
            Name = "MyForm";
            Text = "Intelligent scissors";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).EndInit();
            ResumeLayout(false);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                OpenImage(openFileDialog1.FileName);
            }
        }

        /// <summary>
        /// The Module1 calls run in order: LoadImage stores the grey image that ComputeFeatures
        /// reads, and BuildGraph reads the features that ComputeFeatures stores. The Bitmap can be
        /// disposed when the using ends because LoadImage keeps its own grey copy.
        /// </summary>
        private void OpenImage(string fileName)
        {
            using (Bitmap bmp = new Bitmap(fileName))
            {
                Module1.FreeGraphBuffers(graph);
                Module1.FreeScissorsBuffers(scissors);
                Module1.ResetSelection(scissors);
                Module1.ClearFirstVector(scissors);
                Module1.ClearSecondVector(scissors);
                Module1.ClearThirdVector(scissors);
                Module1.LoadImage(graph, bmp);
                Module1.ComputeFeatures(graph, scissors);
                Module1.BuildGraph(graph, scissors);
            }
            ShowView();
        }

        private void ShowView()
        {
            // Returns until an image has been opened, since only LoadImage sets the pixel pointer
            // at graph+16.
            if (*(byte**)((IntPtr)graph + 16) == null)
            {
                return;
            }
            Bitmap bmp = new Bitmap(*(int*)((IntPtr)graph + 28), *(int*)((IntPtr)graph + 32));
            // Index 0 draws the grey pixels, 1 the rounded LoG values and 2 the gradient
            // magnitude, in the order of the combo box items.
            switch (comboBox1.SelectedIndex)
            {
                case 0:
                    Module1.DrawImage(graph, *(byte**)((IntPtr)graph + 16), bmp);
                    break;
                case 1:
                    Module1.DrawImage(graph, *(short**)((IntPtr)scissors + 220), bmp);
                    break;
                default:
                    Module1.DrawImage(graph, *(double**)((IntPtr)scissors + 252), bmp);
                    break;
            }
            if (pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
            }
            pictureBox1.Image = bmp;
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowView();
        }

        private void pictureBox1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || *(byte**)((IntPtr)graph + 16) == null)
            {
                return;
            }
            // The pixel index is row-major: at width 20 the click (10, 2) gives 2 * 20 + 10 = 50.
            int index = e.Y * *(int*)((IntPtr)graph + 28) + e.X;
            // The anchor x at scissors+192 is -1 until the first click and after a reset, so piece
            // is true only when a previous seed exists.
            bool piece = *(int*)((IntPtr)scissors + 192) != -1;
            if (piece)
            {
                std.vector* path = (std.vector*)((IntPtr)scissors + 264);
                // TracePath follows the parent links left by the previous FindPaths, so it must
                // run before FindPaths below overwrites them for the new seed.
                Module1.TracePath(graph, path, index);
                // The path runs from the click back to the seed; the contour takes it seed first.
                for (int* p = *(int**)((IntPtr)path + 16) - 1; p >= *(int**)((IntPtr)path + 8); p--)
                {
                    Module1.VectorPushBack((std.vector*)((IntPtr)scissors + 296), *p);
                }
            }
            *(int*)((IntPtr)scissors + 192) = e.X;
            *(int*)((IntPtr)scissors + 196) = e.Y;
            // The clicked pixel becomes the new seed, and the next segment starts from it, so each
            // seed after the first appears twice in the contour vector.
            Module1.VectorPushBack((std.vector*)((IntPtr)scissors + 4), index);
            Module1.FindPaths(graph, index);
            if (piece)
            {
                Module1.FillHistogram(graph, scissors);
                // The blank bitmap matches pictureBox2's 256-by-100 size.
                Bitmap bmp = new Bitmap(256, 100);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                }
                Module1.DrawHistogram(scissors, (short*)((IntPtr)scissors + 4336), bmp);
                SetHistogramImage(bmp);
            }
            pictureBox1.Invalidate();
        }

        private void SetHistogramImage(Bitmap bmp)
        {
            if (pictureBox2.Image != null)
            {
                pictureBox2.Image.Dispose();
            }
            pictureBox2.Image = bmp;
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            // Without a placed seed there is no search tree to trace, and outside the picture e.X
            // or e.Y could index a pixel beyond the image.
            if (*(int*)((IntPtr)scissors + 192) == -1 || !pictureBox1.ClientRectangle.Contains(e.Location))
            {
                return;
            }
            *(int*)((IntPtr)scissors + 200) = e.X;
            *(int*)((IntPtr)scissors + 204) = e.Y;
            // The live path at scissors+264 is rebuilt on every move, running from the cursor back
            // to the seed.
            Module1.TracePath(graph, (std.vector*)((IntPtr)scissors + 264), e.Y * *(int*)((IntPtr)graph + 28) + e.X);
            pictureBox1.Invalidate();
        }

        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {
            // Seeds are drawn last so their markers sit on top of the contour and the live path.
            using (Brush pathBrush = new SolidBrush(Colour(5874)), seedBrush = new SolidBrush(Colour(5879)))
            {
                DrawMarkers(e.Graphics, pathBrush, 296);
                DrawMarkers(e.Graphics, pathBrush, 264);
                DrawMarkers(e.Graphics, seedBrush, 4);
            }
        }

        /// <summary>
        /// Reads three consecutive bytes at the given offset as red, green and blue, with full
        /// alpha.
        /// </summary>
        private Color Colour(int offset)
        {
            byte* colour = (byte*)((IntPtr)scissors + offset);
            return Color.FromArgb(colour[0], colour[1], colour[2]);
        }

        private void DrawMarkers(Graphics g, Brush brush, int vectorOffset)
        {
            int width = *(int*)((IntPtr)graph + 28);
            // Each marker is a size-by-size square centred on the pixel: with size 3 and width 20,
            // index 45 is (5, 2) and its square starts at (4, 1).
            int size = *(byte*)((IntPtr)scissors + 5882);
            for (int* p = *(int**)((IntPtr)scissors + vectorOffset + 8); p < *(int**)((IntPtr)scissors + vectorOffset + 16); p++)
            {
                g.FillRectangle(brush, *p % width - size / 2, *p / width - size / 2, size, size);
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Module1.ResetSelection(scissors);
            Module1.ClearFirstVector(scissors);
            Module1.ClearSecondVector(scissors);
            Module1.ClearThirdVector(scissors);
            // The 256 short histogram counts are zeroed here, and SetHistogramImage(null) disposes
            // the old histogram picture. The image and graph stay, so tracing restarts with the
            // next click.
            for (int i = 0; i < 256; i++)
            {
                *(short*)((IntPtr)scissors + 4336 + i * 2) = 0;
            }
            SetHistogramImage(null);
            pictureBox1.Invalidate();
        }
    }
}
