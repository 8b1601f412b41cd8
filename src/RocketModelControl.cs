/*
 * A WinForms control that draws a rocket mesh loaded from an OBJ file, or a flight trail. In
 * attitude mode, each paint centres and scales the mesh, rotates it by Roll, Pitch and Yaw, and
 * projects it through the chosen view. Faces are drawn back to front with flat shading. In the
 * 位置展示 display mode, the trail from TrackPosition and the current MoveX/MoveY/MoveZ point are
 * plotted instead. Parsed models sit in a cache shared by every instance, so LoadObj or
 * BeginLoadObj can reuse a file already read. The vertex and face lists that OnPaint reads are
 * replaced only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public class RocketModelControl : Control
    {
    /// <summary>
    /// Result of one file read, held in the shared cache. Faces hold zero-based vertex indices,
    /// three per triangle, already thinned to the render limit.
    /// </summary>
    private sealed class ModelData
    {
        public Vec3[] Vertices;
        public int[][] Faces;
        public string Name;
    }

    /// <summary>
    /// Guards modelCache, because ReadModelData runs on thread-pool threads from BeginLoadObj as
    /// well as on the UI thread.
    /// </summary>
    private static readonly object modelCacheLock = new object();
    /// <summary>
    /// Keys compare case-insensitively, so the same path in different letter case maps to one
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, ModelData> modelCache = new Dictionary<string, ModelData>(StringComparer.OrdinalIgnoreCase);

        private readonly List<Vec3> vertices = new List<Vec3>();
        private readonly List<int[]> faces = new List<int[]>();
        private readonly List<Vec3> positionTrail = new List<Vec3>();
        /// <summary>
        /// Plain fields with no change hook: a caller that sets these must call Invalidate for the
        /// new pose or position to appear.
        /// </summary>
        public double Roll, Pitch, Yaw;
        public double MoveX, MoveY, MoveZ;
        public string ViewMode = "斜二轴测";
        public string DisplayMode = "姿态展示";
        public string ModelName = "等待加载整机模型";
        public bool ShowModelInfo;
        public int RenderFaceLimit = 8000;
        public bool LightTheme { get; private set; }
        public int VertexCount { get { return vertices.Count; } }
        public int FaceCount { get { return faces.Count; } }
        /// <summary>
        /// Raised by each BeginLoadObj call; a finished background read applies its result only if
        /// no later call has raised it again.
        /// </summary>
        private int modelLoadVersion;

        public RocketModelControl()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(5, 17, 30);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Resize += delegate { Invalidate(); };
        }
        public void SetTheme(bool light) { LightTheme = light; BackColor = light ? Color.FromArgb(248, 251, 253) : Color.FromArgb(5, 17, 30); ForeColor = light ? Color.FromArgb(24, 39, 52) : Color.White; Invalidate(); }
        public void TrackPosition(double x, double y, double z)
        {
            // A point is kept only if its summed axis distance from the last kept point exceeds
            // 0.02. For example, going from (0,0,0) to (0.01,0.005,0.006) sums to 0.021, so it is
            // added.
            if (positionTrail.Count == 0 || Math.Abs(positionTrail.Last().X - x) + Math.Abs(positionTrail.Last().Y - y) + Math.Abs(positionTrail.Last().Z - z) > 0.02)
            {
                positionTrail.Add(new Vec3((float)x, (float)y, (float)z));
                // Caps the trail at 800 points by dropping the oldest.
                if (positionTrail.Count > 800) positionTrail.RemoveAt(0);
            }
        }
        public void ClearPositionTrail() { positionTrail.Clear(); }
        /// <summary>
        /// ModelName is left as it was, so OnPaint's empty-model branch shows the last name.
        /// </summary>
        public void ClearModel() { vertices.Clear(); faces.Clear(); Invalidate(); }
        private static ModelData ReadModelData(string file, int renderFaceLimit)
        {
            // A missing file yields an empty model that is not cached, so a later call checks the
            // disk again.
            if (!File.Exists(file)) return new ModelData { Vertices = new Vec3[0], Faces = new int[0][], Name = "未找到模型文件" };
            string path = Path.GetFullPath(file);
            // The key joins full path, last write time and face limit. Editing the file or
            // changing RenderFaceLimit therefore misses the cache and reparses.
            string cacheKey = path + "|" + File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture) + "|" + renderFaceLimit.ToString(CultureInfo.InvariantCulture);
            lock (modelCacheLock)
            {
                ModelData cached;
                if (modelCache.TryGetValue(cacheKey, out cached)) return cached;
            }
            List<Vec3> sourceVertices = new List<Vec3>();
            List<int[]> allFaces = new List<int[]>();
            // Only "v" and "f" records are read; normals, texture coordinates and all other lines
            // are skipped.
            foreach (string line0 in File.ReadLines(file))
            {
                string line = line0.Trim();
                if (line.StartsWith("v "))
                {
                    string[] p = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    float x, y, z;
                    // A vertex line with fewer than three parseable invariant-culture numbers is
                    // dropped, which shifts the numbering of every later vertex.
                    if (p.Length >= 4 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) sourceVertices.Add(new Vec3(x, y, z));
                }
                else if (line.StartsWith("f "))
                {
                    string[] p = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    List<int> ids = new List<int>();
                    for (int i = 1; i < p.Length; i++)
                    {
                        int id;
                        // Keeps the part before any '/'. Positive OBJ indices are one-based;
                        // negative ones count back from the vertices read so far, so with 10
                        // vertices read, -1 becomes 9.
                        if (int.TryParse(p[i].Split('/')[0], out id)) ids.Add(id > 0 ? id - 1 : sourceVertices.Count + id);
                    }
                    // Fan triangulation around the first corner: the quad "f 1 2 3 4" becomes
                    // (0,1,2) and (0,2,3). Faces with fewer than three indices add nothing.
                    for (int i = 1; i + 1 < ids.Count; i++) allFaces.Add(new int[] { ids[0], ids[i], ids[i + 1] });
                }
            }
            // Keeps every step-th triangle, with the limit floored at 500. With 20000 faces and
            // the 8000 default, step is 2 and 10000 faces remain; with 6000 faces, step is 1 and
            // all are kept.
            int step = Math.Max(1, allFaces.Count / Math.Max(500, renderFaceLimit));
            List<int[]> sampledFaces = new List<int[]>();
            for (int i = 0; i < allFaces.Count; i += step) sampledFaces.Add(allFaces[i]);
            var model = new ModelData { Vertices = sourceVertices.ToArray(), Faces = sampledFaces.ToArray(), Name = System.IO.Path.GetFileName(file) + " · " + sourceVertices.Count + " 顶点 / " + sampledFaces.Count + " 显示面" };
            lock (modelCacheLock) modelCache[cacheKey] = model;
            return model;
        }
        private void ApplyModelData(ModelData data)
        {
            vertices.Clear(); faces.Clear();
            // Copies elements into the control's own lists, so a later Clear leaves the cached
            // arrays intact. A null result just empties the model.
            if (data != null) { vertices.AddRange(data.Vertices); faces.AddRange(data.Faces); ModelName = data.Name; }
            Invalidate();
        }

        public void LoadObj(string file)
        {
            ApplyModelData(ReadModelData(file, RenderFaceLimit));
        }

        public void BeginLoadObj(string file, Action completed)
        {
            // Runs on the UI thread; the captured number lets the continuation tell whether a
            // newer request has replaced this one.
            int request = ++modelLoadVersion;
            ModelName = "模型正在后台加载…";
            Invalidate();
            // The read runs on the thread pool. Its continuation only checks whether the result is
            // still wanted, then marshals the apply step back to the UI thread.
            Task.Run(delegate { return ReadModelData(file, RenderFaceLimit); }).ContinueWith(delegate(Task<ModelData> task)
            {
                // A faulted read is dropped silently, so ModelName keeps the loading text.
                if (task.IsFaulted || IsDisposed || request != modelLoadVersion) return;
                MethodInvoker apply = delegate
                {
                    // Checked again on the UI thread, because another BeginLoadObj or disposal may
                    // happen between the continuation and this delegate.
                    if (IsDisposed || request != modelLoadVersion) return;
                    ApplyModelData(task.Result);
                    if (completed != null) completed();
                };
                // Without a window handle, the result is discarded rather than applied; an
                // exception from BeginInvoke during teardown is swallowed.
                try { if (IsHandleCreated) BeginInvoke(apply); } catch { }
            });
        }

        private Vec3 Rotate(Vec3 v)
        {
            // Roll and pitch are negated before use, so a positive value turns the mesh in the
            // opposite sense from yaw.
            double rr = -Roll * Math.PI / 180, pr = -Pitch * Math.PI / 180, yr = Yaw * Math.PI / 180;
            double cr = Math.Cos(rr), sr = Math.Sin(rr), cp = Math.Cos(pr), sp = Math.Sin(pr), cy = Math.Cos(yr), sy = Math.Sin(yr);
            double x = v.X, y = v.Y, z = v.Z;
            // Rows of the matrix Rz(yaw)·Ry(pitch)·Rx(roll): roll is applied first about X, then
            // pitch about Y, then yaw about Z.
            double rx = cy * cp * x + (cy * sp * sr - sy * cr) * y + (cy * sp * cr + sy * sr) * z;
            double ry = sy * cp * x + (sy * sp * sr + cy * cr) * y + (sy * sp * cr - cy * sr) * z;
            double rz = -sp * x + cp * sr * y + cp * cr * z;
            return new Vec3((float)rx, (float)ry, (float)rz);
        }
        /// <summary>
        /// The returned X and Z are screen right and up; Y is kept as depth for perspective and
        /// face ordering.
        /// </summary>
        private Vec3 ApplyView(Vec3 q)
        {
            if (ViewMode == "前视图") return new Vec3(q.X, q.Y, q.Z);
            if (ViewMode == "侧视图") return new Vec3(q.Y, q.X, q.Z);
            if (ViewMode == "顶视图") return new Vec3(q.X, q.Z, -q.Y);
            // Oblique projection: depth Y shifts X and Z by half its value times cos 45°. For
            // example, (0,1,0) maps to about (0.354, 1, 0.354).
            return new Vec3(q.X + q.Y * 0.5f * 0.70710677f, q.Y, q.Z + q.Y * 0.5f * 0.70710677f);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            DrawBackdrop(e.Graphics);
            if (vertices.Count == 0)
            {
                using (Brush b = new SolidBrush(LightTheme ? Color.FromArgb(70, 88, 100) : Color.Silver)) e.Graphics.DrawString(ModelName, Font, b, 15, 15);
                return;
            }
            if (DisplayMode == "位置展示")
            {
                // The plot square is the smaller of the width and the height minus 54, and never
                // below 80.
                float plotSize = Math.Max(80, Math.Min(Width, Math.Max(80, Height - 54)));
                Func<Vec3, PointF> project = delegate(Vec3 v)
                {
                    // Tanh squashes distances so far points stay on screen. At 100 m on X,
                    // tanh(1)≈0.76, placing the point about 0.29 of plotSize from the centre;
                    // height Z moves it up and Y adds a smaller upward shift.
                    return new PointF(Width / 2f + (float)Math.Tanh(v.X / 100.0) * plotSize * 0.38f, Height / 2f - (float)Math.Tanh(v.Z / 100.0) * plotSize * 0.38f - (float)Math.Tanh(v.Y / 100.0) * plotSize * 0.12f);
                };
                if (positionTrail.Count > 1) using (Pen p = new Pen(LightTheme ? Color.FromArgb(0, 111, 170) : Color.FromArgb(38, 211, 255), 2)) e.Graphics.DrawLines(p, positionTrail.Select(project).ToArray());
                PointF c = project(new Vec3((float)MoveX, (float)MoveY, (float)MoveZ));
                using (Brush b = new SolidBrush(Color.Orange)) e.Graphics.FillEllipse(b, c.X - 7, c.Y - 7, 14, 14);
                using (Brush tb = new SolidBrush(LightTheme ? Color.FromArgb(24, 39, 52) : Color.White)) e.Graphics.DrawString(string.Format("X {0:F2} m   Y {1:F2} m   高度 {2:F2} m", MoveX, MoveY, MoveZ), Font, tb, 12, Height - 34);
                return;
            }
            // The bounding box is recomputed from every vertex on each paint, so its centre and
            // span follow the loaded mesh.
            float minX = vertices.Min(v => v.X), maxX = vertices.Max(v => v.X), minY = vertices.Min(v => v.Y), maxY = vertices.Max(v => v.Y), minZ = vertices.Min(v => v.Z), maxZ = vertices.Max(v => v.Z);
            float cx = (minX + maxX) / 2, cy = (minY + maxY) / 2, cz = (minZ + maxZ) / 2;
            float usableHeight = Math.Max(80, Height - 82);
            float span = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
            // Fits the longest box side to 68% of the smaller of width and usable height. A
            // 600×500 control with span 2 gives usableHeight 418 and scale 418·0.68/2≈142.
            float scale = Math.Min(Width, usableHeight) * 0.68f / Math.Max(span, 0.001f);
            Vec3[] transformed = new Vec3[vertices.Count];
            PointF[] sp = new PointF[vertices.Count];
            for (int i = 0; i < vertices.Count; i++)
            {
                Vec3 s = new Vec3(vertices[i].X - cx, vertices[i].Y - cy, vertices[i].Z - cz);
                // Swaps model axes so the model's Y becomes world Z (up) and its Z becomes depth,
                // negated.
                Vec3 world = new Vec3(s.X, -s.Z, s.Y);
                Vec3 view = ApplyView(Rotate(world));
                transformed[i] = view;
                // A depth cue: points with larger view Y are drawn up to 12% larger, clamped to
                // 0.82–1.18.
                float perspective = Math.Max(0.82f, Math.Min(1.18f, 1f + view.Y / Math.Max(span, 0.001f) * 0.12f));
                float pan = DisplayMode == "位置展示" ? (float)(Math.Tanh(MoveX / 100.0) * Width * 0.30) : 0;
                float heightOffset = DisplayMode == "位置展示" ? (float)(Math.Tanh(MoveZ / 100.0) * usableHeight * 0.30) : 0;
                sp[i] = new PointF(Width / 2f + view.X * scale * perspective + pan, usableHeight / 2f - view.Z * scale * perspective - heightOffset);
            }
            // The soft ground ellipse is 62% of the mesh's screen width (at least 36), placed just
            // below its lowest point but no higher than 78% of usable height.
            float shadowWidth = Math.Max(36, (sp.Max(q => q.X) - sp.Min(q => q.X)) * 0.62f);
            float shadowTop = Math.Max(sp.Max(q => q.Y) + 14, usableHeight * 0.78f);
            RectangleF groundShadow = new RectangleF((sp.Min(q => q.X) + sp.Max(q => q.X) - shadowWidth) / 2, Math.Min(usableHeight - 18, shadowTop), shadowWidth, Math.Max(12, shadowWidth * 0.13f));
            using (GraphicsPath shadowPath = new GraphicsPath())
            {
                shadowPath.AddEllipse(groundShadow);
                using (PathGradientBrush shadow = new PathGradientBrush(shadowPath))
                {
                    shadow.CenterColor = LightTheme ? Color.FromArgb(72, 65, 78, 88) : Color.FromArgb(105, 0, 0, 0);
                    shadow.SurroundColors = new[] { Color.Transparent };
                    e.Graphics.FillPath(shadow, shadowPath);
                }
            }
            // Painter's order: faces sorted by mean depth, smallest Y first, so the nearer,
            // perspective-enlarged faces are painted last on top. No face is culled.
            var drawFaces = faces.OrderBy(f => (transformed[f[0]].Y + transformed[f[1]].Y + transformed[f[2]].Y) / 3f).ToList();
            for (int i = 0; i < drawFaces.Count; i++)
            {
                int[] f = drawFaces[i];
                PointF[] poly = new PointF[] { sp[f[0]], sp[f[1]], sp[f[2]] };
                Vec3 a = transformed[f[0]], b = transformed[f[1]], c = transformed[f[2]];
                // Face normal from the cross product (b−a)×(c−a) in view space, so its sign
                // follows the winding of the face's indices.
                float nx = (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
                float ny = (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z);
                float nz = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                float nl = Math.Max(0.0001f, (float)Math.Sqrt(nx * nx + ny * ny + nz * nz));
                // Lambert term against a fixed direction of length about 0.999, clamped at zero.
                // Faces turned away get only the 0.2 diffuse floor.
                float light = Math.Max(0, (-0.35f * nx - 0.45f * ny + 0.82f * nz) / nl);
                float diffuse = 0.20f + 0.80f * light;
                // Raising light to the 7th power keeps the highlight only on faces almost facing
                // the light: 0.9 gives about 0.48, 0.5 gives under 0.01.
                float specular = (float)Math.Pow(light, 7);
                // Channel sums stay within 0–255 because light never exceeds 1. For example, light
                // 1 on the dark theme gives (152,175,199).
                Color fill = LightTheme ? Color.FromArgb((int)(90 + 92 * diffuse + 35 * specular), (int)(105 + 94 * diffuse + 35 * specular), (int)(116 + 96 * diffuse + 35 * specular)) : Color.FromArgb((int)(38 + 72 * diffuse + 42 * specular), (int)(50 + 79 * diffuse + 46 * specular), (int)(61 + 88 * diffuse + 50 * specular));
                using (Brush br = new SolidBrush(fill)) e.Graphics.FillPolygon(br, poly);
                using (Pen pen = new Pen(LightTheme ? Color.FromArgb(34, 45, 58, 66) : Color.FromArgb(42, 185, 214, 226), 0.65f)) e.Graphics.DrawPolygon(pen, poly);
            }
            // The axis marker sits at fixed screen offsets near the bottom-left and does not turn
            // with Roll, Pitch or Yaw.
            PointF origin = new PointF(72, Math.Max(70, usableHeight - 38));
            bool iso = ViewMode == "斜二轴测";
            PointF xAxis = iso ? new PointF(origin.X + 54, origin.Y) : new PointF(origin.X + 48, origin.Y);
            PointF yAxis = iso ? new PointF(origin.X - 30, origin.Y + 30) : new PointF(origin.X, origin.Y - 48);
            PointF zAxis = iso ? new PointF(origin.X, origin.Y - 58) : new PointF(origin.X - 36, origin.Y + 18);
            using (Pen p = new Pen(Color.OrangeRed, 2)) e.Graphics.DrawLine(p, origin, xAxis);
            using (Pen p = new Pen(Color.Lime, 2)) e.Graphics.DrawLine(p, origin, yAxis);
            using (Pen p = new Pen(Color.DeepSkyBlue, 2)) e.Graphics.DrawLine(p, origin, zAxis);
            using (Font small = new Font("Microsoft YaHei UI", 8, FontStyle.Bold))
            {
                e.Graphics.DrawString("X / Roll", small, Brushes.OrangeRed, xAxis);
                e.Graphics.DrawString("Y / Pitch", small, Brushes.Lime, yAxis);
                e.Graphics.DrawString("Z / Yaw（箭体纵轴）", small, Brushes.DeepSkyBlue, zAxis);
            }
            if (ShowModelInfo) using (Brush tb = new SolidBrush(LightTheme ? Color.FromArgb(24, 39, 52) : Color.White))
            {
                StringFormat clipped = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                // Both text rows are single lines, trimmed with an ellipsis to the control width
                // minus margins.
                e.Graphics.DrawString(ModelName, Font, tb, new RectangleF(12, Height - 76, Math.Max(20, Width - 24), 30), clipped);
                string status = DisplayMode == "位置展示" ? string.Format("X {0:F2} m   Y {1:F2} m   高度 {2:F2} m", MoveX, MoveY, MoveZ) : "";
                e.Graphics.DrawString(status, Font, tb, new RectangleF(12, Height - 42, Math.Max(20, Width - 24), 34), clipped);
            }
        }
        private void DrawBackdrop(Graphics g)
        {
            Color c1 = LightTheme ? Color.FromArgb(250, 252, 253) : Color.FromArgb(5, 19, 30);
            Color c2 = LightTheme ? Color.FromArgb(224, 232, 237) : Color.FromArgb(10, 34, 47);
            using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, c1, c2, LinearGradientMode.Vertical)) g.FillRectangle(bg, ClientRectangle);
            // A translucent ground band covers the lowest 30% and fades to transparent downward.
            float groundTop = Height * 0.70f;
            using (LinearGradientBrush ground = new LinearGradientBrush(new RectangleF(0, groundTop, Width, Math.Max(1, Height - groundTop)), LightTheme ? Color.FromArgb(32, 132, 151, 163) : Color.FromArgb(35, 94, 137, 157), Color.Transparent, LinearGradientMode.Vertical)) g.FillRectangle(ground, 0, groundTop, Width, Height - groundTop);
            using (Pen grid = new Pen(LightTheme ? Color.FromArgb(196, 215, 226) : Color.FromArgb(28, 72, 92)))
            {
                if (ViewMode != "斜二轴测")
                {
                    // Views other than the oblique one get a flat grid splitting the control into
                    // tenths each way.
                    for (int i = 1; i < 10; i++) { g.DrawLine(grid, Width * i / 10, 0, Width * i / 10, Height); g.DrawLine(grid, 0, Height * i / 10, Width, Height * i / 10); }
                    return;
                }
                float side = Math.Max(80, Math.Min(Width, Height));
                float centerX = Width * 0.5f, centerY = Height * 0.45f;
                // The box is sized from the smaller control side and centred slightly above the
                // middle; depth lines recede down and to the left by 16% and 13% of that side.
                float left = centerX - side * 0.30f, right = centerX + side * 0.30f, top = centerY - side * 0.32f, bottom = centerY + side * 0.27f;
                PointF depth = new PointF(-side * 0.16f, side * 0.13f);
                for (int i = 0; i <= 12; i++)
                {
                    float x = left + (right - left) * i / 12f;
                    float y = top + (bottom - top) * i / 12f;
                    g.DrawLine(grid, x, top, x, bottom);
                    g.DrawLine(grid, left, y, right, y);
                    g.DrawLine(grid, left, y, left + depth.X, y + depth.Y);
                    g.DrawLine(grid, x, bottom, x + depth.X, bottom + depth.Y);
                }
                using (Pen frame = new Pen(LightTheme ? Color.FromArgb(115, 151, 171) : Color.FromArgb(70, 135, 155), 2))
                {
                    g.DrawRectangle(frame, left, top, right - left, bottom - top);
                    g.DrawLine(frame, left, top, left + depth.X, top + depth.Y);
                    g.DrawLine(frame, left, bottom, left + depth.X, bottom + depth.Y);
                    g.DrawLine(frame, right, bottom, right + depth.X, bottom + depth.Y);
                    g.DrawLine(frame, left + depth.X, top + depth.Y, left + depth.X, bottom + depth.Y);
                    g.DrawLine(frame, left + depth.X, bottom + depth.Y, right + depth.X, bottom + depth.Y);
                }
            }
        }
        /// <summary>
        /// Andrew's monotone chain over points sorted by X then Y: builds the lower hull, then the
        /// upper, and returns the hull without repeating the start point.
        /// </summary>
        private static PointF[] ConvexHull(IEnumerable<PointF> points)
        {
            List<PointF> p = points.Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            // Up to two distinct points are returned as they are, since they already form their
            // own hull.
            if (p.Count <= 2) return p.ToArray();
            // Positive when o→a→b turns counter-clockwise in screen coordinates. Zero or less pops
            // the last hull point, so collinear points are left out.
            Func<PointF, PointF, PointF, float> cross = delegate(PointF o, PointF a, PointF b) { return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X); };
            List<PointF> h = new List<PointF>();
            foreach (PointF q in p)
            {
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            // Marks where the lower hull ends, so the upper pass never pops points that belong to
            // it.
            int t = h.Count;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                PointF q = p[i];
                while (h.Count > t && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            // The upper pass ends back at the first sorted point, which is already in the hull, so
            // that copy is removed.
            if (h.Count > 1) h.RemoveAt(h.Count - 1);
            return h.ToArray();
        }
    }
}
