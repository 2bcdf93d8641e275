/*
 * Styles the OxyPlot plot of the bound channel view model from application resources and forwards
 * left clicks to a bindable command. Whenever DataContext changes or the app state's IsLightTheme
 * property changes, it rereads colors, thicknesses and trace colors from Application resources,
 * applies them to the plot and each of its axes, then redraws. Missing keys fall back to supplied
 * defaults. The static helpers convert between WPF and OxyPlot color types and parse thickness
 * strings.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OxyColor = OxyPlot.OxyColor;
using OxyColors = OxyPlot.OxyColors;

namespace IVAApp.WPF.Views
{
	public partial class ChannelView
	{
		private ChannelViewModel m_vm;

		public ICommand LeftClickCommand
		{
			get
			{
				return (ICommand)GetValue(LeftClickCommandProperty);
			}
			set
			{
				SetValue(LeftClickCommandProperty, value);
			}
		}

		public static readonly DependencyProperty LeftClickCommandProperty
				= DependencyProperty.Register( "LeftClickCommand", typeof( ICommand ), typeof( ChannelView )
											, new PropertyMetadata( null, LeftClickCommandPropertyChanged ) );

		private static void LeftClickCommandPropertyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			( (ChannelView)d ).LeftClickCommandPropertyChanged( (ICommand)e.NewValue );
		}

		private void LeftClickCommandPropertyChanged( ICommand cmd )
		{
		}

		public ChannelView()
		{
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
			// The Preview (tunnelling) event reaches this view before child elements can handle
			// the mouse-up.
			PreviewMouseLeftButtonUp += OnLeftClick;

			// A weak event subscription, so the app state does not keep this view alive; only
			// IsLightTheme changes trigger restyling.
			PropertyChangedEventManager.AddHandler(AppResources.ConfigurationManager.AppState, OnIsLightThemeChanged, "IsLightTheme");
		}

		private void OnIsLightThemeChanged(object sender, EventArgs e)
		{
			// Reuses the data-context handler with null sender and default args, since it ignores
			// both and reads DataContext itself.
			OnDataContextChanged(null, default(DependencyPropertyChangedEventArgs));
		}

		private void OnLeftClick(object sender, MouseButtonEventArgs e)
		{
			// The command gets a null parameter, so CanExecute is checked with the same null.
			if (LeftClickCommand != null && LeftClickCommand.CanExecute(null))
				LeftClickCommand.Execute(null);
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			m_vm = DataContext as ChannelViewModel;
			// If the view model, model or plot is missing, styling is skipped, though m_vm is
			// still updated.
			if (m_vm == null || m_vm.Model == null || m_vm.Model.Plot == null)
				return;
			
			PlotModel plot = m_vm.Model.Plot;
			plot.Background = GetColorResource("PlotBackgroundColor", Colors.Transparent);
			// NaN margins let OxyPlot size the margins automatically.
			plot.PlotMargins = GetThicknessResource("PlotMargins", new OxyThickness(Double.NaN));
			plot.Padding = GetThicknessResource("PlotPadding", new OxyThickness(0));
			plot.TextColor = GetColorResource("PlotTextColor", Colors.Black);
			plot.PlotAreaBackground = GetColorResource("PlotAreaBackgroundColor", Colors.Transparent);
			plot.PlotAreaBorderColor = GetColorResource("PlotAreaBorderColor", Colors.Transparent);
			plot.PlotAreaBorderThickness = GetThicknessResource("PlotAreaBorderThickness", new OxyThickness(0));
			// OxyColor.Parse throws if a trace color string is malformed.
			plot.DefaultColors = AppResources.TraceColors.Select(c => OxyColor.Parse(c)).ToList();
			
			foreach (Axis axis in plot.Axes)
			{
				if (axis.Position == AxisPosition.Left)
				{
					axis.AxislineStyle = LineStyle.Solid;
					axis.AxislineThickness = 5;
				}
				// The axis's current gridline color is the fallback, so without the resource it
				// stays unchanged, except that invisible becomes transparent.
				axis.MajorGridlineColor = GetColorResource("PlotMajorGridlineColor", OxyColorToColor(axis.MajorGridlineColor));
				axis.MajorGridlineStyle = LineStyle.Solid;
				axis.TickStyle = TickStyle.None;
				axis.MaximumPadding = 0;
				axis.MinimumPadding = 0;
			}
			// Passing false re-renders without refreshing series data.
			plot.InvalidatePlot(false);
		}

		private static Color OxyColorToColor(OxyColor color)
		{
			if (color.IsInvisible())
				return Colors.Transparent;
			return Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		private static OxyColor ColorToOxyColor(Color color)
		{
			// Any zero-alpha color becomes OxyColors.Transparent, whatever its RGB values.
			if (color.A == 0)
				return OxyColors.Transparent;
			return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
		}

		private static OxyColor GetColorResource(string key, Color defaultColor)
		{
			// The cast assumes the resource is a WPF Color; any other type throws.
			return ColorToOxyColor((Color)GetResource(key, defaultColor));
		}
		
		private static OxyThickness GetThicknessResource(string key, OxyThickness defaultThickness)
		{
			object thicknessData = GetResource(key, defaultThickness);
			if (thicknessData is OxyThickness)
				return (OxyThickness)thicknessData;
			// Only one-character strings take this path, for example "5" gives 5 on all four
			// sides.
			if (((string)thicknessData).Length == 1)
				return new OxyThickness(Double.Parse((string)thicknessData));

			string[] strValues = ((string)thicknessData).Split(',');
			// For example "1,2,3,4" gives left 1, top 2, right 3, bottom 4; any other part count
			// returns the default.
			if (strValues.Length == 4)
				return new OxyThickness(Double.Parse(strValues[0]), Double.Parse(strValues[1]), Double.Parse(strValues[2]), Double.Parse(strValues[3]));
			
			return defaultThickness;
		}

		private static object GetResource(string key, object defaultValue)
		{
			// Only application-level resources are searched, not this view's own.
			if (!App.Current.Resources.Contains(key))
				return defaultValue;
			return App.Current.Resources[key];
		}
	}
}
