/*
 * Told when an entered licence key does not cover this version. It offers a trial instead; the key
 * window reads GetTrialRequested after it closes.
 */
using System.Windows;
using System.Windows.Controls;
using SourceChord.FluentWPF;
using Translator = Unclassified.TxLib.Tx;

namespace App.TrialDialogs
{
	public class LicenseExpiredWindow : AcrylicWindow
	{
		private bool trialRequested;

		public bool GetTrialRequested() => trialRequested;

		public static LicenseExpiredWindow Create() => new LicenseExpiredWindow();

		private LicenseExpiredWindow()
		{
			Title = "BriroTix";
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			var trialButton = new Button { Content = Translator.T("Start trial"), Margin = new Thickness(0, 10, 0, 0) };
			trialButton.Click += (s, e) =>
			{
				trialRequested = true;
				Close();
			};
			Content = new StackPanel
			{
				Margin = new Thickness(10),
				Children = { new TextBlock { Text = Translator.T("The license key has expired for this version"), TextWrapping = TextWrapping.Wrap }, trialButton }
			};
		}
	}
}
