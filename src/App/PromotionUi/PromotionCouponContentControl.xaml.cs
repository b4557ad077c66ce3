/*
 * Fills a coupon offer panel the first time it is loaded and visible, then serves its purchase,
 * copy and share actions. InitializePromotion reads the promotion percentage and product id from
 * the trial activation cache and uses the machine GUID as the coupon code. It writes the
 * translated header, button text, tooltip and coupon box, and those fields then feed GetShareText
 * and GetCouponUrl, so every share action relies on initialization having run. WhatsApp and
 * Telegram get the text inside their link, Instagram and X get it on the clipboard, and Facebook
 * gets both.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Translator = Unclassified.TxLib.Tx;

namespace App.PromotionUi
{
	/// <summary>
	///   A user control that introduces the coupon to the user, and
	///   presents the offer with it, providing an easy-to-share social media menu
	///   and redirecting to the store URL.
	/// </summary>
	public partial class PromotionCouponControl : UserControl
	{
		private static readonly Logging.AppLogger Logger = new Logging.AppLogger("BMK7T");

		/// <summary>
		/// Set only after every text has been written, so a throw from a missing machine GUID
		/// leaves it false and the next Loaded or visibility change tries again.
		/// </summary>
		private bool initialized;

		private int productId;

		private int promotionPercentage;

		private string couponCode = string.Empty;

		public PromotionCouponControl()
		{
			InitializeComponent();
		}

		private void Root_Loaded(object sender, RoutedEventArgs e)
		{
			InitializePromotion();
		}

		private void Root_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			InitializePromotion();
		}

		/// <summary>
		/// Called from both Loaded and IsVisibleChanged because the control may load while hidden;
		/// it fills the texts once, on the first call where the control is actually shown.
		/// </summary>
		private void InitializePromotion()
		{
			if (initialized || !base.IsVisible || base.Visibility != Visibility.Visible)
			{
				return;
			}

			string machineId = Platform.WindowNative.GetMachineGuid();
			// A blank GUID is logged and thrown from inside the event handler, and no text is
			// filled in.
			if (string.IsNullOrWhiteSpace(machineId))
			{
				Logger.ErrorCodeData("PYL82", "Promotion code missing from Win32Wrapper.GetOsInstallationId()");
				throw new Exception("Promotion code is missing: unable to get OS installation id.");
			}

			string trialDuration = GetMonthsSinceTrialStart(BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate);
			promotionPercentage = BriroTix.Cache.Values.TrialActivation.PromotionPercentage;
			productId = BriroTix.Cache.Values.TrialActivation.PromotionProductId;
			couponCode = machineId;
			// The header format takes the duration as {0} and the percentage as {1}; the CTA and
			// tooltip formats take the percentage as {0}.
			HeaderPromotionText.Text = string.Format(Translator.T("_PROMOTION_CONTROL_HEADER_TEXT_"), trialDuration, promotionPercentage);
			CtaTextBlock.Text = string.Format(Translator.T("_PROMOTION_CONTROL_PURCHASE_CTA_"), promotionPercentage);
			ShareButton.ToolTip = string.Format(Translator.T("_PROMOTION_CONTROL_SHARE_TOOLTIP_"), promotionPercentage);
			CouponCodeTextBox.Text = couponCode;
			initialized = true;
		}

		private void PurchaseButton_Click(object sender, RoutedEventArgs e)
		{
			// Builds the cart link from the text shown in the box and re-reads the product id from
			// the cache, whereas GetCouponUrl uses the stored fields.
			string escapedCoupon = Uri.EscapeDataString(CouponCodeTextBox.Text ?? string.Empty);
			int promotionProductId = BriroTix.Cache.Values.TrialActivation.PromotionProductId;
			_=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://shop.example/cart/?add-to-cart={promotionProductId}&coupon_code={escapedCoupon}") { UseShellExecute = true });
		}

		private void CopyButton_Click(object sender, RoutedEventArgs e)
		{
			string text = CouponCodeTextBox.Text;
			// Blank text copies nothing and sends no message.
			if (!string.IsNullOrWhiteSpace(text))
			{
				SetClipboardText(text);
				AppCore.ShellApplication.GetNotifier().ShowInformation(Translator.T("_PROMOTION_CONTROL_COPY_CLIPBOARD_TOAST_"), "BriroTix");
			}
		}

		private void ShareButton_Click(object sender, RoutedEventArgs e)
		{
			// A Button opens its ContextMenu only on right click, so the left-click handler opens
			// it and anchors it to the button.
			if (sender is Button button && button.ContextMenu != null)
			{
				button.ContextMenu.PlacementTarget = button;
				button.ContextMenu.IsOpen = true;
			}
		}

		private void ShareInstagram_Click(object sender, RoutedEventArgs e)
		{
			// The Instagram and X links carry no text, so the share text goes to the clipboard for
			// pasting, and a translated message is passed to the notifier.
			SetClipboardText(GetShareText());
			AppCore.ShellApplication.GetNotifier().ShowInformation(Translator.T("_PROMOTION_CONTROL_SHARE_CLIPBOARD_INSTAGRAM_TOAST_"), "BriroTix");
			_=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetInstagramUrl()) { UseShellExecute = true });
		}

		private void ShareX_Click(object sender, RoutedEventArgs e)
		{
			SetClipboardText(GetShareText());
			AppCore.ShellApplication.GetNotifier().ShowInformation(Translator.T("_PROMOTION_CONTROL_SHARE_CLIPBOARD_X_TOAST_"), "BriroTix");
			_=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetXUrl()) { UseShellExecute = true });
		}

		private void ShareFacebook_Click(object sender, RoutedEventArgs e)
		{
			SetClipboardText(GetShareText());
			AppCore.ShellApplication.GetNotifier().ShowInformation(Translator.T("_PROMOTION_CONTROL_SHARE_CLIPBOARD_FACEBOOK_TOAST_"), "BriroTix");
			_=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetFacebookShareUrl()) { UseShellExecute = true });
		}

		private void ShareWhatsApp_Click(object sender, RoutedEventArgs e)
		{
			// WhatsApp and Telegram carry the text in the URL, so nothing is copied.
			_=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetWhatsAppShareUrl()) { UseShellExecute = true });
		}

		private void ShareTelegram_Click(object sender, RoutedEventArgs e)
		{
			_=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetTelegramShareUrl()) { UseShellExecute = true });
		}

		private static void SetClipboardText(string text)
		{
			// Retries while the clipboard cannot be opened, which surfaces as COMException. The
			// first four failures wait 30, 60, 120 and 240 ms (450 ms in total), and a fifth
			// failure no longer matches the filter and propagates to the caller.
			int delay = 30;
			for (int i = 1; i <= 5; i++)
			{
				try
				{
					Clipboard.SetText(text ?? string.Empty);
				}
				catch (System.Runtime.InteropServices.COMException) when (i < 5)
				{
					System.Threading.Thread.Sleep(delay);
					delay *= 2;
					continue;
				}
				return;
			}
			Clipboard.SetText(text ?? string.Empty);
		}

		private static string GetMonthsSinceTrialStart(DateTime? trialStartDate)
		{
			if (!trialStartDate.HasValue)
			{
				// Without a recorded start date, a translated phrase is used instead of a number.
				return Translator.T("a while");
			}
			double days = (DateTime.Now - trialStartDate.Value).TotalDays;
			// Counts whole 30-day months and never goes below 1: 75 days gives floor(2.5) = 2, 10
			// days gives 0 and becomes 1, and a start date in the future also yields 1.
			int months = Math.Max(1, (int)Math.Floor(days / 30.0));
			return months.ToString();
		}

		private string GetInstagramUrl()
		{
			return "https://www.instagram.com/";
		}

		private string GetFacebookShareUrl()
		{
			string text = UrlEncode(GetShareText());
			string text2 = UrlEncode(GetCouponUrl());
			// The cart link goes in u and the share text in quote. The coupon code is encoded
			// inside GetCouponUrl, and the whole URL is encoded again here because it is a value
			// nested in another query string.
			return "https://www.facebook.com/sharer/sharer.php?u=" + text2 + "&quote=" + text;
		}

		private string GetXUrl()
		{
			return "https://x.com/compose/post";
		}

		private string GetWhatsAppShareUrl()
		{
			return "https://wa.me/?text=" + UrlEncode(GetShareText());
		}

		private string GetTelegramShareUrl()
		{
			return "https://t.me/share/url?url=" + UrlEncode(GetCouponUrl()) + "&text=" + UrlEncode(GetShareText());
		}

		private string GetShareText()
		{
			// Format slots are {0} percentage, {1} coupon code and {2} cart link. Before
			// InitializePromotion runs, the code is empty and the percentage is 0.
			return string.Format(Translator.T("_PROMOTION_SOCIAL_SHARE_TEXT_"), promotionPercentage, couponCode, GetCouponUrl());
		}

		private string GetCouponUrl()
		{
			string encodedCoupon = System.Web.HttpUtility.UrlEncode(couponCode);
			return string.Format("https://shop.example/cart/?add-to-cart={0}&coupon_code={1}", productId, encodedCoupon);
		}

		private static string UrlEncode(string value)
		{
			// Null becomes empty; HttpUtility.UrlEncode turns spaces into '+' and other reserved
			// characters into %XX escapes.
			return System.Web.HttpUtility.UrlEncode(value ?? string.Empty);
		}
	}
}
