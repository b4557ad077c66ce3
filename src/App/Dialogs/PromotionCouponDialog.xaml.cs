/*
 * Window around the coupon control, with its own minimize, close and drag handling. The static
 * checks decide whether the dialog should be offered at all, and every way of closing it runs
 * SaveDontShowAgain, which can only turn the suggestion off.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace App.Dialogs
{
	/// <summary>
	/// Interaction logic for PromotionCouponDialog.xaml
	/// </summary>
	public partial class PromotionCouponDialog : AcrylicWindow
	{
		public PromotionCouponDialog()
		{
			AppCore.ShellApplication.GetAppInstance().SetDefinedLanguage(false);
			InitializeComponent();
		}

		public static bool ShouldSuggestPromotion()
		{
			// SuggestUserPromotion is the flag that the don't-show-again box clears.
			if (!BriroTix.Cache.Values.TrialActivation.SuggestUserPromotion)
			{
				return false;
			}
			return IsPromotionAvailable();
		}

		public static bool IsPromotionAvailable()
		{
			// The percentage and product id feed the control's texts and cart link, so both must
			// be positive along with the availability flag.
			if (!BriroTix.Cache.Values.TrialActivation.PromotionAvailable || BriroTix.Cache.Values.TrialActivation.PromotionPercentage <= 0)
			{
				return false;
			}
			if (BriroTix.Cache.Values.TrialActivation.PromotionProductId <= 0)
			{
				return false;
			}
			return true;
		}

		public static PromotionCouponDialog Create()
		{
			return new PromotionCouponDialog();
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove throws unless the left button is down, so it runs only while the button is
			// pressed.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				DragMove();
			}
		}

		private void MinimizeIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			base.WindowState = WindowState.Minimized;
		}

		private void CloseIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Close();
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			// Close raises Closing, which saves again; the repeat does no harm because the save
			// only ever sets false.
			SaveDontShowAgain();
			Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Covers the close icon and system close, which bypass CloseButton_Click.
			SaveDontShowAgain();
		}

		private void SaveDontShowAgain()
		{
			// Unchecking never turns the suggestion back on.
			if (DontShowAgainCheckBox.IsChecked == true)
			{
				 BriroTix.Cache.Values.TrialActivation.SuggestUserPromotion = false;
			}
		}
	}
}
