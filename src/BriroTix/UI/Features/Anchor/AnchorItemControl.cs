using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using App.TextRendering;
using BriroTix;
using BriroTix.DataUnits;
using Color = BriroTix.DataUnits.Color;
namespace BriroTix.UI.Features.Anchor;

public partial class AnchorItemControl : UserControl
{
	public bool UserFlag;

	private bool keepExpanded;

	private Icon windowIcon;

	private Color currentColor = BriroTix.Settings.Instance.Features.Anchor.RegularColor;

	private bool expandToRight = true;

	private bool iconOnlyMode;

	private double textWidth;

	private bool textOnRight = true;

	private Action<AnchorItemControl>? mouseEnterAction;

	private double leftSideWidth;

	private bool isCollapsing;

	private bool isExpanding;

	private Action? collapsedAction;

	private Action? extraAction;

	private bool isTextVisible;

	private bool isHoverExpanded;

	private readonly Storyboard mouseEnterStoryboard;

	private readonly Storyboard mouseLeaveStoryboard;

	private FrameworkElement currentIcon;

	public bool GetKeepExpanded()
	{
		return keepExpanded;
	}

	public void SetKeepExpanded(bool value)
	{
		keepExpanded = value;
	}

	public bool GetExpandToRight()
	{
		return expandToRight;
	}

	public void SetExpandToRight(bool value)
	{
		expandToRight = value;
	}

	public Icon GetWindowIcon()
	{
		return windowIcon;
	}

	public void SetWindowIcon(Icon? value)
	{
		windowIcon = value;
	}

	public Color GetColor()
	{
		return currentColor;
	}

	public void SetColor(Color value)
	{
		currentColor = value;
	}

	public bool GetIconOnlyMode()
	{
		return iconOnlyMode;
	}

	public void SetIconOnlyMode(bool value)
	{
		iconOnlyMode = value;
	}

	public double GetTextWidth()
	{
		return textWidth;
	}

	private void SetTextWidth(double value)
	{
		textWidth = value;
	}

	public bool GetTextOnRight()
	{
		return textOnRight;
	}

	private void SetTextOnRight(bool value)
	{
		textOnRight = value;
	}

	public Action<AnchorItemControl>? GetMouseEnterAction()
	{
		return mouseEnterAction;
	}

	public void SetMouseEnterAction(Action<AnchorItemControl>? value)
	{
		mouseEnterAction = value;
	}

	public double GetLeftSideWidth()
	{
		return leftSideWidth;
	}

	private void SetLeftSideWidth(double value)
	{
		leftSideWidth = value;
	}

	public bool GetIsCollapsing()
	{
		return isCollapsing;
	}

	private void SetIsCollapsing(bool value)
	{
		isCollapsing = value;
	}

	public bool GetIsExpanding()
	{
		return isExpanding;
	}

	private void SetIsExpanding(bool value)
	{
		isExpanding = value;
	}

	public Action? GetCollapsedAction()
	{
		return collapsedAction;
	}

	public void SetCollapsedAction(Action? value)
	{
		collapsedAction = value;
	}

	public Action? GetExtraAction()
	{
		return extraAction;
	}

	public void SetExtraAction(Action? value)
	{
		extraAction = value;
	}

	public int GetIconOffset()
	{
		if (GetIconOnlyMode())
		{
			return (int)GetLeftSideWidth();
		}
		// Only a kept-expanded label on the left, outside icon-only mode, puts the icon at offset
		// 0.
		if (GetKeepExpanded() && !GetTextOnRight())
		{
			return 0;
		}
		return (int)GetLeftSideWidth();
	}

	public bool GetIsTextVisible()
	{
		return isTextVisible;
	}

	private void SetIsTextVisible(bool value)
	{
		isTextVisible = value;
	}

	public AnchorItemControl()
	{
		InitializeComponent();
		ApplyColor(GetColor());
		mouseEnterStoryboard = FindResource("MouseEnterStoryboard") as Storyboard;
		mouseLeaveStoryboard = FindResource("MouseLeaveStoryboard") as Storyboard;
	}

	public void ApplySettings()
	{
		if (BriroTix.Settings.Instance.Features.Anchor.ShowWindowIcon && GetWindowIcon() != null)
		{
			if (WindowIcon.Visibility != Visibility.Visible)
			{
				EllipseIcon.Visibility = Visibility.Collapsed;
				WindowIcon.Visibility = Visibility.Visible;
			}

			// The bitmap is built only the first time; later calls reuse it.
			if (WindowIconBrush.ImageSource == null)
			{
				WindowIconBrush.ImageSource = Imaging.CreateBitmapSourceFromHIcon(GetWindowIcon().Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			currentIcon = WindowIcon;
		}
		else
		{
			if (EllipseIcon.Visibility != Visibility.Visible)
			{
				WindowIcon.Visibility = Visibility.Collapsed;
				EllipseIcon.Visibility = Visibility.Visible;
			}
			currentIcon = EllipseIcon;
		}
		currentIcon.Height = (currentIcon.Width = BriroTix.Settings.Instance.Features.Anchor.IconSize);
		// Icon-only mode needs ShowWindowIcon as well, so it is off whenever the plain dot is
		// shown.
		SetIconOnlyMode(BriroTix.Settings.Instance.Features.Anchor.ShowWindowIcon && BriroTix.Settings.Instance.Features.Anchor.ShowOnlyWindowIcon);
		if (GetIconOnlyMode())
		{
			if (!GetKeepExpanded())
			{
				AnchorTextElement.Visibility = Visibility.Collapsed;
				SetIsTextVisible(value: false);
			}
		}
		else
		{
			// Without icon-only mode the label is always shown, so pending hover animations are
			// stopped and the text goes back to the right.
			mouseLeaveStoryboard.Stop();
			mouseEnterStoryboard.Stop();
			MoveTextToRight();
			AnchorTextElement.Visibility = Visibility.Visible;
			SetIsTextVisible(value: true);
		}
		AnchorTextElement.MaxHeight = BriroTix.Settings.Instance.Features.Anchor.MaxHighest;
		AnchorTextElement.MaxWidth = BriroTix.Settings.Instance.Features.Anchor.MaxWidth;
		AnchorTextElement.FontSize = BriroTix.Settings.Instance.Features.Anchor.TextFontSize;
	}

	public void SetTextVisibility(Visibility visibility)
	{
		if (AnchorTextElement.Visibility != visibility)
		{
			AnchorTextElement.Visibility = visibility;
			SetIsTextVisible(visibility == Visibility.Visible);
		}
	}

	public void ApplyColor(Color color)
	{
		SetColor(color);
		System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(color.AsWindowsMediaColor());
		EllipseIcon.Fill = brush;
		AnchorTextElement.Fill = brush;
	}

	public void ApplyEmphasis(int index, bool force = false)
	{
		Color color;
		int? size;
		switch (BriroTix.Settings.Instance.Features.Anchor.EmphasisMethod)
		{
		case BriroTix.Settings.FeaturesType.AnchorType.EmphasisMethodType.ByColor:
			// Indices are zero-based, so the first AnchorsCount anchors get the highlight color.
			color = ((index + 1 <= BriroTix.Settings.Instance.Features.Anchor.ColorEmphasis.AnchorsCount) ? BriroTix.Settings.Instance.Features.Anchor.ColorEmphasis.HighlightColor : BriroTix.Settings.Instance.Features.Anchor.RegularColor);
			size = BriroTix.Settings.Instance.Features.Anchor.IconSize;
			break;
		case BriroTix.Settings.FeaturesType.AnchorType.EmphasisMethodType.BySize:
		{
			// BySize scales by (count - index + 1) / (count + 1) times IconExtraScale, and only
			// enlarges when that reaches 1. With count 3, scale 1.5 and IconSize 16: index 0 gives
			// 1.5 and 24, index 1 gives 1.125 and 18, index 2 gives 0.75 and stays 16.
			double num = (double)(BriroTix.Settings.Instance.Features.Anchor.SizeEmphasis.AnchorsCount - index + 1) / (double)(BriroTix.Settings.Instance.Features.Anchor.SizeEmphasis.AnchorsCount + 1);
			num *= BriroTix.Settings.Instance.Features.Anchor.SizeEmphasis.IconExtraScale;
			size = ((!(num >= 1.0)) ? new int?(BriroTix.Settings.Instance.Features.Anchor.IconSize) : ((int?)(int)((double)BriroTix.Settings.Instance.Features.Anchor.IconSize * num)));
			color = BriroTix.Settings.Instance.Features.Anchor.RegularColor;
			break;
		}
		default:
			color = BriroTix.Settings.Instance.Features.Anchor.RegularColor;
			size = BriroTix.Settings.Instance.Features.Anchor.IconSize;
			break;
		}
		// Skips building a new brush when the color is unchanged, unless forced.
		if (color != null && (force || !color.Equals(GetColor())))
		{
			ApplyColor(color);
		}
		// Every branch above assigns size, so Value cannot throw here.
		SetIconSize(size.Value, force);
	}

	public void Collapse(bool force = false)
	{
		if (isHoverExpanded)
		{
			// Stops a running expand so the two storyboards do not fight over ScaleX.
			mouseEnterStoryboard.Stop();
			// Right-side text shrinks toward its left edge and left-side text toward its right
			// edge, so it always collapses into the icon.
			if (GetExpandToRight() || !GetIconOnlyMode())
			{
				AnchorScaleToStart();
			}
			else
			{
				AnchorScaleToTextEnd();
			}
			SetIsCollapsing(value: true);
			mouseLeaveStoryboard.Begin();
			isHoverExpanded = false;
			// Collapsing also clears KeepExpanded, so the next mouse leave can collapse again.
			SetKeepExpanded(value: false);
		}
	}

	public void Expand()
	{
		// Already expanded: restarting would replay the scale from 0 and flicker.
		if (isHoverExpanded)
		{
			return;
		}
		if (GetExpandToRight() || !GetIconOnlyMode())
		{
			MoveTextToRight();
			AnchorScaleToStart();
		}
		else
		{
			MoveTextToLeft();
			AnchorScaleToTextEnd();
		}
		// Stops a running collapse so its completion does not hide the label again.
		mouseLeaveStoryboard.Stop();
		SetIsCollapsing(value: false);
		// Cleared in MouseEnterStoryboard_Completed or ResetAnimationState.
		SetIsExpanding(value: true);
		mouseEnterStoryboard.Begin();
		isHoverExpanded = true;
		SetIsTextVisible(value: true);
	}

	public void SetText(string text)
	{
		// Unchanged text skips re-measuring.
		if (!(text == AnchorTextElement.Text))
		{
			AnchorTextElement.Text = text;
			AnchorTextElement.ToolTip = text;
			SetTextWidth(MeasureTextWidth());
		}
	}

	private double MeasureTextWidth()
	{
		FormattedText formattedText = new FormattedText(AnchorTextElement.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(AnchorTextElement.FontFamily, AnchorTextElement.GetFontStyle(), AnchorTextElement.GetFontWeight(), AnchorTextElement.GetFontStretch()), AnchorTextElement.FontSize, System.Windows.Media.Brushes.Black, new NumberSubstitution(), 1.0)
		{
			MaxTextHeight = AnchorTextElement.MaxHeight,
			MaxTextWidth = AnchorTextElement.MaxWidth,
			Trimming = TextTrimming.None
		};
		// The width is capped at MaxWidth because it becomes the scale center for left-side text.
		if (!(formattedText.Width <= AnchorTextElement.MaxWidth))
		{
			return AnchorTextElement.MaxWidth;
		}
		return formattedText.Width;
	}

	private void AnchorScaleToStart()
	{
		AnchorTextScaleTransform.CenterX = 0.0;
	}

	private void AnchorScaleToTextEnd()
	{
		AnchorTextScaleTransform.CenterX = GetTextWidth();
	}

	public void MoveTextToRight()
	{
		if (!GetTextOnRight())
		{
			Grid.SetColumn(AnchorTextElement, 2);
			SetTextOnRight(value: true);
		}
	}

	public void MoveTextToLeft()
	{
		if (GetTextOnRight())
		{
			Grid.SetColumn(AnchorTextElement, 0);
			SetTextOnRight(value: false);
		}
	}

	public void SetIconSize(int size, bool force = false)
	{
		double num = size;
		// The container is never shorter than the rendered text, so the row does not clip the
		// label.
		if (num < AnchorTextElement.ActualHeight)
		{
			num = AnchorTextElement.ActualHeight;
		}
		// The 0.1 tolerance avoids re-layout over rounding noise; force applies the size
		// regardless.
		if (force || Math.Abs(num - IconContainer.ActualHeight) > 0.1)
		{
			IconContainer.Height = (IconContainer.Width = num);
		}
		if (force || Math.Abs((double)size - currentIcon.ActualHeight) > 0.1)
		{
			currentIcon.Height = (currentIcon.Width = size);
		}
	}

	private void IconContainer_MouseLeave(object sender, MouseEventArgs e)
	{
		// KeepExpanded holds the label open after the pointer leaves.
		if (GetIconOnlyMode() && !GetKeepExpanded())
		{
			Collapse();
		}
	}

	private void IconContainer_MouseEnter(object sender, MouseEventArgs e)
	{
		if (GetIconOnlyMode())
		{
			// The callback runs before Expand, so it sees the control still collapsed.
			GetMouseEnterAction()?.Invoke(this);
			Expand();
		}
	}

	private void MouseLeaveStoryboard_Completed(object sender, EventArgs e)
	{
		// The leave storyboard keeps the text visible only while it runs (FillBehavior Stop), so
		// it is hidden here before the collapsed callback runs.
		SetIsTextVisible(value: false);
		SetIsCollapsing(value: false);
		AnchorTextElement.Visibility = Visibility.Collapsed;
		GetCollapsedAction()?.Invoke();
	}

	public void OnSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// The int cast truncates the scaled width.
		SetLeftSideWidth((int)((double)GridLeftSide.ActualWidth * Wpf.Helpers.WpfHelpers.GetScaleFactor()));
	}

	private void MouseEnterStoryboard_Completed(object sender, EventArgs e)
	{
		SetIsExpanding(value: false);
		AnchorTextElement.Visibility = Visibility.Visible;
		GetExtraAction()?.Invoke();
	}

	/// <summary>
	/// Clears only the flags; running storyboards are not stopped.
	/// </summary>
	public void ResetAnimationState()
	{
		SetIsExpanding(value: false);
		SetIsCollapsing(value: false);
	}
}
