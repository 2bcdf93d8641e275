namespace IVAApp.Controls {
   using System;
   using System.Windows;
   using System.Windows.Controls;

   /// <summary>
   /// A pie chart-like circular progress indicator.
   /// </summary>
   public partial class CircleProgressPie : UserControl {
      private static readonly DependencyPropertyKey ProgressArcEndPointPropertyKey =
         DependencyProperty.RegisterReadOnly("ProgressArcEndPoint", typeof(Point), typeof(CircleProgressPie), new FrameworkPropertyMetadata(default(Point)));

      /// <summary>
      /// Identifies the <see cref="ProgressArcEndPoint"/> read-only dependency property.
      /// </summary>
      public static readonly DependencyProperty ProgressArcEndPointProperty = ProgressArcEndPointPropertyKey.DependencyProperty;

      private static readonly DependencyPropertyKey IsProgressLargeArcPropertyKey =
         DependencyProperty.RegisterReadOnly("IsProgressLargeArc", typeof(Boolean), typeof(CircleProgressPie), new FrameworkPropertyMetadata(false));

      /// <summary>
      /// Identifies the <see cref="IsProgressLargeArc"/> read-only dependency property.
      /// </summary>
      public static readonly DependencyProperty IsProgressLargeArcProperty = IsProgressLargeArcPropertyKey.DependencyProperty;

      /// <summary>
      /// Identifies the <see cref="IsIndeterminate"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
         "IsIndeterminate", typeof(bool), typeof(CircleProgressPie), new PropertyMetadata(false, OnProgressChanged));

      /// <summary>
      /// Identifies the <see cref="Progress"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
         "Progress", typeof(double?), typeof(CircleProgressPie), new PropertyMetadata(null, OnProgressChanged));

      /// <summary>
      /// Initializes a new instance of the <see cref="CircleProgressPie"/> class.
      /// </summary>
      public CircleProgressPie() {
         InitializeComponent();

         // Beginning then stopping leaves the storyboard started but stopped, so later Begin/Stop
         // calls act on it.
         IndeterminateImageRotationStoryboard.Begin();
         IndeterminateImageRotationStoryboard.Stop();
      }

      /// <summary>
      /// Gets the indeterminate image rotation storyboard.
      /// </summary>
      /// <value>The indeterminate image rotation storyboard.</value>
      protected System.Windows.Media.Animation.Storyboard IndeterminateImageRotationStoryboard {
         // Looked up on every access; the resource must exist in the control's XAML or
         // FindResource throws.
         get { return (System.Windows.Media.Animation.Storyboard)this.FindResource("IndeterminateImageRotationStoryboard"); }
      }

      /// <summary>
      /// Gets the progress arc end point, which is calculated from the
      /// <see cref="Progress"/> property. Read-only.
      /// </summary>
      /// <value>The progress arc end point.</value>
      public Point ProgressArcEndPoint {
         get { return (Point)GetValue(ProgressArcEndPointProperty); }
         protected set { SetValue(ProgressArcEndPointPropertyKey, value); }
      }

      /// <summary>
      /// Gets whether the progress arc is considered "large", which is calculated from the
      /// <see cref="Progress"/> property. Read-only.
      /// </summary>
      /// <value>The Boolean value for the progress arc's large arc flag.</value>
      public bool IsProgressLargeArc {
         get { return (bool)GetValue(IsProgressLargeArcProperty); }
         protected set { SetValue(IsProgressLargeArcPropertyKey, value); }
      }

      /// <summary>
      /// Gets or sets a Boolean value indicating whether the <see cref="CircleProgressPie"/>
      /// is considered to be in an indeterminate state.
      /// </summary>
      public bool IsIndeterminate {
         get { return (bool)GetValue(IsIndeterminateProperty); }
         set { SetValue(IsIndeterminateProperty, value); }
      }

      /// <summary>
      /// Gets or sets the percentage completion for this <see cref="CircleProgressPie"/>.
      /// </summary>
      public double? Progress {
         get { return (double?)GetValue(ProgressProperty); }
         set { SetValue(ProgressProperty, value); }
      }

      static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
         if (d != null) ((CircleProgressPie)d).OnProgressChanged(e);
      }

      void OnProgressChanged(DependencyPropertyChangedEventArgs e) {
         if (IsIndeterminate) {
            IndeterminateImageRotationStoryboard.Begin();
         } else {
            IndeterminateImageRotationStoryboard.Stop();
         }

         // With no Progress value the spinner is started or stopped, and the arc is left as it is.
         if (!Progress.HasValue) return;

         // Progress is a percentage mapped to a full turn: 25 gives pi/2 radians.
         double radians = Progress.Value / 100.0 * 2 * Math.PI;
         // The arc is drawn on a 200x200 box centered at (100,100) with radius 100, starting at
         // the top and going clockwise.
         double x = 100.0 + (Math.Abs(100.0 * Math.Sin(radians)) * ((Math.Sin(radians) > 0.0) ? 1 : -1));
         // y grows downward, so a positive cosine moves the point up: 0% gives (100,0), 25% gives
         // (200,100), 50% gives (100,200).
         double y = 100.0 + (Math.Abs(100.0 * Math.Cos(radians)) * ((Math.Cos(radians) > 0.0) ? -1 : 1));
         ProgressArcEndPoint = new Point(x, y);
         // Past the half-way point the end lies left of center and the arc spans more than 180
         // degrees, e.g. 75% gives x=0 and a large arc.
         IsProgressLargeArc = x < 100.0;
      }
   }
}
