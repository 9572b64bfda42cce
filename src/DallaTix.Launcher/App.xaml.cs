/*
 * Keeps the launcher to one running copy per session with a named mutex, then opens the main
 * window with the command-line arguments. FlameFrame draws an animated blue glow with flame-like
 * tongues around its edges. It repaints at most 30 times a second from the per-frame rendering
 * event, but only while it is active, loaded and visible. Setting PreviewTime instead renders one
 * frozen moment with the loop off. UpdateSubscription, Stop and Tick share the subscription flag
 * and the stopwatch.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DallaTix.Launcher;

public partial class App : Application {
   /// <summary>
   /// Kept from startup to exit so this process keeps owning the named mutex.
   /// </summary>
   Mutex? instance;

   protected override void OnStartup(StartupEventArgs e) {
      base.OnStartup(e);
      // If created comes back false, another process in this session already holds the name.
      instance = new Mutex(true, "Local\\DallaTixLauncher-v1", out var created);
      if (!created) {
         MessageBox.Show("Launcher DALLATIX jest już uruchomiony.");
         // Returning right after Shutdown keeps the second copy from building a window.
         Shutdown();
         return;
      }
      new MainWindow(e.Args).Show();
   }

   protected override void OnExit(ExitEventArgs e) {
      instance?.Dispose();
      base.OnExit(e);
   }
}

public sealed class FlameFrame : FrameworkElement {
   public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(FlameFrame), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnActiveChanged));
   readonly System.Diagnostics.Stopwatch clock;
   /// <summary>
   /// Guards against attaching Tick twice or detaching a handler that was never added.
   /// </summary>
   bool subscribed;
   /// <summary>
   /// Starting at -1 makes the first Tick always repaint, since t minus -1 is at least 1.
   /// </summary>
   double lastFrame = -1;
   public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
   internal double? PreviewTime { get; set; }

   public FlameFrame() {
      clock = new();
      IsHitTestVisible = false;
      Effect = new BlurEffect { Radius = 0.8 };
      Loaded += (_, _) => UpdateSubscription();
      Unloaded += (_, _) => Stop();
      IsVisibleChanged += (_, _) => UpdateSubscription();
   }

   static void OnActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((FlameFrame)d).UpdateSubscription();

   void UpdateSubscription() {
      // If any of these conditions fails, the loop stops.
      if (IsActive && IsLoaded && IsVisible && PreviewTime is null) {
         if (subscribed) return;
         // Animation time restarts from zero on each reactivation.
         clock.Restart(); lastFrame = -1;
         CompositionTarget.Rendering += Tick; subscribed = true;
      } else Stop();
   }

   void Stop() {
      if (subscribed) CompositionTarget.Rendering -= Tick;
      subscribed = false; clock.Stop();
   }

   void Tick(object? sender, EventArgs e) {
      var t = clock.Elapsed.TotalSeconds;
      // Throttles repaints: at a 60 Hz render rate, only about every other event invalidates.
      if (t - lastFrame >= 1d / 30) { lastFrame = t; InvalidateVisual(); }
   }

   protected override void OnRender(DrawingContext dc) {
      base.OnRender(dc);
      // Smaller sizes cannot fit the 16-pixel margin on each side.
      if (!IsActive || ActualWidth < 40 || ActualHeight < 40) return;
      var time = PreviewTime ?? clock.Elapsed.TotalSeconds;
      var bounds = new Rect(16, 16, ActualWidth - 32, ActualHeight - 32);
      var inner = new Rect(bounds.X + 1.2, bounds.Y + 1.2, bounds.Width - 2.4, bounds.Height - 2.4);
      // Clipping out the inner rectangle keeps the flames and glow off the content inside the
      // frame.
      dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(RenderSize)), new RectangleGeometry(inner)));
      // pulse swings between 0.6 and 1.0, so an alpha of 100 varies from 60 to 100.
      var pulse = .8 + .2 * Math.Sin(time * 5);
      foreach (var (thickness, alpha) in new[] { (13.0, (byte)20), (8.0, (byte)40), (4.0, (byte)100) }) {
         dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(alpha * pulse), 16, 135, 255)), thickness), bounds, 2, 2);
      }
      // The edges run clockwise, each normal pointing outward, and different seeds keep the four
      // edges out of step.
      Edge(dc, new(bounds.Left, bounds.Top), new(1, 0), new(0, -1), bounds.Width, time, 0);
      Edge(dc, new(bounds.Right, bounds.Top), new(0, 1), new(1, 0), bounds.Height, time, 8);
      Edge(dc, new(bounds.Right, bounds.Bottom), new(-1, 0), new(0, 1), bounds.Width, time, 15);
      Edge(dc, new(bounds.Left, bounds.Bottom), new(0, -1), new(-1, 0), bounds.Height, time, 23);
      dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(117, 224, 255)), 1.1), bounds, 1, 1);
      dc.Pop();
   }

   static void Edge(DrawingContext dc, Point origin, Vector tangent, Vector normal, double length, double time, double seed) {
      // There is one flame per roughly 17 pixels, with at least 4; a 340-pixel edge gives 20
      // flames with a step of 17.
      var count = Math.Max(4, (int)(length / 17));
      double step = length / count;
      for (var i = 0; i < count; i++) {
         var phase = i * 2.399 + seed;
         var intensity = .5 + .5 * Math.Sin(time * 7.3 + phase);
         // Height ranges from about 2 to 15 pixels.
         var height = 4 + 9 * intensity + 2 * Math.Sin(time * 13 + phase * 2);
         var drift = 5 * Math.Sin(time * 4.5 + phase);
         // Each flame sits at its slot centre, nudged by a fixed per-flame jitter of up to 0.17
         // step.
         var at = origin + tangent * ((i + .5 + .17 * Math.Sin(phase)) * step);
         var outer = new StreamGeometry();
         using (var ctx = outer.Open()) {
            ctx.BeginFigure(at - tangent * (step * .32), true, true);
            ctx.BezierTo(at + normal * (height * .5) - tangent * 3, at + normal * (height * .65) + tangent * (drift - 3), at + normal * height + tangent * drift, true, false);
            ctx.BezierTo(at + normal * (height * .4) + tangent * (drift + 3), at + normal * 1 + tangent * 4, at + tangent * (step * .32), true, false);
         }
         outer.Freeze();
         // Alpha grows with intensity, from 110 to 210.
         dc.DrawGeometry(new SolidColorBrush(Color.FromArgb((byte)(110 + intensity * 100), 20, 137, 255)), null, outer);
         // A narrower, brighter core drifts half as far as the outer flame.
         var inner = new StreamGeometry();
         using (var ctx = inner.Open()) {
            ctx.BeginFigure(at - tangent * 2.2, true, true);
            ctx.QuadraticBezierTo(at + normal * (height * .3) - tangent, at + normal * (height * .65) + tangent * (drift * .5), true, false);
            ctx.QuadraticBezierTo(at + normal * 2 + tangent * 2, at + tangent * 2.2, true, false);
         }
         inner.Freeze();
         dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(210, 135, 238, 255)), null, inner);
      }
   }
}
