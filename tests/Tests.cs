using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using skuska;
using Xunit;

public unsafe class OpenTests
{
    [Fact]
    public void OpenShowsThePictureInGrey()
    {
        int[] levels = { 0, 90, 200 };
        using (MyForm form = Drive.Open(9, 4, (x, y) => levels[x / 3]))
        {
            Bitmap shown = (Bitmap)Drive.Field<PictureBox>(form, "pictureBox1").Image;
            Assert.Equal(new Size(9, 4), shown.Size);
            for (int x = 0; x < 9; x++)
            {
                Assert.Equal(Color.FromArgb(levels[x / 3], levels[x / 3], levels[x / 3]), shown.GetPixel(x, 2));
            }
        }
    }
}

// Drives MyForm through its own handlers, as the user's clicks would.
internal static unsafe class Drive
{
    internal static MyForm Open(int width, int height, Func<int, int, int> grey)
    {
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
        return (T)typeof(MyForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    internal static void Call(MyForm form, string name, params object[] args)
    {
        typeof(MyForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

}
