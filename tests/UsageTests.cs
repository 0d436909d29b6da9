/*
 * Checks that "/?" makes WToolRunner return 0 and show the WToolUsage text and caption in a
 * message box.
 */
using System.Windows.Forms;
using weldaVo.Work.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace weldaVo.Work.Tools.Tests
{
    public class UsageTests
    {
        [Fact]
        public void HelpShowsTheUsageBoxFromTheResources()
        {
            string text = null, caption = null;
            var show = WorkMessageBox.Show;
            // The stub captures text and caption instead of opening a dialog.
            WorkMessageBox.Show = (t, c, b, i) => { text = t; caption = c; return DialogResult.OK; };
            try
            {
                Assert.Equal(0, new WToolRunner().Execute(new[] { "/?" }));
            }
            finally
            {
                // Restoring in finally keeps the real box for later tests even if Execute throws.
                WorkMessageBox.Show = show;
            }

            var usage = new WToolUsage();
            Assert.Equal(usage.Caption, caption);
            Assert.Contains("weldaVo Updater", caption);
            Assert.Contains("evdaRio.exe [mode]", text);
            Assert.Contains("  mode          check_for_update,", text);
            Assert.Contains("  /role role    dev, test", text);
            Assert.Contains("install_update /role dev 2", text);
        }
    }
}
