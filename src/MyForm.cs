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
            graph = (Graph*)Module1.NewArray(152);
            scissors = (Intelligent_scissors*)Module1.NewArray(5888);
            for (int i = 0; i < 152; i++)
            {
                ((byte*)graph)[i] = 0;
            }
            for (int i = 0; i < 5888; i++)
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
            pictureBox2.BackColor = Color.White;
            pictureBox2.Location = new Point(340, 12);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new Size(256, 100);
            pictureBox1.Location = new Point(12, 118);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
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
            }
            ShowView();
        }

        private void ShowView()
        {
            if (*(byte**)((IntPtr)graph + 16) == null)
            {
                return;
            }
            Bitmap bmp = new Bitmap(*(int*)((IntPtr)graph + 28), *(int*)((IntPtr)graph + 32));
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
    }
}
