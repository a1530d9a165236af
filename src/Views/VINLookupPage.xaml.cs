/*
 * Builds the VIN lookup page in code: a header, VIN entry with Read and Lookup buttons, a status
 * line, a ten-row details grid and a busy overlay, all bound by property name to the binding
 * context.
 */
using System.ComponentModel;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Layouts;
using OS.OBDII.ViewModels;
using OS.OBDII.Converters;
using OS.OBDII.Interfaces;
using OS.OBDII.Behaviors;
using OS.OBDII.Controls;

#pragma warning disable CS8305 // Workload upgrade: Type is for evaluation purposes only and is subject to change or removal in future updates.

namespace OS.OBDII.Views;

[DesignTimeVisible(false)]
public partial class VINLookupPage : ContentPage {
	private void InitializeComponent() {
		var invertedBoolConverter = new InvertedBoolConverter();

		this.SetBinding(Page.TitleProperty, "Title");
		Background = new SolidColorBrush(Colors.Black);
		NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);

		// Page resources
		Resources.Add("InvertedBoolConverter", invertedBoolConverter);
		Resources.Add("LightListBackground", Color.FromRgb(0xEF, 0xEF, 0xEF));

		var smallLabelStyle = new Style(typeof(Label)) { BaseResourceKey = "grid-label" };
		smallLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Small, typeof(Label)) });
		Resources.Add("small-label", smallLabelStyle);

		var whiteLabelStyle = new Style(typeof(Label));
		whiteLabelStyle.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "Times New Roman" });
		whiteLabelStyle.Setters.Add(DynamicSetter(Label.TextColorProperty, "Dark"));
		whiteLabelStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "LightListBackground"));
		whiteLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
		whiteLabelStyle.Setters.Add(new Setter { Property = Label.CharacterSpacingProperty, Value = 0d });
		whiteLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
		whiteLabelStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.CenterAndExpand });
		Resources.Add("white-label", whiteLabelStyle);

		var whiteLabelBoldStyle = new Style(typeof(Label)) { BaseResourceKey = "white-label" };
		whiteLabelBoldStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
		Resources.Add("white-label-bold", whiteLabelBoldStyle);

		var entryStyle = new Style(typeof(Entry));
		entryStyle.Setters.Add(DynamicSetter(Entry.TextColorProperty, "Dark"));
		entryStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "LightListBackground"));
		Resources.Add(entryStyle);

		Resources.Add(new Style(typeof(Button)) { BaseResourceKey = "launch-button" });
		Resources.Add(new Style(typeof(OSHapticButton)) { BaseResourceKey = "launch-button" });

		// Outer frame and layout
		var pageFrame = new Frame { Style = (Style)FindStaticResource("page-frame") };

		var absoluteLayout = new AbsoluteLayout();
		absoluteLayout.SetDynamicResource(VisualElement.BackgroundProperty, "LightListBackground");

		var mainGrid = new Grid {
			RowSpacing = 0,
			Padding = new Thickness(0),
			Margin = new Thickness(0, 0, 0, 0),
			Background = new SolidColorBrush(new Color(0f, 0f, 0f, 0f)),
			RowDefinitions = {
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
			},
		};
		AbsoluteLayout.SetLayoutBounds(mainGrid, new Rect(0.5, 0.5, 1, 1));
		AbsoluteLayout.SetLayoutFlags(mainGrid, AbsoluteLayoutFlags.All);

		// Row 0: header and ad area
		var headerStack = new StackLayout {
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			Spacing = 0,
		};
		Grid.SetRow(headerStack, 0);

		var header = new HeaderView();
		header.SetBinding(HeaderView.TitleProperty, "Title");
		header.SetValue(HeaderView.UseIndicatorProperty, true);
		header.SetBinding(HeaderView.ConnectedLEDOnProperty, "IsCommunicating");
		header.SetBinding(HeaderView.ActivityLEDOnProperty, "DataIsTransmitting");
		header.SetBinding(HeaderView.ErrorExistsProperty, "ErrorExists");
		header.SetBinding(HeaderView.NavCommandProperty, "NavigateHomeCommand");
		header.SetValue(HeaderView.TitleHorizontalOptionsProperty, TextAlignment.Center);
		header.ControlTemplate = (ControlTemplate)FindStaticResource("HeaderViewControlTemplate");
		headerStack.Children.Add(header);

		var adView = new ContentView();
		adView.SetBinding(ContentView.ContentProperty, "AdContent");
		adView.SetDynamicResource(VisualElement.StyleProperty, "ad-content");
		headerStack.Children.Add(adView);

		mainGrid.Children.Add(headerStack);

		// Row 1: VIN entry and actions
		var inputStack = new StackLayout {
			Spacing = 0,
			Padding = new Thickness(10, 10, 10, 5),
		};
		Grid.SetRow(inputStack, 1);
		inputStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "Accent");

		var entryRow = new StackLayout {
			Orientation = StackOrientation.Horizontal,
			Spacing = 0,
			HorizontalOptions = LayoutOptions.FillAndExpand,
		};
		entryRow.Children.Add(new Label { Text = "VIN" });

		var vinEntry = new Entry {
			MaxLength = 17,
			Placeholder = "<Enter VIN>",
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter | KeyboardFlags.Suggestions),
		};
		vinEntry.SetBinding(Entry.TextProperty, "VIN");
		vinEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsCommunicating", converter: invertedBoolConverter));
		vinEntry.SetValue(Max17AlphaValidationBehavior.AttachBehaviorProperty, true);
		entryRow.Children.Add(vinEntry);
		inputStack.Children.Add(entryRow);

		Button CreateActionButton(string text, Thickness margin, string commandPath) {
			var button = new Button {
				VerticalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = 120,
				Margin = margin,
				Text = text,
				TextTransform = TextTransform.None,
				FontAttributes = FontAttributes.Bold,
			};
			button.SetValue(CursorBehavior.CursorProperty, CursorIcon.Hand);
			button.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsCommunicating", converter: invertedBoolConverter));
			button.SetBinding(Button.CommandProperty, commandPath);
			button.SetDynamicResource(VisualElement.StyleProperty, "launch-button");
			button.HeightRequest = -1;
			return button;
		}

		var buttonRow = new StackLayout {
			Orientation = StackOrientation.Horizontal,
			Spacing = 0,
			Padding = new Thickness(10, 0, 10, 0),
			HorizontalOptions = LayoutOptions.Center,
		};
		buttonRow.Children.Add(CreateActionButton("Read", new Thickness(0, 5), "ReadVINCommand"));
		buttonRow.Children.Add(CreateActionButton("Lookup", new Thickness(3, 5, 0, 5), "LookupVINCommand"));
		inputStack.Children.Add(buttonRow);

		mainGrid.Children.Add(inputStack);

		// Row 2: status message
		var statusStack = new StackLayout {
			Spacing = 0,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			BackgroundColor = Color.FromArgb("#55000000"),
		};
		Grid.SetRow(statusStack, 2);

		var statusLabel = new Label();
		statusLabel.SetDynamicResource(VisualElement.StyleProperty, "mini-message");
		statusLabel.SetBinding(Label.TextProperty, "StatusMessage");
		statusStack.Children.Add(statusLabel);

		mainGrid.Children.Add(statusStack);

		// Row 3: vehicle details
		var detailsScroll = new ScrollView {
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			VerticalOptions = LayoutOptions.StartAndExpand,
		};
		Grid.SetRow(detailsScroll, 3);
		detailsScroll.SetDynamicResource(VisualElement.BackgroundColorProperty, "LightListBackground");

		var detailsGrid = new Grid {
			Margin = new Thickness(5, 15),
			VerticalOptions = LayoutOptions.StartAndExpand,
			ColumnSpacing = 0,
			RowSpacing = 0,
			HeightRequest = -1,
			ColumnDefinitions = {
				new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
				new ColumnDefinition(new GridLength(2.3, GridUnitType.Star)),
			},
		};
		for (int i = 0; i < 10; i++) {
			detailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		}

		void AddDetail(int row, string caption, string path, string format = null) {
			var captionLabel = new Label { FontAttributes = FontAttributes.None, Text = caption };
			Grid.SetRow(captionLabel, row);
			Grid.SetColumn(captionLabel, 0);
			captionLabel.SetDynamicResource(VisualElement.StyleProperty, "white-label");
			detailsGrid.Children.Add(captionLabel);

			var valueLabel = new Label();
			Grid.SetRow(valueLabel, row);
			Grid.SetColumn(valueLabel, 1);
			valueLabel.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
			valueLabel.SetDynamicResource(VisualElement.StyleProperty, "white-label-bold");
			detailsGrid.Children.Add(valueLabel);
		}

		AddDetail(0, "VIN", "VIN");
		AddDetail(1, "Company", "ModelManufacturer");
		AddDetail(2, "Make", "Make");
		AddDetail(3, "Model", "Model");
		AddDetail(4, "Model Year", "ModelYear", "{0:d4}");
		AddDetail(5, "Engine Model", "EngineModel");
		AddDetail(6, "Engine Size", "EngineLiters", "{0:f1}L");
		AddDetail(7, "Engine Cylinders", "EngineCylinders");
		AddDetail(8, "Engine HP", "HP");
		AddDetail(9, "Drive Type", "DriveType");

		detailsScroll.Content = detailsGrid;
		mainGrid.Children.Add(detailsScroll);

		absoluteLayout.Children.Add(mainGrid);

		// Busy overlay
		var busyOverlay = new StackLayout {
			BackgroundColor = Color.FromArgb("#80FFFFFF"),
		};
		busyOverlay.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
		AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, 0, 1, 1));
		AbsoluteLayout.SetLayoutFlags(busyOverlay, AbsoluteLayoutFlags.SizeProportional);

		var busyIndicator = new ActivityIndicator { VerticalOptions = LayoutOptions.CenterAndExpand };
		busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
		busyOverlay.Children.Add(busyIndicator);

		absoluteLayout.Children.Add(busyOverlay);

		pageFrame.Content = absoluteLayout;
		Content = pageFrame;
	}

	/// <summary>
	/// Wraps the key as a dynamic resource, so the style follows the resource's current value
	/// rather than a copy.
	/// </summary>
	private static Setter DynamicSetter(BindableProperty property, string key) {
		return new Setter { Property = property, Value = new Microsoft.Maui.Controls.Internals.DynamicResource(key) };
	}

	private object FindStaticResource(string key) {
		if (Resources.TryGetValue(key, out var value))
			return value;
		// Falls back to application resources when the page lacks the key. A null result leaves
		// the cast style or template null.
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		return null;
	}
}
