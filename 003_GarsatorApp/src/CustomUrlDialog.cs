/*
 * Builds a modal address prompt entirely in code: a label, a text box prefilled by the caller, and
 * Load and Cancel buttons. Load closes it with a true result, after which the caller reads the
 * trimmed text through Url.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garsator.App;

// A small modal: one box for the address to load, shown when the menu asks for one.
internal sealed class CustomUrlDialog : Window
{
	private readonly TextBox box;

	/// <summary>
	/// Trimmed on every read, so spaces typed or pasted around the address are dropped.
	/// </summary>
	public string Url => box.Text.Trim();

	public CustomUrlDialog(string prefill)
	{
		Title = "Custom URL";
		Width = 460;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = new SolidColorBrush(Color.FromRgb(22, 25, 28));

		box = new TextBox
		{
			Text = prefill,
			MinHeight = 32,
			FontSize = 14,
			Margin = new Thickness(0, 8, 0, 12),
			VerticalContentAlignment = VerticalAlignment.Center,
		};

		Button load = new() { Content = "Load", IsDefault = true, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
		load.Style = (Style)Application.Current.Resources["ShellButton"];
		// Setting DialogResult closes a window shown through ShowDialog, which then returns true;
		// IsDefault lets Enter do the same.
		load.Click += (_, _) => { DialogResult = true; };

		// Esc cancels: a Button with IsCancel is what WPF looks for.
		Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 120 };
		cancel.Style = (Style)Application.Current.Resources["ShellButton"];

		StackPanel panel = new() { Margin = new Thickness(20) };
		panel.Children.Add(new TextBlock
		{
			Text = "Load the web app from (http or https):",
			Foreground = Brushes.White,
			FontSize = 14,
		});
		panel.Children.Add(box);
		panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { load, cancel } });
		Content = panel;

		// Focus waits for Loaded, once the box is in the visible tree; selecting everything lets
		// typing replace the prefill at once.
		Loaded += (_, _) =>
		{
			box.Focus();
			box.SelectAll();
		};
	}
}
