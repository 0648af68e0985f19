/*
 * Builds three coloured cubes in a 3D viewport, each driven by animation clocks for rotation,
 * vertical scaling and visibility, and either plays them live or steps them frame by frame into an
 * AVI file. CreateCube, run during construction, creates every clock and stops it at once, so
 * nothing moves until Start begins them all; Stop halts them again. SaveAsAvi seeks every clock to
 * each frame time, renders the canvas to a temporary PNG through SaveImage, and hands that bitmap
 * to the AVI writer. The clock fields are the shared state, and Start, Stop and the export all
 * rely on CreateCube having filled them.
 */
namespace Example06_3DAnimation02
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Media3D;
    using Microsoft.Win32;
    using System.IO;

    partial class MainWindow
        : Window
    {
        /// <summary>
        /// Length of one full turn; each scale animation takes half of it in each direction, and
        /// the visibility delays are multiples of it.
        /// </summary>
        private const double TIME = 4;// sec
        /// <summary>
        /// Sets the cube count and array sizes; cube i sits at x = (i - 1) * 6, so three cubes land
        /// at -6, 0 and 6.
        /// </summary>
        private const int NUM_C = 3;// number of cubes

        private AnimationClock[] _clockRot = new AnimationClock[NUM_C];// rotate
        /// <summary>
        /// Only cubes 0 and 1 get a scale clock; cube 2 keeps its height.
        /// </summary>
        private AnimationClock _clockScY0;// scale Y
        private AnimationClock _clockScY1;// scale Y
        /// <summary>
        /// Each cube starts collapsed and becomes visible after its own delay.
        /// </summary>
        private AnimationClock[] _clockVis = new AnimationClock[NUM_C];// visibility

        public MainWindow()
        {
            this.InitializeComponent();

            this.InitializeWindow();
        }

        private void btnAvi_Click(object sender, RoutedEventArgs e)
        {
            string filepath = this.GetAviFilePath();
            // An empty path means the dialog was cancelled, so nothing is written.
            if (0 < filepath.Length)
            {
                this.SaveAsAvi(filepath);
                MessageBox.Show("OK");
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // All clocks begin in the same handler so their phases line up.
            for (int i = 0; i < NUM_C; ++i)
            {
                this._clockRot[i].Controller.Begin();
                this._clockVis[i].Controller.Begin();
            }
            this._clockScY0.Controller.Begin();
            this._clockScY1.Controller.Begin();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < NUM_C; ++i)
            {
                this._clockRot[i].Controller.Stop();
                this._clockVis[i].Controller.Stop();
            }
            this._clockScY0.Controller.Stop();
            this._clockScY1.Controller.Stop();
        }

        /// <summary>
        /// Builds one square face from four corners, split into triangles 0-1-2 and 0-2-3; the
        /// texture coordinates map the brush's corners to the corners in order.
        /// </summary>
        private GeometryModel3D GModel3D(Brush brush, Point3DCollection vp3col)
        {
            var mGeo3D = new MeshGeometry3D();
            mGeo3D.Positions = vp3col;
            mGeo3D.TriangleIndices = new Int32Collection(new int[]{ 0, 1, 2, 0, 2, 3 });
            mGeo3D.TextureCoordinates = new PointCollection(new Point[]
                {
                    new Point(0, 0),
                    new Point(0, 1),
                    new Point(1, 1),
                    new Point(1, 0),
                });

            return new GeometryModel3D
            {
                Geometry = mGeo3D,
                Material = new DiffuseMaterial(brush)
            };
        }

        /// <summary>
        /// Collapsed at time 0 and Visible at the given time. With time 0 both key frames fall at 0
        /// and the cube shows at once; afterwards the value stays at the last key frame under the
        /// default fill behaviour.
        /// </summary>
        private ObjectAnimationUsingKeyFrames OaUkfVis(double time)
        {
            ObjectAnimationUsingKeyFrames oaukf = new ObjectAnimationUsingKeyFrames();

            DiscreteObjectKeyFrame dokf = new DiscreteObjectKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)),
                Value = Visibility.Collapsed,
            };
            oaukf.KeyFrames.Add(dokf);

            dokf = new DiscreteObjectKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(time)),
                Value = Visibility.Visible,
            };
            oaukf.KeyFrames.Add(dokf);

            return oaukf;
        }

        private string GetAviFilePath()
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "aviファイル|*.avi;*.avi";

            string filepath = string.Empty;
            // ShowDialog returns a nullable bool, and null counts as cancel.
            if (dialog.ShowDialog() ?? false)
            {
                filepath = dialog.FileName;
            }

            return filepath;
        }

        private void CreateCube()
        {
            Point3DCollection[] p3cols = new Point3DCollection[6];
            // The six faces of a cube spanning -1 to 1 on every axis, four corners each.
            p3cols[0] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("1,-1,-1 1,-1,1 -1,-1,1 -1,-1,-1");
            p3cols[1] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("-1,1,-1 -1,1,1 1,1,1 1,1,-1");
            p3cols[2] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("-1,1,-1 -1,-1,-1 -1,-1,1 -1,1,1");
            p3cols[3] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("1,1,1 1,-1,1 1,-1,-1 1,1,-1");
            p3cols[4] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("1,1,-1 1,-1,-1 -1,-1,-1 -1,1,-1");
            p3cols[5] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("-1,1,1 -1,-1,1 1,-1,1 1,1,1");

            Color[] colors = new Color[] {
                (Color)ColorConverter.ConvertFromString("Yellow"),
                (Color)ColorConverter.ConvertFromString("ForestGreen"),
                (Color)ColorConverter.ConvertFromString("MediumVioletRed"),
                (Color)ColorConverter.ConvertFromString("DodgerBlue"),
                (Color)ColorConverter.ConvertFromString("Chocolate"),
                (Color)ColorConverter.ConvertFromString("Red"),
            };

            ModelUIElement3D[] em3ds = new ModelUIElement3D[NUM_C];
            for (int i = 0; i < NUM_C; ++i)
            {
                Model3DGroup model3DGroup = new Model3DGroup();
                for (int j = 0; j < 6; ++j)
                {
                    // Each cube starts two colours further along the list. For example, cube 1
                    // face 0 gets colors[2], MediumVioletRed, and face 5 gets colors[(2 + 5) % 6 =
                    // 1], ForestGreen.
                    Color col = colors[(i * 2 + j) % 6];

                    model3DGroup.Children.Add(this.GModel3D(new SolidColorBrush(col), p3cols[j]));
                }

                em3ds[i] = new ModelUIElement3D();
                em3ds[i].Model = model3DGroup;
                var t3dg = new Transform3DGroup();
                em3ds[i].Transform = t3dg;

                var axisangle = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
                // The rotation comes first, so each cube spins about its own vertical axis before
                // being moved. A scale added later changes Y only, so the x offset stays as it is.
                t3dg.Children.Add(new RotateTransform3D(axisangle));
                var aRota = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(TIME)));
                aRota.RepeatBehavior = RepeatBehavior.Forever;
                this._clockRot[i] = aRota.CreateClock();
                axisangle.ApplyAnimationClock(AxisAngleRotation3D.AngleProperty, this._clockRot[i]);
                // Each clock is stopped right after creation, so the scene stays still until Start
                // or the export drives it.
                this._clockRot[i].Controller.Stop();

                var translate = new TranslateTransform3D((i - 1) * 6, 0, 0);
                t3dg.Children.Add(translate);

                if (i < 2)//0 or 1
                {
                    var scale = new ScaleTransform3D();
                    t3dg.Children.Add(scale);
                    if (i == 0)
                    {
                        // Only a target value is given, so ScaleY runs from its base value of 1 up
                        // to 3 over TIME / 2 seconds, then back, forever.
                        var aldY = new DoubleAnimation(3, new Duration(TimeSpan.FromSeconds(TIME / 2)));
                        aldY.AutoReverse = true;
                        aldY.RepeatBehavior = RepeatBehavior.Forever;
                        this._clockScY0 = aldY.CreateClock();
                        scale.ApplyAnimationClock(ScaleTransform3D.ScaleYProperty, this._clockScY0);
                        this._clockScY0.Controller.Stop();
                    }
                    else
                    {
                        var aldY = new DoubleAnimation(2, new Duration(TimeSpan.FromSeconds(TIME / 2)));
                        aldY.AutoReverse = true;
                        aldY.RepeatBehavior = RepeatBehavior.Forever;
                        this._clockScY1 = aldY.CreateClock();
                        scale.ApplyAnimationClock(ScaleTransform3D.ScaleYProperty, this._clockScY1);
                        this._clockScY1.Controller.Stop();
                    }
                }

                // The visibility clocks show cube 1 at 0 s, cube 0 at TIME (4 s) and cube 2 at
                // TIME * 2 (8 s).
                em3ds[i].Visibility = Visibility.Collapsed;
                if (i == 0)
                    this._clockVis[i] = this.OaUkfVis(TIME).CreateClock();
                else if (i == 1)
                    this._clockVis[i] = this.OaUkfVis(0).CreateClock();
                else
                    this._clockVis[i] = this.OaUkfVis(TIME * 2).CreateClock();
                em3ds[i].ApplyAnimationClock(ModelUIElement3D.VisibilityProperty, this._clockVis[i]);
                this._clockVis[i].Controller.Stop();

                this.myViewport.Children.Add(em3ds[i]);
            }
        }

        private void InitializeWindow()
        {
            this.CreateCube();
        }

        private void SaveAsAvi(string filepath)
        {
            int fps = 48;
            // 48 * 4 * 3 = 576 frames. Frame times run 0, 1/48 and so on, up to just under 12 s,
            // which covers the last cube appearing at 8 s.
            int nframes = (int)(fps * TIME * NUM_C);
            IEnumerable<double> times = Enumerable.Range(0, nframes).Select(t => (double)t / fps);

            AviFile.AviManager aviManager = new AviFile.AviManager(filepath, false);
            AviFile.VideoStream vs = null;
            var tmppath = "frame.png";
            foreach (double t in times)
            {
                for (int i = 0; i < NUM_C; ++i)
                {
                    // Seeking from BeginTime sets an absolute time, and the aligned seek applies
                    // at once, so the render below sees the new values.
                    this._clockRot[i].Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                    this._clockVis[i].Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                }
                this._clockScY0.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                this._clockScY1.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);

                // Forces layout before capture so the seeked values are drawn.
                this.cvs1.UpdateLayout();
                this.cvs1.SaveImage(tmppath);
                var bitmap = new System.Drawing.Bitmap(tmppath);

                // The first frame is passed when the stream is created; each later frame is
                // appended to it.
                if (vs == null)
                    vs = aviManager.AddVideoStream(
                        true,
                        fps,
                        bitmap);
                else
                    vs.AddFrame(bitmap);

                // Disposing releases the bitmap's hold on frame.png before the next frame
                // overwrites it.
                bitmap.Dispose();
            }
            aviManager.Close();

            // The clocks are left stopped after export, so playback needs Start again.
            for (int i = 0; i < NUM_C; ++i)
            {
                this._clockRot[i].Controller.Stop();
                this._clockVis[i].Controller.Stop();
            }
            this._clockScY0.Controller.Stop();
            this._clockScY1.Controller.Stop();

            // The temporary frame was written relative to the current directory and is removed
            // here.
            File.Delete(tmppath);
        }
    }
}
