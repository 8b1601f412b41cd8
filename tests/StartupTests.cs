using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StationStartsWithoutIntroAndOpensAPageThroughItsNavigation()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                Assert.Equal(1.0, form.Opacity);
                Assert.True(Ui.Find<Control>(form, "真实飞控姿态").Visible);
                Ui.Find<Button>(form, "串口通讯").PerformClick();
                Assert.True(Ui.Until(() => Ui.All(form).OfType<Button>().Any(b => b.Text == "刷新端口" && b.Visible), 3000));
                Assert.False(Ui.Find<Control>(form, "真实飞控姿态").Visible);
            }
        }
    }
}
