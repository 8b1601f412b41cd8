using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
namespace WaterRocketGroundStation {
}
