/*
 * Draws text as vector geometry: a FormattedText is built from the text and font properties,
 * turned into a Geometry, then painted with a rounded pen for the outline and a brush for the
 * fill. Layout and rendering share three cached objects: formattedText, textGeometry and pen.
 * Property callbacks either discard or update the cached FormattedText and always drop the
 * geometry. MeasureOverride and ArrangeOverride set the wrap width and height on the
 * FormattedText, and OnRender rebuilds the geometry lazily from whatever width the last layout
 * pass left. The pen is rebuilt only when Stroke or StrokeThickness changes, and once in the
 * constructor.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace App.TextRendering
{
	/// <summary>
	/// Vector text element.
	/// </summary>
	[ContentProperty("Text")]
	public class OutlinedText : FrameworkElement
	{
		/// <summary>
		/// Fill dependency property.
		/// </summary>
		public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(OutlinedText), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// Stroke dependency property.
		/// </summary>
		public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(OutlinedText), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender, OnStrokeChanged));

		/// <summary>
		/// StrokeThickness dependency property.
		/// </summary>
		public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(OutlinedText), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, OnStrokeChanged));

		/// <summary>
		/// FontFamily dependency property.
		/// </summary>
		public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// FontSize dependency property.
		/// </summary>
		public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// FontStretch dependency property.
		/// </summary>
		public static readonly DependencyProperty FontStretchProperty = TextElement.FontStretchProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// FontStyle dependency property.
		/// </summary>
		public static readonly DependencyProperty FontStyleProperty = TextElement.FontStyleProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// FontWeight dependency property.
		/// </summary>
		public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// Text dependency property.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(OutlinedText), new FrameworkPropertyMetadata(OnTextChanged));

		/// <summary>
		/// TextAlignment dependency property.
		/// </summary>
		public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// TextDecorations dependency property.
		/// </summary>
		public static readonly DependencyProperty TextDecorationsProperty = DependencyProperty.Register("TextDecorations", typeof(TextDecorationCollection), typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// TextTrimming dependency property.
		/// </summary>
		public static readonly DependencyProperty TextTrimmingProperty = DependencyProperty.Register("TextTrimming", typeof(TextTrimming), typeof(OutlinedText), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

		/// <summary>
		/// TextWrapping dependency property.
		/// </summary>
		public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(OutlinedText), new FrameworkPropertyMetadata(TextWrapping.NoWrap, OnFormattedTextInvalidated));

		/// <summary>
		/// Layout object for the current Text. It is null until first needed or after Text changes,
		/// since a FormattedText's string is fixed once constructed; other property changes update
		/// it in place.
		/// </summary>
		private FormattedText formattedText;

		/// <summary>
		/// Outline of formattedText at its last set width; null marks it stale and makes
		/// EnsureGeometry rebuild it on the next render.
		/// </summary>
		private Geometry textGeometry;

		/// <summary>
		/// Outline pen kept between renders, so OnRender reuses it instead of creating one each
		/// time.
		/// </summary>
		private Pen pen;

		private void UpdatePen()
		{
			// Round caps and joins keep the outline from forming sharp spikes at acute glyph
			// corners.
			pen = new Pen(Stroke, StrokeThickness)
			{
				DashCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round,
				LineJoin = PenLineJoin.Round,
				StartLineCap = PenLineCap.Round
			};
			// The pen is a plain field rather than a dependency property, so the element asks for
			// a redraw itself.
			InvalidateVisual();
		}

		/// <summary>
		/// Shared by Stroke and StrokeThickness, so a change to either one rebuilds the pen with
		/// both current values.
		/// </summary>
		private static void OnStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as OutlinedText)?.UpdatePen();
		}

		/// <summary>
		/// Gets or sets a brush that describes the fill of the geometries of the element.
		/// </summary>
		public Brush Fill
		{
			get
			{
				return (Brush)GetValue(FillProperty);
			}
			set
			{
				SetValue(FillProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets the font family of the element.
		/// </summary>
		public FontFamily FontFamily
		{
			get
			{
				return (FontFamily)GetValue(FontFamilyProperty);
			}
			set
			{
				SetValue(FontFamilyProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets the size of the text.
		/// </summary>
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize
		{
			get
			{
				return (double)GetValue(FontSizeProperty);
			}
			set
			{
				SetValue(FontSizeProperty, value);
			}
		}

		/// <summary>
		/// Gets the degree to which the text is stretched.
		/// </summary>
		public FontStretch GetFontStretch()
		{
			return (FontStretch)GetValue(FontStretchProperty);
		}

		/// <summary>
		/// Sets the degree to which the text is stretched.
		/// </summary>
		public void SetFontStretch(FontStretch value)
		{
			SetValue(FontStretchProperty, value);
		}

		/// <summary>
		/// Gets the style of the text.
		/// </summary>
		public FontStyle GetFontStyle()
		{
			return (FontStyle)GetValue(FontStyleProperty);
		}

		/// <summary>
		/// Sets the style of the text.
		/// </summary>
		public void SetFontStyle(FontStyle value)
		{
			SetValue(FontStyleProperty, value);
		}

		/// <summary>
		/// Gets the thickness of the text.
		/// </summary>
		public FontWeight GetFontWeight()
		{
			return (FontWeight)GetValue(FontWeightProperty);
		}

		/// <summary>
		/// Sets the thickness of the text.
		/// </summary>
		public void SetFontWeight(FontWeight value)
		{
			SetValue(FontWeightProperty, value);
		}

		/// <summary>
		/// Gets or sets the brush that describes the outline of the geometries of the element.
		/// </summary>
		public Brush Stroke
		{
			get
			{
				return (Brush)GetValue(StrokeProperty);
			}
			set
			{
				SetValue(StrokeProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets the width of the outline of the geometries of the element.
		/// </summary>
		public double StrokeThickness
		{
			get
			{
				return (double)GetValue(StrokeThicknessProperty);
			}
			set
			{
				SetValue(StrokeThicknessProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets the text.
		/// </summary>
		public string Text
		{
			get
			{
				return (string)GetValue(TextProperty);
			}
			set
			{
				SetValue(TextProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets a TextAlignment enumeration value that specifies how the text is aligned in the element.
		/// </summary>
		public TextAlignment TextAlignment
		{
			get
			{
				return (TextAlignment)GetValue(TextAlignmentProperty);
			}
			set
			{
				SetValue(TextAlignmentProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets the TextDecorations collection to apply to the text.
		/// </summary>
		public TextDecorationCollection TextDecorations
		{
			get
			{
				return (TextDecorationCollection)GetValue(TextDecorationsProperty);
			}
			set
			{
				SetValue(TextDecorationsProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets a value that indicates how to trim lines of text that exceed the layout width of the text element.
		/// </summary>
		public TextTrimming TextTrimming
		{
			get
			{
				return (TextTrimming)GetValue(TextTrimmingProperty);
			}
			set
			{
				SetValue(TextTrimmingProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets a value that declares whether to wrap lines of text that exceed the layout width of the text element.
		/// </summary>
		public TextWrapping TextWrapping
		{
			get
			{
				return (TextWrapping)GetValue(TextWrappingProperty);
			}
			set
			{
				SetValue(TextWrappingProperty, value);
			}
		}

		/// <summary>
		/// Creates and initializes an instance of this class.
		/// </summary>
		public OutlinedText()
		{
			// Property defaults raise no change callbacks, so the pen for the default black brush
			// and thickness 1.0 is built here; without it OnRender would get a null pen and draw
			// no outline.
			UpdatePen();
			// Stores an empty collection as a local value in place of the null default; the
			// callback this raises finds formattedText still null, so UpdateFormattedText does
			// nothing yet.
			TextDecorations = new TextDecorationCollection();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			EnsureGeometry();
			// The stroke is drawn first and the fill on top, so the fill covers the inner half of
			// the centered stroke and only the outer half shows: with StrokeThickness 4, about 2
			// units of outline appear around each glyph.
			drawingContext.DrawGeometry(null, pen, textGeometry);
			drawingContext.DrawGeometry(Fill, null, textGeometry);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			EnsureFormattedText();
			double width = availableSize.Width;
			double height = availableSize.Height;
			// An infinite available width, as inside a horizontal StackPanel or a ScrollViewer, is
			// capped at 3.579139E+06 so a finite value is assigned; a width of 200 passes through
			// unchanged and becomes the wrap and trimming width.
			formattedText.MaxTextWidth = Math.Min(3.579139E+06, width);
			// Keeps the maximum height above zero, so a zero available height still gives a
			// positive limit.
			formattedText.MaxTextHeight = Math.Max(0.0001, height);
			// Desired size is the laid-out text rounded up to whole units, e.g. 42.3 by 15.96
			// becomes 43 by 16.
			return new Size(Math.Ceiling(formattedText.Width), Math.Ceiling(formattedText.Height));
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			EnsureFormattedText();
			// Re-lays the text to the width actually granted, which can differ from the measured
			// width, so alignment such as Center or Right is computed against the final box.
			formattedText.MaxTextWidth = finalSize.Width;
			formattedText.MaxTextHeight = Math.Max(0.0001, finalSize.Height);
			// The old geometry matches the previous width; dropping it makes the next OnRender
			// rebuild it for this one.
			textGeometry = null;
			return finalSize;
		}

		private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			OutlinedText outlinedText = (OutlinedText)d;
			// An existing FormattedText cannot take a new string, so the object is discarded and
			// EnsureFormattedText rebuilds it with the new text.
			outlinedText.formattedText = null;
			outlinedText.textGeometry = null;
			// Text is registered without AffectsMeasure or AffectsRender flags, so both
			// invalidations are requested here.
			outlinedText.InvalidateMeasure();
			outlinedText.InvalidateVisual();
		}

		/// <summary>
		/// Serves the font, alignment, decoration, trimming and wrapping properties. Unlike a Text
		/// change, it keeps the FormattedText and updates it in place, but it still drops the
		/// geometry and then requests new measure and render passes.
		/// </summary>
		private static void OnFormattedTextInvalidated(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			OutlinedText outlinedText = (OutlinedText)d;
			outlinedText.UpdateFormattedText();
			outlinedText.textGeometry = null;
			outlinedText.InvalidateMeasure();
			outlinedText.InvalidateVisual();
		}

		private void EnsureFormattedText()
		{
			if (formattedText == null)
			{
				// A null Text is treated as empty. The black foreground only satisfies the
				// constructor, because OnRender paints the built geometry with Fill and the pen
				// instead.
				formattedText = new FormattedText(Text ?? "", CultureInfo.CurrentUICulture, base.FlowDirection, new Typeface(FontFamily, GetFontStyle(), GetFontWeight(), GetFontStretch()), FontSize, Brushes.Black);
				// Applies wrapping, alignment, trimming and decorations, which the constructor
				// does not take.
				UpdateFormattedText();
			}
		}

		private void UpdateFormattedText()
		{
			if (formattedText != null)
			{
				// NoWrap limits layout to one line, while Wrap and WrapWithOverflow both allow any
				// number of lines; with NoWrap and CharacterEllipsis trimming, a long line is
				// shortened with an ellipsis at MaxTextWidth.
				formattedText.MaxLineCount = ((TextWrapping != TextWrapping.NoWrap) ? int.MaxValue : 1);
				formattedText.TextAlignment = TextAlignment;
				formattedText.Trimming = TextTrimming;
				// These setters apply to the whole string and repeat the constructor's values, so
				// a changed font property reaches an existing object without rebuilding it.
				formattedText.SetFontSize(FontSize);
				formattedText.SetFontStyle(GetFontStyle());
				formattedText.SetFontWeight(GetFontWeight());
				formattedText.SetFontFamily(FontFamily);
				formattedText.SetFontStretch(GetFontStretch());
				formattedText.SetTextDecorations(TextDecorations);
			}
		}

		private void EnsureGeometry()
		{
			if (textGeometry == null)
			{
				EnsureFormattedText();
				// The geometry starts at the element's top-left corner; alignment within
				// MaxTextWidth is already part of the layout.
				textGeometry = formattedText.BuildGeometry(new Point(0.0, 0.0));
			}
		}
	}
}
