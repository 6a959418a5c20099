using System.Linq;
using System.Windows.Forms;
using Xunit;

// HexReader keeps the parsed file in static fields, and Windows Forms under Mono wants one
// thread at a time, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvbeBex.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartLoadsIconAndLogo()
        {
            using (var form = new Form1())
            {
                Assert.NotNull(form.Icon);
                Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
            }
        }

        [Fact]
        public void SearchListsAdapterAndSelectsIt()
        {
            using (var form = new Form1())
            {
                form.Show();
                form.Controls.OfType<Button>().Single(b => b.Text == "Search").PerformClick();
                var devices = form.Controls.OfType<ComboBox>().Single();
                Assert.Equal(new object[] { "Stand-in USB Serial Adapter" }, devices.Items.Cast<object>());
                Assert.Equal(0, devices.SelectedIndex);
            }
        }
    }
}
