/*
 * Shows the trial-expired notice. The constructor argument chooses between a time-based message
 * filled with the allowed minutes and a fixed 30-day message, and the choice is applied on Loaded.
 * The check box writes ShowTrialExpiredDialog to the settings at once on every toggle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SourceChord.FluentWPF;
using Translator = Unclassified.TxLib.Tx;

namespace App.TrialDialogs
{
	/// <summary>
	/// Interaction logic for TrialExpiredMessage.xaml
	/// </summary>
	public partial class TrialExpiredDialog : AcrylicWindow
	{
		/// <summary>
		/// Stays false when the parameterless constructor is used, which selects the 30-day text.
		/// </summary>
		private bool isTimeBased;

		public TrialExpiredDialog()
		{
			InitializeComponent();
		}

		public TrialExpiredDialog(bool timeBased)
			: this()
		{
			isTimeBased = timeBased;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (isTimeBased)
			{
				// Replaces the literal {0} instead of calling string.Format, so other braces in
				// the translation need no escaping.
				TrialMessageText.Text = Translator.T("_TIME_BASED_TRIAL_EXPIRED_DIALOG_MESSAGE_").Replace("{0}", BriroTix.Cache.Values.TrialActivation.MinutesAllowed.ToString());
			}
			else
			{
				TrialMessageText.Text = Translator.T("_30_DAYS_TRIAL_EXPIRED_MESSAGE_TEXT_");
			}
		}

		private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			// Unchecking restores true, so clearing the box undoes the choice immediately.
			BriroTix.Settings.Instance.Activation.ShowTrialExpiredDialog = true;
		}

		private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			BriroTix.Settings.Instance.Activation.ShowTrialExpiredDialog = false;
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void CloseIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Close();
		}

		private void LicenseButtonsControl_OnUpdateLicenseControlsEvent(object sender, EventArgs e)
		{
			if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
			{
				Close();
			}
		}
	}
}
