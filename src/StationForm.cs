/*
 * Base form that gives each window the executable's icon and, once shown, applies the station's
 * context-menu and scrollbar styling to every nested control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
public class StationForm : Form {
    private static readonly Icon stationIcon = LoadStationIcon();

    private static Icon LoadStationIcon() {
        try {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        } catch {
            return null;
        }
    }

    public StationForm() {
        if (stationIcon != null) Icon = stationIcon;
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        ThemeScrollbars(this);
    }

    static void ThemeScrollbars(Control control) {
        StationContextMenus.Apply(control, StationMessageBox.Light);
        StationScrollReplacement.Apply(control, StationMessageBox.Light);
        foreach (Control child in control.Controls) ThemeScrollbars(child);
    }
}
}
