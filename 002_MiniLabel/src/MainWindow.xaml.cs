/*
 * Lets the user enter label text, pick a font and an engraved flag, then builds a 3D label mesh
 * and sends it to a remote editor. Settings are kept in an XML file under the roaming application
 * data folder. They are restored while _loadingState is set, so the change handlers wired
 * afterwards do not overwrite the file during the restore. On apply, BuildLabel extrudes the text
 * with HelixToolkit and adds a flat quad and a box beneath it. It converts all three to g4 meshes,
 * remeshes them and passes them to TextPlaneCutBoolean. The result may be mirrored, has its
 * boundary loops smoothed, is written as OBJ to the temp folder and imported through the shared
 * remote-control instance, and a stored command sequence follows.
 */
using HelixToolkit.Wpf;
using DorveFen.CAD;
using DorveFenSA;
using g4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using gs;


namespace MiniLabel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings record round-tripped by XmlSerializer, which reads and writes its public
        /// get/set properties through the implicit parameterless constructor.
        /// </summary>
        [Serializable]
        public class MiniLabelSettings
        {
            public bool IsEngravedChecked { get; set; } = false;
            public string LastText { get; set; } = "Enter text here";
            public string LastFontFamily { get; set; } = "Arial";
            /// <summary>
            /// NaN means no saved position; ApplySettings moves the window only when both
            /// coordinates are numbers.
            /// </summary>
            public double WindowLeft { get; set; } = double.NaN;
            public double WindowTop { get; set; } = double.NaN;
        }

        /// <summary>
        /// Set while MainWindow_Loaded restores state; SaveSettings returns early while it is true,
        /// so programmatic changes to the text box, combo box and toggle during the restore never
        /// write a half-applied file.
        /// </summary>
        private bool _loadingState = false;
        /// <summary>
        /// Extruded text mesh from the latest BuildLabel run, replaced on each build.
        /// </summary>
        private MeshGeometry3D textGeometry;
        /// <summary>
        /// Per-user folder under roaming AppData; SaveSettings creates it on demand before writing.
        /// </summary>
        private static string StateFolder =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiniLabel");
        private static string StateFilePath =>
            System.IO.Path.Combine(StateFolder, "MiniLabelSettings.xml");

        /// <summary>
        /// Viewport that BuildLabel clears and then refills with the text, quad and box preview
        /// models.
        /// </summary>
        HelixViewport3D helixViewport = new HelixViewport3D();
        /// <summary>
        /// Shared singleton connection used to test connectivity, import the OBJ result, rename it
        /// and run stored commands.
        /// </summary>
        readonly DorveFenSA.RemoteControlTCP rc = DorveFenSA.RemoteControlTCP.Instance;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Order matters: fonts must fill the combo box before LoadSettings can select a saved
        /// font, and handlers are wired last so neither step triggers a save.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _loadingState = true;
            LoadFonts();
            LoadSettings();
            WireStateChangeHandlers();
            _loadingState = false;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSettings();
        }

        private void WireStateChangeHandlers()
        {
            // Every edit, font pick, toggle and window move rewrites the whole settings file, so
            // dragging the window saves on each LocationChanged event.
            textBoxAddText.TextChanged += (s, e) => SaveSettings();
            comboBoxFont.SelectionChanged += (s, e) => SaveSettings();
            BtEngraved.Checked += (s, e) => SaveSettings();
            BtEngraved.Unchecked += (s, e) => SaveSettings();
            LocationChanged += (s, e) => SaveSettings();
        }

        private void LoadSettings()
        {
            // Any IO, deserialization or apply failure lands in the empty catch, so a corrupt file
            // acts like a missing one, apart from values already applied before the throw.
            try
            {
                // A missing file leaves the LoadFonts and XAML defaults in place.
                if (!System.IO.File.Exists(StateFilePath)) return;
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(MiniLabelSettings));
                using (var sr = new System.IO.StreamReader(StateFilePath))
                {
                    var settings = (MiniLabelSettings)xs.Deserialize(sr);
                    ApplySettings(settings);
                }
            }
            catch (Exception) { /* Ignore load errors */ }
        }

        private void ApplySettings(MiniLabelSettings settings)
        {
            // Empty saved text keeps whatever the text box already holds.
            if (!string.IsNullOrEmpty(settings.LastText))
                textBoxAddText.Text = settings.LastText;

            if (!string.IsNullOrEmpty(settings.LastFontFamily))
            {
                // Matches FontFamily.Source case-insensitively against installed fonts; a font
                // that is no longer installed leaves the LoadFonts choice (Arial or the first
                // font) selected.
                var font = Fonts.SystemFontFamilies.FirstOrDefault(
                    f => f.Source.Equals(settings.LastFontFamily, StringComparison.OrdinalIgnoreCase));
                if (font != null)
                    comboBoxFont.SelectedItem = font;
            }

            BtEngraved.IsChecked = settings.IsEngravedChecked;

            // Both coordinates must be numbers; Manual startup location makes Left and Top the
            // window's position.
            if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.WindowLeft;
                Top = settings.WindowTop;
            }
        }

        private void SaveSettings()
        {
            // Skips saving while state is being restored.
            if (_loadingState) return;
            try
            {
                // Falls back to "Arial" when no font is selected, and a null toggle state is
                // stored as false.
                var selectedFont = comboBoxFont.SelectedItem as FontFamily;
                var cfg = new MiniLabelSettings
                {
                    LastText = textBoxAddText.Text,
                    LastFontFamily = selectedFont?.Source ?? "Arial",
                    IsEngravedChecked = BtEngraved.IsChecked ?? false,
                    WindowLeft = Left,
                    WindowTop = Top
                };

                if (!System.IO.Directory.Exists(StateFolder))
                    System.IO.Directory.CreateDirectory(StateFolder);

                var xs = new System.Xml.Serialization.XmlSerializer(typeof(MiniLabelSettings));
                // The writer replaces the file each time; any failure, such as a locked file or a
                // denied folder, is swallowed by the catch below.
                using (var sw = new System.IO.StreamWriter(StateFilePath))
                {
                    xs.Serialize(sw, cfg);
                }
            }
            catch (Exception) { /* Ignore save errors */ }
        }
        /// <summary>
        /// System temp folder, where BuildLabel writes the OBJ result before import.
        /// </summary>
        private static string AppTempPath =>
            System.IO.Path.GetTempPath();

        /// <summary>
        /// Fonts are sorted by their Source string; if Arial is absent the first font is selected,
        /// and an empty list leaves nothing selected.
        /// </summary>
        private void LoadFonts()
        {
            // All installed system fonts sorted by name
            var sysFonts = Fonts.SystemFontFamilies
                .OrderBy(f => f.Source)
                .ToList();

            comboBoxFont.ItemsSource = sysFonts;

            // Select Arial by default
            var defaultFont = sysFonts.FirstOrDefault(
                f => f.Source.Equals("Arial", StringComparison.OrdinalIgnoreCase));
            if (defaultFont != null)
                comboBoxFont.SelectedItem = defaultFont;
            else if (sysFonts.Count > 0)
                comboBoxFont.SelectedIndex = 0;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves explicitly, then Close raises Closing, which saves once more.
            SaveSettings();
            this.Close();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var aboutWin = new AboutWindow { Owner = this };
            aboutWin.ShowDialog();
        }

        private void WindowDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, for example when another button
            // started the press, and the empty catch discards that.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch { }
            }
        }

        private void BtEngraved_Checked(object sender, RoutedEventArgs e)
        {
         
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {           
            string labelText = textBoxAddText.Text;
            
            // Whitespace-only text and a missing font both stop here, so BuildLabel never runs
            // with blank text or no font.
            if (string.IsNullOrWhiteSpace(labelText))
            {
                MessageBox.Show("Please enter text for the label.", "Label Creator", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (comboBoxFont.SelectedItem == null)
            {
                MessageBox.Show("Please select a font.", "Label Creator", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The summary box is modal, so the build starts only after the user dismisses it.
            MessageBox.Show($"Label text: {labelText}\nFont: {((FontFamily)comboBoxFont.SelectedItem).Source}\n" +
                $"Engraved: {BtEngraved.IsChecked ?? false}", 
                "Preview");
                BuildLabel();            
        }
        /// <summary>
        /// Writes the mesh as one unnamed OBJ object with g4's OBJWriter; the false append flag
        /// truncates any existing file, and the flags choose groups, per-vertex colours and UVs.
        /// </summary>
        public void WriteDebugMesh(g4.IMesh mesh, string fullPath, bool write_groups = true, bool write_vtxcolors = false, bool write_vtxuv = false)
        {
            OBJWriter writer = new OBJWriter();
            var file = new System.IO.StreamWriter(fullPath, false);
            var results = new List<WriteMesh>() { new WriteMesh(mesh, "") };
            writer.Write(file, results, new WriteOptions() {
                bWriteGroups = write_groups,
                bPerVertexColors = write_vtxcolors,
                bPerVertexUVs = write_vtxuv
            });
            file.Close();
        }


        /// <summary>
        /// Copies positions in order, so WPF vertex i becomes DMesh3 vertex i in the fresh mesh,
        /// which lets TriangleIndices be reused unchanged. A null input returns an empty mesh, and
        /// WPF normals and texture coordinates are not copied.
        /// </summary>
        private static g4.DMesh3 TransferMeshGeometry3DToDMesh3(MeshGeometry3D mesh)
        {
            g4.DMesh3 meshOut = new DMesh3(true, false, false, false);

            if (mesh == null)
                return meshOut;

            int mesh_vertex_count = mesh.Positions.Count;

            for (int i = 0; i < mesh_vertex_count; i++)
            {
                var v = mesh.Positions[i];
                meshOut.AppendVertex(new g4.Vector3d(v.X, v.Y, v.Z));
            }

            // The i + 2 bound drops one or two leftover indices at the end rather than reading
            // past the list.
            for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
            {
                meshOut.AppendTriangle(
                    mesh.TriangleIndices[i],
                    mesh.TriangleIndices[i + 1],
                    mesh.TriangleIndices[i + 2],
                    -1
                );
            }

            return meshOut;
        }

        /// <summary>
        /// Pins geometry and remeshes in place. Boundary edges may neither flip nor collapse, and
        /// interior edges whose opening angle exceeds 35 degrees may not flip; both pin their
        /// endpoints, which keeps outlines and sharp corners. Fifteen passes then run on the input
        /// mesh itself, projecting onto a copy taken beforehand, and the same instance is
        /// compacted, given normals and returned.
        /// </summary>
        private static g4.DMesh3 remesh_constraints_fixedverts(g4.DMesh3 mesh, double maxEdge)
        {
            var constraints = new MeshConstraints();

            foreach (var eid in mesh.EdgeIndices())
            {
                if (mesh.IsBoundaryEdge(eid))
                {
                    constraints.SetOrUpdateEdgeConstraint(eid, new EdgeConstraint(
                        EdgeRefineFlags.NoFlip | EdgeRefineFlags.NoCollapse));
                    g4.Index2i ev = mesh.GetEdgeV(eid);
                    constraints.SetOrUpdateVertexConstraint(ev.a, new VertexConstraint(true));
                    constraints.SetOrUpdateVertexConstraint(ev.b, new VertexConstraint(true));
                }
            }

            double crease_angle = 35.0;
            foreach (var eid in mesh.EdgeIndices())
            {
                if (mesh.IsBoundaryEdge(eid)) continue;
                if (g4.MeshUtil.OpeningAngleD(mesh, eid) > crease_angle)
                {
                    constraints.SetOrUpdateEdgeConstraint(eid, new EdgeConstraint(EdgeRefineFlags.NoFlip));
                    g4.Index2i ev = mesh.GetEdgeV(eid);
                    constraints.SetOrUpdateVertexConstraint(ev.a, new VertexConstraint(true));
                    constraints.SetOrUpdateVertexConstraint(ev.b, new VertexConstraint(true));
                }
            }

            // Snapshot made before any pass and used as the projection target, so smoothed
            // vertices are pulled back onto the starting surface.
            g4.DMesh3 meshFixed = new DMesh3(mesh, false, true, true, true);
            var remesher = new g4.Remesher(mesh) { MaxEdgeLength = maxEdge, SmoothSpeedT = 0.5 };
            remesher.EdgeFlipTolerance = 0.0;

            remesher.Precompute();
            remesher.SetExternalConstraints(constraints);
            remesher.SetProjectionTarget(new MeshProjectionTarget(meshFixed));

            remesher.EnableFlips = true;
            remesher.EnableSplits = true;
            remesher.EnableCollapses = true;
            // With maxEdge 0.3 the target edge range is 0.15 to 0.3; the MaxEdgeLength below
            // repeats the initializer's value.
            remesher.MinEdgeLength = 0.5 * maxEdge;
            remesher.MaxEdgeLength = maxEdge;
            remesher.EnableSmoothing = true;

            for (int i = 0; i < 15; i++)
                remesher.BasicRemeshPass();

            // Collapses leave unused indices, so compaction renumbers vertices and triangles
            // densely before normals are computed.
            mesh.CompactInPlace();
            g4.MeshNormals.QuickCompute(mesh);

            return mesh;
        }

        /// <summary>
        /// Reflects each vertex across the plane with v' = v - 2dn, where d is the signed distance.
        /// For example, plane z=5 with normal (0,0,1) and a vertex at z=8 give d=3 and z'=2.
        /// Triangles are rebuilt with b and c swapped, because a reflection reverses handedness.
        /// The input mesh is left unchanged.
        /// </summary>
        private static g4.DMesh3 MirrorMesh(g4.DMesh3 mesh, g4.Vector3d planeOrigin, g4.Vector3d planeNormal)
        {
            // Normalizing makes Dot a true distance; Vector3d is a struct, so the caller's vector
            // is not altered.
            planeNormal.Normalize();
            g4.DMesh3 outMesh = new DMesh3(true, false, false, false);

            var mirroredVerts = new Dictionary<int, int>();

            foreach (int vid in mesh.VertexIndices())
            {
                g4.Vector3d v = mesh.GetVertex(vid);
                g4.Vector3d v_from_plane = v - planeOrigin;
                double dist = v_from_plane.Dot(planeNormal);
                g4.Vector3d v_mirrored = v - 2.0 * dist * planeNormal;

                int nid = outMesh.AppendVertex(v_mirrored);
                mirroredVerts[vid] = nid;
            }

            foreach (int tid in mesh.TriangleIndices())
            {
                g4.Index3i t = mesh.GetTriangle(tid);
                int a = mirroredVerts[t.a];
                int b = mirroredVerts[t.b];
                int c = mirroredVerts[t.c];
                outMesh.AppendTriangle(a, c, b, -1);
            }

            outMesh.CompactInPlace();
            g4.MeshNormals.QuickCompute(outMesh);

            return outMesh;
        }

        /// <summary>
        /// Welds vertices by rounding coordinates scaled by 1/weldTol to integer cell keys;
        /// vertices sharing a key merge into the first one seen, which keeps its own position. With
        /// weldTol 1e-6, x=1.0000004 and x=0.9999998 both round to 1000000. Points near a cell edge
        /// can still land in different cells. MeshAutoRepair then runs with RemoveMode Large.
        /// </summary>
        private static g4.DMesh3 CleanAndRepair(g4.DMesh3 source, double weldTol)
        {
            g4.DMesh3 outMesh = new DMesh3(true, false, false, false);
            var vertexMap = new Dictionary<int, int>();

            var grid = new Dictionary<Tuple<long, long, long>, int>();
            double scale = 1.0 / weldTol;

            foreach (int vid in source.VertexIndices())
            {
                g4.Vector3d v = source.GetVertex(vid);
                long gx = (long)Math.Round(v.x * scale);
                long gy = (long)Math.Round(v.y * scale);
                long gz = (long)Math.Round(v.z * scale);

                var key = Tuple.Create(gx, gy, gz);
                if (!grid.TryGetValue(key, out int existingVid))
                {
                    existingVid = outMesh.AppendVertex(v);
                    grid[key] = existingVid;
                }
                vertexMap[vid] = existingVid;
            }

            foreach (int tid in source.TriangleIndices())
            {
                g4.Index3i t = source.GetTriangle(tid);
                int a = vertexMap[t.a];
                int b = vertexMap[t.b];
                int c = vertexMap[t.c];

                // A triangle with welded-together corners has no area, so it is skipped.
                if (a != b && b != c && a != c)
                {
                    outMesh.AppendTriangle(a, b, c, -1);
                }
            }

            outMesh.CompactInPlace();
            g4.MeshNormals.QuickCompute(outMesh);

            var fixer = new MeshAutoRepair(outMesh);
            fixer.RemoveMode = MeshAutoRepair.RemoveModes.Large;
            fixer.Apply();

            return outMesh;
        }

        private void BuildLabel()
        {
            // 1. Verify connection
            bool isEngraved = BtEngraved?.IsChecked ?? false;
            // Stops before any geometry work when the remote side does not answer.
            if (!rc.TestConnection())
            {
                MessageBox.Show("Cannot connect. Restart MM.");
                return;
            }

            // 2. Generate text geometry
            string labelText = this.textBoxAddText.Text;
            // Passes the combo box's displayed text to ExtrudeText as the font family name.
            string fontFamily = this.comboBoxFont.Text;

            helixViewport.Children.Clear();

            MeshBuilder meshBuilder = new MeshBuilder(false, false, false);
            // Bold text of size 2 runs along +X and is extruded from z=0 to z=1.
            TextExtrusionExtensions.ExtrudeText(
                meshBuilder,
                labelText,
                fontFamily,
                FontStyles.Normal,
                FontWeights.Bold,
                2,
                new Vector3D(1, 0, 0),
                new Point3D(0, 0, 0),
                new Point3D(0, 0, 1)
            );

            textGeometry = meshBuilder.ToMesh(true);


            MaterialGroup meshMaterial = new MaterialGroup();
            meshMaterial.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.DarkViolet)));
            meshMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 100));

            Model3DGroup modelGroup = new Model3DGroup();
            GeometryModel3D model = new GeometryModel3D(textGeometry, meshMaterial);
            model.BackMaterial = meshMaterial;
            modelGroup.Children.Add(model);

            // Centre of the text bounds; the cut quad sits at midZ, halfway through the extrusion,
            // so z from 0 to 1 gives midZ 0.5.
            Rect3D bounds = model.Bounds;
            double midZ = bounds.Location.Z + (bounds.SizeZ / 2);
            double midX = bounds.Location.X + (bounds.SizeX / 2);
            double midY = bounds.Location.Y + (bounds.SizeY / 2);

            var bbox = textGeometry.Bounds;
            // cutH takes the X size and cutW the Y size; the 0.5 margin leaves a 0.25 border on
            // each side, so text 10 by 2 gives a 10.5 by 2.5 quad centred on the text.
            double cutH = bbox.Size.X;
            double cutW = bbox.Size.Y;
            double cutMargin = 0.5;
            double cutSizeX = cutH + cutMargin;
            double cutSizeY = cutW + cutMargin;

            var builder = new MeshBuilder();
            // Corners a0 to d0 go counterclockwise as seen from +Z, and the box below reuses this
            // order.
            Point3D a0 = new Point3D(midX - cutSizeX / 2, midY - cutSizeY / 2, midZ);
            Point3D b0 = new Point3D(midX + cutSizeX / 2, midY - cutSizeY / 2, midZ);
            Point3D c0 = new Point3D(midX + cutSizeX / 2, midY + cutSizeY / 2, midZ);
            Point3D d0 = new Point3D(midX - cutSizeX / 2, midY + cutSizeY / 2, midZ);
            builder.AddQuad(a0, b0, c0, d0);
            MeshGeometry3D planeGeometry = builder.ToMesh(false);

            modelGroup.Children.Add(new GeometryModel3D(planeGeometry,
                new DiffuseMaterial(new SolidColorBrush(Colors.LightGray))));

            // The box extends from midZ down by the text depth plus 2, so its top face coincides
            // with the quad; depth 1 and midZ 0.5 give z from -2.5 to 0.5.
            double zThickness = bounds.SizeZ + 2;
            double zTop = midZ;
            double zBottom = midZ - zThickness;
            // Indices 0 to 3 are the bottom ring and 4 to 7 the top ring, each in a, b, c, d
            // order.
            Point3DCollection positions = new Point3DCollection
            {
                new Point3D(a0.X, a0.Y, zBottom), new Point3D(b0.X, b0.Y, zBottom),
                new Point3D(c0.X, c0.Y, zBottom), new Point3D(d0.X, d0.Y, zBottom),
                new Point3D(a0.X, a0.Y, zTop),    new Point3D(b0.X, b0.Y, zTop),
                new Point3D(c0.X, c0.Y, zTop),    new Point3D(d0.X, d0.Y, zTop)
            };

            // Twelve triangles, two per face: bottom, top, then the four sides, wound consistently
            // across all six faces.
            Int32Collection indices = new Int32Collection
            {
                0,1,2, 0,2,3,
                4,6,5, 4,7,6,
                0,4,5, 0,5,1,
                1,5,6, 1,6,2,
                2,6,7, 2,7,3,
                3,7,4, 3,4,0,
            };

            MeshGeometry3D extrudedBox = new MeshGeometry3D
            {
                Positions = positions,
                TriangleIndices = indices,
                Normals = new Vector3DCollection()
            };

            modelGroup.Children.Add(new GeometryModel3D(extrudedBox,
                new DiffuseMaterial(new SolidColorBrush(Colors.LightBlue)))
                { BackMaterial = new DiffuseMaterial(new SolidColorBrush(Colors.LightBlue)) });

            ModelVisual3D visual = new ModelVisual3D { Content = modelGroup };
            helixViewport.Children.Add(visual);

            // All three meshes are remeshed to edges of at most 0.3, and only the box is welded
            // with CleanAndRepair first; exceptions in these steps are not caught by the try
            // below.
            g4.DMesh3 planeMesh = TransferMeshGeometry3DToDMesh3(planeGeometry);
            var remeshedPlane = remesh_constraints_fixedverts(planeMesh, 0.3);
            g4.DMesh3 boxMesh = TransferMeshGeometry3DToDMesh3(extrudedBox);
            var remeshedBox = remesh_constraints_fixedverts(CleanAndRepair(boxMesh, 1e-6), 0.3);
            g4.DMesh3 textMesh = TransferMeshGeometry3DToDMesh3(textGeometry);
            var remeshedText = remesh_constraints_fixedverts(textMesh, 0.3);
            try
            {
                // Inputs are set as properties, and Result is read only after Compute returns
                // true.
                var op = new TextPlaneCutBoolean();

                op.UseEdgeStitching = true;
                op.TextMesh = remeshedText;
                op.BoxMesh = remeshedBox;
                op.PlaneMesh = remeshedPlane;

                op.VertexSnapTol = 1e-5;

                if (!op.Compute())
                {
                    MessageBox.Show("Text-Plane-Box boolean operation failed");
                    return;
                }

                g4.DMesh3 keep = op.Result;

                // Mesh quality pass
                keep = remesh_constraints_fixedverts(keep, 0.2);
                // A finer 0.2 pass has just run on the combined result; if CheckValidity throws,
                // the outer catch shows the message.
                keep.CompactInPlace();
                g4.MeshNormals.QuickCompute(keep);
                keep.CheckValidity();

                // Calculate mirroring plane
                var resultBounds = keep.CachedBounds;
                // planeZ is the midpoint of the result's Z extent, so Z from -2.5 to 0.5 gives
                // -1.0; with a +Z normal the origin's X and Y have no effect.
                double planeZ = (resultBounds.Min.z + resultBounds.Max.z) / 2.0;
                g4.Vector3d planeOrigin = new g4.Vector3d(0.0, 0.0, planeZ);
                g4.Vector3d planeNormal = new g4.Vector3d(0.0, 0.0, 1.0);
                // In engraved mode the result is reflected through that plane within the same Z
                // range, and then ReverseOrientation flips every triangle's winding.
                if (isEngraved)
                {
                    keep = MirrorMesh(keep, planeOrigin, planeNormal);
                    keep.ReverseOrientation();
                }

                // Smoothen cut boundary loops
                var loops = new MeshBoundaryLoops(keep);
                // Only open loops with three or more vertices are smoothed; a failure on one loop
                // is written to the console and the other loops still run.
                if (loops.Count > 0)
                {
                    foreach (var loop in loops.Loops)
                    {
                        if (loop.VertexCount > 2)
                        {
                            try
                            {
                                var smoother = new MeshLoopSmooth(keep, loop);
                                smoother.Smooth();
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine($"Failed to smooth loop: {ex.Message}");
                            }
                        }
                    }
                }





                // Fixed name in the temp folder, overwritten on every build.
                string resultFile = System.IO.Path.Combine(MainWindow.AppTempPath, "temp_label_result.obj");
                this.WriteDebugMesh(keep, resultFile, false, false, false);

                List<int> importedIds = new List<int>();
                // The import fills importedIds, and only the first id is renamed.
                if (rc.ImportFile(resultFile, ref importedIds))
                {
                    if (importedIds.Count > 0)
                    {
                        rc.SetObjectName(importedIds[0], "TextLabel_Engraved");
                    }
                }
                else
                {
                    MessageBox.Show("Import of the label into the editor failed");
                    return;
                }
                // This command sequence runs only after a successful import.
                StoredCommands cmds = new StoredCommands();
                // Sent as one batch: select all, makePart, select all again, discard, then accept.
                cmds.AppendBeginToolCommand("select");
                cmds.AppendSelectCommand_All();
                cmds.AppendBeginToolCommand("makePart");
                cmds.AppendBeginToolCommand("select");
                cmds.AppendSelectCommand_All();
                cmds.AppendBeginToolCommand("discard");
                cmds.AppendCompleteToolCommand("accept");
                rc.ExecuteCommands(cmds);
            }
            catch (Exception ex)
            {
                // Catches exceptions from the boolean step through the remote command run,
                // including the OBJ write and the import.
                MessageBox.Show($"Boolean operation failed: {ex.Message}");
            }
        }
    }
}
