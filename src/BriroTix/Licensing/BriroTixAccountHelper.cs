/*
 * Tracks the application's license activation state, talks to the license server client and
 * mirrors each outcome into settings (license key, computer id) and cache values (issue, limits,
 * validated flag, last check time). At startup InitializeAsync checks the stored key format and
 * any cached issue, then compares the stored computer id with the current hashed machine id. That
 * comparison chooses between a first activation, a periodic registration check, or reregistration
 * after a machine change. VerifyLicenseKeyAsync is the shared path that registers the computer
 * and, when activated or asked to save failures, copies its result into the static properties and
 * storage; most public entry points build on it. ActivateByEmailAsync instead opens a browser
 * login session and polls it on a background thread. All state is static, so every method reads
 * and overwrites the same fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Notifications.Wpf;
using BriroTix.Licensing.Responses;
using BriroTix.Managers.ActivationManagers.Common.UI;
using BriroTix.Utilities;
using BriroTix.WebData;
using ConfirmDialogs;
using HttpWebExtensions;
using LicenseModels;
using Licensing.MachineIdentity;
using TrialLicensing;
using WpfExtensions;
using Unclassified.TxLib;
using Logging;

namespace BriroTix.Licensing
{
	public class BriroTixAccountHelper
	{
		private static readonly AppLogger Log = new AppLogger("ETJ8F");

		private static bool isActivated;

		/// <summary>
		/// Non-null only while an email activation is running; ActivateByEmailAsync uses it as a
		/// guard so a second call only brings the open window forward, and sets it back to null
		/// when it finishes.
		/// </summary>
		private static LoginLicenseProgressWindow emailActivationWindow;

		#region State Properties

		/// <summary>
		/// Setting true also marks the key as stored; setting false leaves IsLicenseKeyStored as it
		/// was, so callers that clear the key reset that flag themselves.
		/// </summary>
		public static bool IsActivated
		{
			get
			{
				return isActivated;
			}
			set
			{
				isActivated = value;
				if (value)
				{
					IsLicenseKeyStored = true;
				}
			}
		}

		/// <summary>
		/// Set true by InitializeAsync once the key format passes, and by successful or key-related
		/// verifications; cleared by ResetActivation, by the decline path of reregistration and
		/// when verification decides not to keep the key.
		/// </summary>
		public static bool IsLicenseKeyStored { get; set; }

		public static bool IsValidated { get; private set; }

		/// <summary>
		/// Null means no known issue. Each write here is paired elsewhere with a write of the
		/// cache's LicenseKeyIssue, converted through fdb.edo.wd1, so both stay in step.
		/// </summary>
		public static ActivationState? ActivationIssue { get; private set; }

		public static string UnknownIssueCode { get; private set; }

		/// <summary>
		/// These limits start from the cached values when the type is first used; MaxComputers and
		/// MaxUsers become 0 when the cache holds null.
		/// </summary>
		public static DateTime? MaxVersionTime { get; private set; } = BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime;

		public static int MaxComputers { get; private set; } = BriroTix.Cache.Values.Activation.LicenseKeyMaxComputers.GetValueOrDefault();

		public static int MaxUsers { get; private set; } = BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers.GetValueOrDefault();

		/// <summary>
		/// A MaxUsers of 0 or less, including the default after a reset, reads as no user limit.
		/// </summary>
		public static bool HasUserLimit
		{
			get
			{
				return MaxUsers > 0;
			}
		}

		public static string LoginEmail
		{
			get
			{
				return BriroTix.Cache.Values.Activation.LoginEmail;
			}
			set
			{
				BriroTix.Cache.Values.Activation.LoginEmail = value;
			}
		}

		/// <summary>
		/// Derived only from the cached email being non-null, so an empty string still counts as
		/// logged in.
		/// </summary>
		public static bool IsLoggedIn
		{
			get
			{
				return LoginEmail != null;
			}
		}

		public static bool IsSubscriptionLicenseKey
		{
			get
			{
				return BriroTix.Cache.Values.Activation.IsSubscriptionLicenseKey;
			}
			set
			{
				BriroTix.Cache.Values.Activation.IsSubscriptionLicenseKey = value;
			}
		}

		#endregion


		/// <summary>
		/// Returned by InitializeAsync to tell the startup caller whether to prompt for activation
		/// and whether the machine id no longer matches the stored one.
		/// </summary>
		public class InitializationResult
		{
			public bool ActivationRequired { get; set; }

			public string Message { get; set; }

			public bool ComputerChanged { get; set; }
		}


		/// <summary>
		/// Outcome of one server registration attempt, built by VerifyLicenseKeyAsync before
		/// anything is committed to static state.
		/// </summary>
		public class LicenseVerificationResult
		{
			public bool Activated { get; set; }

			public bool IsSubscription { get; set; }

			public ActivationState? Issue { get; set; }

			public string UnknownIssueCode { get; set; }

			public bool Validated { get; set; }

			public int MaxComputers { get; set; }

			public int MaxUsers { get; set; }

			public DateTime? MaxVersionTime { get; set; }

			public bool IsConnectionError { get; set; }

			public HttpStatusCode StatusCode { get; set; }

			/// <summary>
			/// Joins the fields with commas in a fixed order for log lines.
			/// </summary>
			public override string ToString()
			{
				return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}", new object[]
				{
					this.Issue,
					this.IsSubscription,
					this.UnknownIssueCode,
					this.Validated,
					this.Activated,
					this.MaxUsers,
					this.MaxVersionTime,
					this.IsConnectionError,
					this.StatusCode
				});
			}
		}


		/// <summary>
		/// Outcome of a registration state query; ConnectionError lets InitializeAsync treat an
		/// unreachable server as still activated.
		/// </summary>
		private class RegistrationCheckResult
		{
			public bool Validated { get; set; }

			public bool ConnectionError { get; set; }

			public override string ToString()
			{
				return string.Format("{0},{1}", this.Validated, this.ConnectionError);
			}
		}


		/// <summary>
		/// Steps run in a fixed order: key format, cached issue, then machine id comparison. An
		/// invalid key or a remaining cached issue returns before any network call; only the three
		/// machine id branches may contact the server.
		/// </summary>
		public static async Task<InitializationResult> InitializeAsync()
		{
			var result = new InitializationResult();

			// Check if the license key is correct
			bool licenseKeyValid = IsProductKeyFormatValid(BriroTix.Settings.Instance.Activation.LicenseKey);
			Log.InfoCodeString("IHLZJ", string.Format("{0}", licenseKeyValid));

			// With no valid key the default result is returned: ActivationRequired and
			// ComputerChanged stay false and no state is touched.
			if (!licenseKeyValid)
				return result;

			IsLicenseKeyStored = true;

			// Check if current version supports the license
			if (BriroTix.Cache.Values.Activation.LicenseKeyIssue == BriroTix.Cache.rYy.LicenseKeyIssueType.VersionTimeExpired)
			{
				// A cached version-expired issue is cleared when the app's version time is now
				// within the stored maximum, for example after the license maximum moved later;
				// the key is then also marked validated.
				DateTime now = AppCore.ShellApplication.GetAppManager().GetVersionTime();
				DateTime? licenseVersionTime = MaxVersionTime;
				if (licenseVersionTime.HasValue && now <= licenseVersionTime.GetValueOrDefault())
				{
					Log.InfoCode("RTG9G");
					BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
					BriroTix.Cache.Values.Activation.Validated = true;
				}
			}

			// Any other remaining cached issue is exposed through the static properties and
			// startup stops without contacting the server.
			if (BriroTix.Cache.Values.Activation.LicenseKeyIssue != BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined)
			{
				Log.InfoCodeString("GBEOJ", string.Format("{0}", BriroTix.Cache.Values.Activation.LicenseKeyIssue));
				ActivationIssue = fdb.edo.Hds(BriroTix.Cache.Values.Activation.LicenseKeyIssue);
				UnknownIssueCode = BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode;
				return result;
			}

			string computerId = ComputerIdentity.GetHashedMachineId();
			Log.InfoCodeString("P1QS2", computerId);

			// No stored computer id: first run, activate the license now
			if (BriroTix.Settings.Instance.Activation.ComputerIdV2 == null)
			{
				Log.InfoCode("1HXPM");

				// First run: saveOnFailure stores even a failed outcome, and
				// forceAllowOfflineActivation lets a connection error still count as activated.
				await VerifyLicenseKeyAsync(computerId, BriroTix.Settings.Instance.Activation.LicenseKey, true, true);

				// ActivationRequired follows the activation manager's IsPreviewing after
				// verification has updated the state.
				if (!AppCore.ShellApplication.GetActivationManager().IsPreviewing())
				{
					Log.InfoCode("DXXRS");
					result.ActivationRequired = true;
				}
			}
			else if (BriroTix.Settings.Instance.Activation.ComputerIdV2 == computerId)
			{
				Log.InfoCode("HG41B");

				// Make sure the license version time did not expire during offline usage
				DateTime? licenseKeyMaxVersionTime = AppCore.ShellApplication.GetActivationManager().GetLicenseMaxVersionTime();
				if (licenseKeyMaxVersionTime != null)
				{
					DateTime now = AppCore.ShellApplication.GetAppManager().GetVersionTime();
					licenseKeyMaxVersionTime = AppCore.ShellApplication.GetActivationManager().GetLicenseMaxVersionTime();
					// If the version time passed the license maximum while the app ran offline,
					// the issue is recorded in property and cache and the method returns early,
					// skipping the registration check.
					if (licenseKeyMaxVersionTime.HasValue && now > licenseKeyMaxVersionTime.GetValueOrDefault())
					{
						Log.InfoCodeString("8CPO2", string.Format("{0},{1}", AppCore.ShellApplication.GetAppManager().GetVersionTime(), AppCore.ShellApplication.GetActivationManager().GetLicenseMaxVersionTime()));
						ActivationIssue = ActivationState.VersionTimeExpired;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = fdb.edo.wd1(ActivationIssue);
						result.ActivationRequired = true;
						return result;
					}
				}

				// The server is only queried when at least three days have passed since the last
				// recorded check; otherwise cached state is trusted.
				if (IsRegistrationCheckDue())
				{
					Log.InfoCode("BA086");

					// When the server reports this computer as not registered, the callback
					// re-runs a full verification with saveOnFailure so the server's answer
					// replaces local state.
					var responseStruct = await CheckComputerRegistrationAsync(computerId, async (licenseKeyIssue, unknownIssueCode) =>
					{
						Log.InfoCodeString("NPPZX", string.Format("{0},{1}", licenseKeyIssue, unknownIssueCode));
						await VerifyLicenseKeyAsync(computerId, BriroTix.Settings.Instance.Activation.LicenseKey, true, false);
					});

					Log.InfoCodeString("3WYFM", string.Format("{0}", responseStruct));
					if (responseStruct.ConnectionError)
					{
						AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("Could not validate the activation key with the server"), null, null, default(TimeSpan?));
					}

					// Both a validated registration and an unreachable server count as activated;
					// only a reachable server that rejects the registration leaves this false.
					IsActivated = responseStruct.Validated || responseStruct.ConnectionError;
					if (!AppCore.ShellApplication.GetActivationManager().IsPreviewing())
						result.ActivationRequired = true;
				}
				else
				{
					// Inside the three-day window no request is made; activation is assumed and
					// the validated flag comes from cache.
					Log.InfoCode("0V95L");
					IsActivated = true;
					IsValidated = BriroTix.Cache.Values.Activation.Validated;
				}
			}
			else
			{
				// The stored computer id belongs to another computer
				Log.InfoCode("MRO1X");

				// The stored id belongs to another machine: the result returns at once with
				// ComputerChanged, while reregistration runs unawaited and sets IsActivated later
				// when its dialog completes.
				IsValidated = BriroTix.Cache.Values.Activation.Validated;
				result.ComputerChanged = true;
				_ = ReregisterComputerAsync(computerId);
			}

			return result;
		}


		/// <summary>
		/// Uses the stored ComputerIdV2 rather than the current machine hash. On a not-registered
		/// answer it records the issue and deactivates instead of re-verifying.
		/// </summary>
		public static async Task CheckRegistrationAsync()
		{
			Log.InfoCode("GRW6A");

			await CheckComputerRegistrationAsync(BriroTix.Settings.Instance.Activation.ComputerIdV2, (licenseKeyIssue, unknownIssueCode) =>
			{
				Log.InfoCodeString("1OGOL", string.Format("{0},{1}", licenseKeyIssue, unknownIssueCode));
				IsActivated = false;
				ActivationIssue = licenseKeyIssue;
				BriroTix.Cache.Values.Activation.LicenseKeyIssue = fdb.edo.wd1(licenseKeyIssue);
				UnknownIssueCode = BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = unknownIssueCode;
				return Task.CompletedTask;
			});
		}


		/// <summary>
		/// Returns true when either the activation manager's IsPreviewing flag flipped or
		/// ActivationIssue changed; the activation notification is shown only for a flip.
		/// </summary>
		public static async Task<bool> RefreshActivationAsync()
		{
			Log.InfoCodeString("UDDRE", string.Format("{0}", AppCore.ShellApplication.GetActivationManager().IsPreviewing()));

			// Snapshot of IsPreviewing before verification, compared afterwards to detect a
			// change.
			bool isActivated = AppCore.ShellApplication.GetActivationManager().IsPreviewing();
			ActivationState? activationIssue = ActivationIssue;

			await VerifyLicenseKeyAsync(
				BriroTix.Settings.Instance.Activation.ComputerIdV2, BriroTix.Settings.Instance.Activation.LicenseKey,
				true, false);

			bool dataChanged;
			if (isActivated == AppCore.ShellApplication.GetActivationManager().IsPreviewing())
			{
				ActivationState? currentIssue = ActivationIssue;
				// Spelled-out nullable equality: equal when both are null, or both are set to the
				// same value. Example: null before and VersionTimeExpired after gives dataChanged
				// true.
				dataChanged = !(activationIssue.GetValueOrDefault() == currentIssue.GetValueOrDefault() &
					(activationIssue != null) == (currentIssue != null));
			}
			else
			{
				dataChanged = true;
			}

			Log.InfoCodeString("OBGBU", string.Format("{0},{1}", isActivated, AppCore.ShellApplication.GetActivationManager().IsPreviewing()));

			if (isActivated != AppCore.ShellApplication.GetActivationManager().IsPreviewing())
			{
				AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(true, false, false);
			}

			return dataChanged;
		}


		#region License Key activation

		/// <summary>
		/// Returns immediately; verification continues in the background and the callbacks run from
		/// the awaiter's continuation once the task completes.
		/// </summary>
		public static void ActivateWithProductKey(string productKey, bool saveOnFailure, Action callback, Action<ActivationState?> errorCallback)
		{
			// Validate the license key format
			bool validProductKey = IsProductKeyFormatValid(productKey);
			Log.InfoCodeString("2HX39", string.Format("{0}", validProductKey));
			if (!validProductKey)
			{
				AppCore.ShellApplication.GetNotifier().ShowError(Tx.T("Invalid product key provided"), null, null, default(TimeSpan?), false);
				// Format failures are reported without contacting the server, using
				// InvalidProductKey as the issue.
				errorCallback?.Invoke(ActivationState.InvalidProductKey);
				return;
			}

			string computerId = ComputerIdentity.GetHashedMachineId();

			// forceAllowOfflineActivation is false here, so a connection error activates only when
			// the activation manager allows offline activation.
			var awaiter = VerifyLicenseKeyAsync(computerId, productKey, saveOnFailure, false).GetAwaiter();

			awaiter.OnCompleted(() =>
			{
				// GetResult rethrows if the verification task faulted, so an exception surfaces
				// inside this continuation rather than in the caller.
				LicenseVerificationResult verificationResult = awaiter.GetResult();
				Log.InfoCodeString("YY18P", string.Format("{0}", verificationResult));

				if (verificationResult.Activated)
				{
					AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(true, true, false);
					callback?.Invoke();
					return;
				}

				// A login-required outcome is shown as a warning; every other failure is shown as
				// an error with the issue text from fdb.edo.GdE.
				NotificationType notificationType = verificationResult.Issue == ActivationState.LoginRequired
					? NotificationType.Warning
					: NotificationType.Error;
				AppCore.ShellApplication.GetNotifier().ShowNotification(notificationType, Tx.T("Activation failed"), fdb.edo.GdE(verificationResult),
					TimeSpan.FromSeconds(10), "", null, null, false);
				errorCallback?.Invoke(verificationResult.Issue);
			});
		}


		// Email verification in the browser
		public static async Task ActivateByEmailAsync(string licenseKey, Window ownerWindow = null, Action onBrowserLoginOpen = null, bool notifyActivationState = true)
		{
			if (emailActivationWindow != null)
			{
				Log.InfoCode("YG6LM");
				emailActivationWindow.Activate();
				return;
			}

			Log.InfoCodeString("SXACV", string.Format("{0},{1},{2}",
				ownerWindow != null, onBrowserLoginOpen != null, notifyActivationState));

			// Load short-lived email session
			LoginSessionStartResponse sessionResponse = await LicenseServerClient.StartLoginSession();
			Log.InfoCodeString("NU5RJ", string.Format("{0}", sessionResponse));
			// Invoked before the session result is checked, so it also runs when session creation
			// fails.
			onBrowserLoginOpen?.Invoke();
			// Aborts before any window exists when the request failed or the check on the returned
			// State fails, so emailActivationWindow stays null.
			if (!HttpExtensions.IsSuccessResult(sessionResponse) || Odz.Kdk.D84(sessionResponse.State))
			{
				Log.ErrorCodeData("VC325", string.Format("{0},{1},{2}", sessionResponse.StatusCode,
					sessionResponse.IsConnectivityError, sessionResponse.State));

				AppCore.ShellApplication.GetNotifier().ShowError("Failed to initialize email verification request", null, null, default(TimeSpan?), false);
				return;
			}

			string stateSessionId = sessionResponse.State;

			emailActivationWindow = new LoginLicenseProgressWindow();
			// The owner is only assigned when the given window is visible.
			if (ownerWindow?.IsVisible ?? false)
				emailActivationWindow.Owner = ownerWindow;

			string computerId = ComputerIdentity.GetHashedMachineId();
			DateTime sessionCreationTime = AppCore.ShellApplication.GetAppManager().GetVersionTime();

			// The query carries the session state, hashed machine id and version time in Unix
			// seconds; the key parameter is added only when a license key was passed.
			var url = new StringBuilder(string.Format("{0}?state={1}&computer_id={2}&ver_time={3}",
				"https://activation.example/license-email-activation", stateSessionId, computerId, UnixTimeExtensions.ToUnixSeconds(sessionCreationTime)));
			if (licenseKey != null)
			{
				url.Append("&key=" + licenseKey);
			}

			// UseShellExecute makes the system open the URL in the default browser instead of
			// trying to run it as an executable.
			Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });

			AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("_NOTIFICATION_LICENSE_LOGIN_ON_BROWSER_"), "BriroTix", null, null, TimeSpan.FromSeconds(15));

			// Counts consecutive connectivity errors and resets after every answered poll; the
			// tenth consecutive error ends polling, which at one poll per second is roughly ten
			// seconds of outage.
			int loginWaitCount = 0;
			LoginSessionResponse licenseResponse = null;
			// Polling blocks on each request with .Result, so it runs on its own thread. It stops
			// on cancel, ten connectivity errors, a non-success answer, a result code or an
			// interrupt; licenseResponse keeps the last answer for the code below.
			Thread pollingThread = new Thread(delegate ()
			{
				while (!emailActivationWindow.GetIsCanceled())
				{
					try
					{
						// Sleeping first gives the browser a head start; an interrupt during the
						// sleep raises ThreadInterruptedException and ends the loop.
						Thread.Sleep(1000);

						licenseResponse = LicenseServerClient.GetLoginSession(stateSessionId).Result;

						if (licenseResponse.IsConnectivityError)
						{
							if (++loginWaitCount < 10)
								continue;

							break;
						}

						if (!HttpExtensions.IsSuccessResult(licenseResponse))
						{
							Log.WarnCodeData("QJ36W", string.Format("{0}", licenseResponse));
							break;
						}

						loginWaitCount = 0;
						if (licenseResponse.ResultCode != null)
						{
							Log.InfoCode("LO05N");
							// The window belongs to the UI thread, so closing it from the polling
							// thread goes through its dispatcher.
							emailActivationWindow.Dispatcher.Invoke(delegate ()
							{
								emailActivationWindow.Close();
							});
							break;
						}
					}
					catch (ThreadInterruptedException)
					{
						Log.InfoCode("MROUY");
						break;
					}
				}
			});
			pollingThread.Start();

			// Whenever the window closes, a running poll is interrupted and the server session is
			// deleted.
			emailActivationWindow.Closed += async delegate (object sender, EventArgs args)
			{
				if (pollingThread.IsAlive)
				{
					pollingThread.Interrupt();
				}

				await LicenseServerClient.DeleteLoginSession(stateSessionId);
			};
			emailActivationWindow.Show();

			// Waits for the polling thread in 25 ms steps without blocking the UI thread.
			while (pollingThread.IsAlive)
			{
				await Task.Delay(25);
			}
			Log.InfoCodeString("0XCW0", string.Format("{0}", licenseResponse));

			// Checks run in order: cancel first, then an expired session (404), then a missing
			// result code or failed response, then connectivity; only a successful answer with a
			// result code reaches the switch.
			if (emailActivationWindow.GetIsCanceled())
			{
				Log.InfoCode("SK29A");
				AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("Activation by email canceled"), "BriroTix", null, null, default(TimeSpan?));
			}
			else if (licenseResponse?.StatusCode == HttpStatusCode.NotFound)
			{
				Log.InfoCode("3U8RY");
				AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("The email verification session was expired"), null, null, default(TimeSpan?));
			}
			else if (licenseResponse?.ResultCode == null || !HttpExtensions.IsSuccessResult(licenseResponse))
			{
				Log.WarnCodeData("BLWXH", string.Format("{0}", licenseResponse));
				AppCore.ShellApplication.GetNotifier().ShowError(Tx.T("There was an unknown error while verifying your email for the license"), null, null, default(TimeSpan?), false);
			}
			else if (licenseResponse.IsConnectivityError)
			{
				Log.WarnCode("SLDNZ");
				AppCore.ShellApplication.GetNotifier().ShowError(Tx.T("_NOTIFICATION_LOGIN_FAILED_CONNECTIVITY_ERROR_"), null, null, default(TimeSpan?), false);
			}
			else
			{
				Log.InfoCode("QDGTT");

				// Limits, key and flags are stored before the result code is examined, so they
				// apply even to failure codes; the user-limit message below reads MaxUsers set
				// here.
				long? maxVersionTime = licenseResponse.MaxVersionTime;
				// Only a positive value replaces the stored maximum; null or zero keeps the
				// previous one.
				if (maxVersionTime.GetValueOrDefault() > 0L & maxVersionTime != null)
				{
					MaxVersionTime = UnixTimeExtensions.FromUnixSeconds(maxVersionTime.Value);
					BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = MaxVersionTime;
				}

				int? maxUsers = licenseResponse.MaxUsers;
				if (maxUsers.GetValueOrDefault() > 0 & maxUsers != null)
				{
					MaxUsers = maxUsers.Value;
					BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers = MaxUsers;
				}

				if (licenseResponse.LicenseKey != null)
				{
					BriroTix.Settings.Instance.Activation.LicenseKey = licenseResponse.LicenseKey;
				}

				int? licenseKeyType = licenseResponse.LicenseFlags;
				if (licenseKeyType != null)
				{
					// Bit value 4 of the flags marks a subscription key: flags 6 give 6 & 4 = 4,
					// so true; flags 3 give 0, so false.
					IsSubscriptionLicenseKey = (licenseKeyType.Value & 4) != 0;
				}

				string emailActivationResult = licenseResponse.ResultCode;
				switch (emailActivationResult)
				{
					case "LOGIN_FAILED":
						Log.WarnCodeData("RMQYI", licenseResponse.LoginProviderErrorCode ?? "");
						AppCore.ShellApplication.GetNotifier().ShowError(string.Format(
							Tx.T("The email verification was unsuccessful _"),
							licenseResponse.LoginProviderErrorCode), null, null, default(TimeSpan?), false);
						break;

					case "NO_LOGIN_SUPPORT":
						Log.InfoCode("UP5VR");
						AppCore.ShellApplication.GetNotifier().ShowError(Tx.T("_NOTIFICATION_LICENSE_NO_LOGIN_SUPPORT_"), null, null, default(TimeSpan?), false);
						break;

					// The key is kept and the machine id stored, but activation is turned off with
					// a user-limit issue.
					case "USER_LIMIT_REACHED":
						Log.InfoCodeString("2GX1G", string.Format("{0}", MaxUsers));
						AppCore.ShellApplication.GetNotifier().ShowError(string.Format(Tx.T("_NOTIFICATION_LICENSE_USER_LIMIT_REACHED_"), MaxUsers), null, null, default(TimeSpan?), false);
						IsActivated = false;
						ActivationIssue = ActivationState.UserLimitReached;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.UserLimitReached;
						BriroTix.Settings.Instance.Activation.ComputerIdV2 = computerId;
						IsLicenseKeyStored = true;
						break;

					// Like the user-limit case, but it also keeps the returned email as the login.
					case "VERSION_EXPIRED":
						Log.InfoCodeString("Q35GQ", string.Format("{0}", MaxVersionTime));
						AppCore.ShellApplication.GetNotifier().ShowError(string.Format(Tx.T("_NOTIFICATION_LICENSE_VERSION_NOT_SUPPORTED_"), MaxVersionTime), null, null, default(TimeSpan?), false);
						LoginEmail = licenseResponse.UserEmail;
						IsActivated = false;
						ActivationIssue = ActivationState.VersionTimeExpired;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.VersionTimeExpired;
						BriroTix.Settings.Instance.Activation.ComputerIdV2 = computerId;
						IsLicenseKeyStored = true;
						break;

					case "LICENSE_NOT_FOUND":
						Log.InfoCode("9JKTF");
						AppCore.ShellApplication.GetNotifier().ShowError(Tx.T("_NOTIFICATION_INVALID_LICENSE_KEY_PIRATED_"), null, null, default(TimeSpan?), false);
						break;

					case "USER_NOT_FOUND":
						Log.InfoCode("L6Z8N");
						AppCore.ShellApplication.GetNotifier().ShowError(string.Format(Tx.T("_NOTIFICATION_LICENSE_USER_NOT_FOUND_"), licenseResponse.UserEmail), null, null, default(TimeSpan?), false);
						break;

					case "LOGIN_CANCELLED":
						Log.InfoCodeString("0OCH5", licenseResponse.LoginProviderErrorCode ?? "");
						AppCore.ShellApplication.GetNotifier().ShowInformation("The login was cancelled on the browser", "BriroTix", null, null, default(TimeSpan?));
						break;

					case "FATAL_ERROR":
						Log.ErrorCode("7377Z");
						AppCore.ShellApplication.GetNotifier().ShowError(Tx.T("_NOTIFICATION_LOGIN_FAILED_UNEXPECTED_ERROR_"), null, null, default(TimeSpan?), false);
						break;

					case "ACTIVATION_SUCCESS":
						// Snapshot taken before IsActivated changes, so the activation
						// notification only appears on a transition, and only when the caller
						// asked for it.
						bool wasActivated = AppCore.ShellApplication.GetActivationManager().IsPreviewing();
						IsActivated = true;
						LoginEmail = licenseResponse.UserEmail;
						IsValidated = BriroTix.Cache.Values.Activation.Validated = true;
						TrialModeManager.SetTrialMode(false);

						// Reset issue
						ActivationIssue = null;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
						BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = null;
						UnknownIssueCode = null;

						BriroTix.Settings.Instance.Activation.ComputerIdV2 = computerId;
						// Restarts the three-day window used by IsRegistrationCheckDue.
						BriroTix.Cache.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(
							CultureInfo.InvariantCulture);

						AppCore.ShellApplication.GetNotifier().ShowSuccess(Tx.T("Email verification successful_"), "BriroTix", null, null, default(TimeSpan?));

						if (!wasActivated & notifyActivationState)
						{
							AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(true, false, false);
						}
						break;

					default:
						Log.WarnCode("99PW5");
						// The reason falls back to "Unknown", with the provider error code
						// appended in parentheses when present.
						string reason = licenseResponse.FailureMessage ?? "Unknown";
						if (licenseResponse.LoginProviderErrorCode != null)
						{
							reason = reason + " (" + licenseResponse.LoginProviderErrorCode + ")";
						}
						AppCore.ShellApplication.GetNotifier().ShowError(string.Format(Tx.T("Activation failed_ Reason_"), reason), null, null, default(TimeSpan?), false);
						break;
				}
			}

			// Closes the window if polling ended without closing it, then clears the guard so
			// another email activation can start.
			if (emailActivationWindow.IsVisible)
			{
				emailActivationWindow.Close();
			}

			emailActivationWindow = null;
		}


		/// <summary>
		/// Clears key, machine id, cached issue, limits, login email and subscription flag, and
		/// turns trial mode off. A trial is re-evaluated only when a trial start date is cached.
		/// </summary>
		public static void ResetActivation()
		{
			Log.InfoCode("M9NUV");
			BriroTix.Settings.Instance.Activation.LicenseKey = null;
			BriroTix.Settings.Instance.Activation.ComputerIdV2 = null;
			BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
			BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = null;
			BriroTix.Cache.Values.Activation.LicenseKeyMaxComputers = null;
			BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers = null;
			BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = null;
			IsLicenseKeyStored = false;
			// Full version is switched off before IsActivated is cleared.
			AppCore.ShellApplication.GetActivationManager().SetFullVersion(false);
			IsActivated = false;
			ActivationIssue = null;
			UnknownIssueCode = null;
			MaxComputers = 0;
			MaxUsers = 0;
			MaxVersionTime = null;
			LoginEmail = null;
			IsSubscriptionLicenseKey = false;
			TrialModeManager.SetTrialMode(false);

			if (!BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate.HasValue)
			{
				return;
			}

			// The activation notification is shown only when refreshing the trial changes the
			// activation manager's IsTopmost result.
			bool trialWasActive = AppCore.ShellApplication.GetActivationManager().IsTopmost();
			TrialModeManager.RefreshTrialMode();
			if (trialWasActive != AppCore.ShellApplication.GetActivationManager().IsTopmost())
			{
				AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(true, true, false);
			}
		}


		/// <summary>
		/// Local deactivation always happens: connectivity and server failures only add a warning
		/// before ResetActivation runs.
		/// </summary>
		public static async Task DeactivateAsync()
		{
			// Deactivate license key
			Log.InfoCode("UL7XE");
			BaseResponse response = await LicenseServerClient.UnregisterComputer(BriroTix.Settings.Instance.Activation.ComputerIdV2,
				BriroTix.Settings.Instance.Activation.LicenseKey);

			if (response.IsConnectivityError)
			{
				Log.WarnCode("5ZDGT");
				AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("_DEACTIVATED_LOCALLY_INTERNET_ISSUE_"), null, null, default(TimeSpan?));
			}
			else if (!HttpExtensions.IsSuccessStatus(response.StatusCode))
			{
				Log.WarnCode("08GKE");
				AppCore.ShellApplication.GetNotifier().ShowWarning(string.Format(Tx.T("_DEACTIVATION_LOCALLY_SERVER_ERROR_"), response.Error?.Message), null, null, default(TimeSpan?));
			}

			ResetActivation();
			AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(true, true, false);
		}


		/// <summary>
		/// Asks the server to reset the key's computers. The key is applied locally on success, on
		/// a connectivity error and on a server error; only other non-success answers or an
		/// exception call onFailure.
		/// </summary>
		public static async Task ApplyProductKeyAsync(string productKey, Action onSuccess, Action<string> onFailure)
		{
			string computerId = ComputerIdentity.GetHashedMachineId();
			Log.InfoCodeString("JZUD2", computerId);

			// Captures computerId and productKey, storing both and clearing any issue before
			// signalling success.
			void ApplyValidatedProductKey()
			{
				BriroTix.Settings.Instance.Activation.ComputerIdV2 = computerId;
				BriroTix.Settings.Instance.Activation.LicenseKey = productKey;
				IsLicenseKeyStored = true;
				ActivationIssue = null;
				BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
				UnknownIssueCode = null;
				BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = null;
				IsValidated = true;
				BriroTix.Cache.Values.Activation.Validated = true;
				onSuccess?.Invoke();
			}

			try
			{
				BaseResponse response = await LicenseServerClient.ResetComputers(computerId, productKey);
				if (response.IsConnectivityError)
				{
					Log.InfoCode("LC6V5");
					AppCore.ShellApplication.GetNotifier().ShowNotification(NotificationType.Warning, Tx.T("Issue"), Tx.T("_COULD_NOT_VALIDATE_KEY_TEXT_"), default(TimeSpan?), "", null, null, false);
					ApplyValidatedProductKey();
				}
				else if (HttpExtensions.IsOkResult(response))
				{
					Log.InfoCode("DRHPY");
					ApplyValidatedProductKey();
				}
				else if (HttpExtensions.IsServerErrorResult(response))
				{
					Log.ErrorCodeData("FIKVK", string.Format("{0}", response));
					ApplyValidatedProductKey();
				}
				else
				{
					Log.InfoCode("PKTKJ");
					// The failure message may be null when the response carries no error object.
					onFailure?.Invoke(response.Error?.Message);
				}
			}
			catch (Exception ex)
			{
				Log.ErrorCodeException("44COI", ex);
				onFailure?.Invoke(ex.Message);
			}
		}


		/// <summary>
		/// Needs exactly 12 dash-separated groups of digits. Every group but the last gives an
		/// operand (the group without its last digit) and the next operation (its last digit); the
		/// last group is used whole as the final operand. Operations 0 to 3 add, subtract, multiply
		/// or divide, other digits reset the total to 0, and only a fixed set of totals is
		/// accepted.
		/// </summary>
		public static bool IsProductKeyFormatValid(string productKey)
		{
			if (string.IsNullOrEmpty(productKey))
			{
				return false;
			}

			// An empty group, such as two dashes in a row, passes the digit check but fails
			// int.TryParse below, so the key is rejected.
			string[] parts = productKey.Split(new char[] { '-' });
			if (parts.Length != 12)
			{
				return false;
			}

			// -1 marks that no group has been read yet, so the first operand becomes the starting
			// total.
			int operation = -1;
			int total = 0;
			for (int i = 0; i < parts.Length; i++)
			{
				// char.IsDigit also accepts non-ASCII digits; int.TryParse may reject those, and
				// groups too long for an int also fail there.
				if (parts[i].ToCharArray().Any(charValue => !char.IsDigit(charValue)))
				{
					return false;
				}

				int partValue;
				if (!int.TryParse(parts[i], out partValue))
				{
					return false;
				}

				int operand = partValue;
				if (i < parts.Length - 1)
				{
					// Dropping the last digit, for example group 57 gives operand 5 and the next
					// operation 7.
					operand /= 10;
				}

				if (operation == -1)
				{
					total = operand;
				}
				else
				{
					switch (operation)
					{
						case 0:
							total += operand;
							break;
						case 1:
							total -= operand;
							break;
						case 2:
							total *= operand;
							break;
						case 3:
							// Division by a zero operand rejects the key instead of throwing.
							if (operand == 0)
							{
								return false;
							}
							total /= operand;
							break;
						default:
							total = 0;
							break;
					}
				}

				// Also computed for the last group, but the loop ends before it is used.
				operation = partValue % 10;
			}

			return total == 8 || total == 9 || total == 3198 || total == 6384;
		}


		/// <summary>
		/// Registers the computer with the server and turns the answer into a result. Static
		/// properties, settings and cache change only when the key activated or saveOnFailure is
		/// true; otherwise callers see the result alone.
		/// </summary>
		private static async Task<LicenseVerificationResult> VerifyLicenseKeyAsync(string computerId, string licenseKey, bool saveOnFailure,
			bool forceAllowOfflineActivation)
		{
			var result = new LicenseVerificationResult();

			ComputerRegisterResponse licenseKeyVerification = await LicenseServerClient.RegisterComputer(computerId, licenseKey,
				UnixTimeExtensions.ToUnixSeconds(AppCore.ShellApplication.GetAppManager().GetVersionTime()), LoginEmail);

			result.IsConnectionError = licenseKeyVerification.IsConnectivityError;
			result.StatusCode = licenseKeyVerification.StatusCode;

			if (licenseKeyVerification.IsConnectivityError)
			{
				Log.WarnCodeData("5UMXN", string.Format("{0}, {1}, {2}", licenseKeyVerification.IsConnectivityError, AppCore.ShellApplication.GetActivationManager().IsOfflineActivationAllowed(), forceAllowOfflineActivation));

				// Offline activation leaves Validated false, so the validated flag still reports
				// that the server never confirmed the key.
				if (AppCore.ShellApplication.GetActivationManager().IsOfflineActivationAllowed() | forceAllowOfflineActivation)
				{
					result.Activated = true;
				}
			}
			else if (!HttpExtensions.IsSuccessStatus(licenseKeyVerification.StatusCode))
			{
				Log.ErrorCodeData("LM2KC", string.Format("{0}", licenseKeyVerification.StatusCode));
				// A reachable server that answers with a non-success status is treated as both
				// validated and activated.
				result.Validated = true;
				result.Activated = true;
			}
			else
			{
				// Limits are copied only when positive; otherwise the result keeps 0 or null.
				int? maxComputers = licenseKeyVerification.MaxComputers;
				if (maxComputers.GetValueOrDefault() > 0 & maxComputers != null)
				{
					result.MaxComputers = maxComputers.Value;
				}

				int? maxUsers = licenseKeyVerification.MaxUsers;
				if (maxUsers.GetValueOrDefault() > 0 & maxUsers != null)
				{
					result.MaxUsers = maxUsers.Value;
				}

				int? licenseKeyType = licenseKeyVerification.LicenseFlags;
				if (licenseKeyType != null)
				{
					result.IsSubscription = (licenseKeyType.Value & 4) != 0;
				}

				long? maxVersionTime = licenseKeyVerification.MaxVersionTime;
				if (maxVersionTime.GetValueOrDefault() > 0L & maxVersionTime != null)
				{
					result.MaxVersionTime = UnixTimeExtensions.FromUnixSeconds(maxVersionTime.Value);
				}

				if (licenseKeyVerification.Registered)
				{
					Log.InfoCode("4W8MK");
					result.Activated = true;
					result.Validated = true;
				}
				else
				{
					Log.InfoCodeString("THN6Q", string.Format("{0},{1},{2},{3}", new object[]
					{
						licenseKeyVerification.ValidationErrorCode,
						licenseKeyVerification.MaxUsers,
						licenseKeyVerification.MaxComputers,
						licenseKeyVerification.MaxVersionTime
					}));

					// Known server error codes map to activation states; any other code becomes
					// Unknown and its text is kept for display.
					switch (licenseKeyVerification.ValidationErrorCode)
					{
						case "license_key_not_found":
							result.Issue = ActivationState.LicenseKeyNotFound;
							break;

						case "license_login_required":
							Log.InfoCodeString("49IA4", string.Format("{0}", IsLoggedIn));
							result.Issue = ActivationState.LoginRequired;
							break;

						case "version_time_expired":
							result.Issue = ActivationState.VersionTimeExpired;
							break;

						case "license_computer_limit_reached":
							result.Issue = ActivationState.ComputerLimitReached;
							break;

						default:
							// Unknown issue code
							result.Issue = ActivationState.Unknown;
							result.UnknownIssueCode = licenseKeyVerification.ValidationErrorCode;
							break;
					}
				}
			}

			Log.InfoCodeString("H8ECL", string.Format("{0}", result));

			// With saveOnFailure false a failed verification leaves the earlier activation
			// untouched, which is why ActivateWithProductKey can pass it through from the caller.
			if (result.Activated | saveOnFailure)
			{
				IsValidated = result.Validated;
				IsActivated = result.Activated;
				ActivationIssue = result.Issue;
				UnknownIssueCode = result.UnknownIssueCode;
				MaxVersionTime = result.MaxVersionTime;
				MaxComputers = result.MaxComputers;
				MaxUsers = result.MaxUsers;
				IsSubscriptionLicenseKey = result.IsSubscription;

				// Store computer id and license key
				if (result.Activated || BriroTix.Settings.Instance.Activation.LicenseKey != null ||
					(result.Issue != null && result.Issue != ActivationState.Unknown && result.Issue != ActivationState.LicenseKeyNotFound))
				{
					BriroTix.Settings.Instance.Activation.ComputerIdV2 = computerId;
					BriroTix.Settings.Instance.Activation.LicenseKey = licenseKey;
					IsLicenseKeyStored = true;
				}
				else
				{
					IsLicenseKeyStored = false;
				}

				// Only a confirmed registration restarts the three-day check window; offline or
				// server-error activations do not.
				if (licenseKeyVerification.Registered)
				{
					BriroTix.Cache.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(
						CultureInfo.InvariantCulture);
				}

				// Store state to cache
				BriroTix.Cache.Values.Activation.Validated = IsValidated;
				BriroTix.Cache.Values.Activation.LicenseKeyIssue = fdb.edo.wd1(ActivationIssue);
				BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = UnknownIssueCode;
				BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = MaxVersionTime;
				BriroTix.Cache.Values.Activation.LicenseKeyMaxComputers = MaxComputers;
				BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers = MaxUsers;

				// Trial mode is switched off whenever the activation manager reports IsPreviewing
				// after the commit.
				if (AppCore.ShellApplication.GetActivationManager().IsPreviewing())
				{
					TrialModeManager.SetTrialMode(false);
				}
			}

			return result;
		}


		/// <summary>
		/// Runs after a machine change. LoginEmail is cleared first, so the new registration is
		/// sent without an email. The confirm action verifies again and may chain into an email
		/// login; the decline action clears key and machine id. IsActivated is only set after the
		/// awaited dialog call completes.
		/// </summary>
		private static async Task ReregisterComputerAsync(string computerId)
		{
			bool activated = false;
			LoginEmail = null;

			await WindowExtensions.ShowWindowAsync(ConfirmDialog.CreateDifferentComputerDialog(async (ConfirmDialog dialog) =>
			{
				Log.InfoCode("ZEPWC");

				LicenseVerificationResult responseStruct = await VerifyLicenseKeyAsync(computerId, BriroTix.Settings.Instance.Activation.LicenseKey, true, false);

				Log.InfoCodeString("8EY0A", string.Format("{0}", responseStruct));

				bool reactivated = responseStruct.Activated;
				if (!reactivated && responseStruct.Issue == ActivationState.LoginRequired)
				{
					ConfirmDialog loginDialog = ConfirmDialog.CreateLoginNeededDialog();
					loginDialog.SetYesAction(async (ConfirmDialog sender) =>
					{
						loginDialog.Hide();
						await ActivateByEmailAsync(BriroTix.Settings.Instance.Activation.LicenseKey, null, null, false);
						// Captured variable updated from the nested login dialog and read below
						// once that dialog's await completes.
						reactivated = AppCore.ShellApplication.GetActivationManager().IsPreviewing();
					});

					dialog.Hide();
					await WindowExtensions.ShowWindowAsync(loginDialog);
				}

				if (reactivated)
				{
					AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(true, true, false);
					activated = true;
					dialog.Close();
					return;
				}

				AppCore.ShellApplication.GetNotifier().ShowNotification(NotificationType.Error, Tx.T("Activation failed"),
					Tx.T("_NOTIFICATION_LICENSE_FAILED_TO_REREGISTER_DIFFERENT_COMPUTER_") + " " + fdb.edo.GdE(responseStruct),
					TimeSpan.FromSeconds(10), "", null, null, false);
				// When the activation manager reports an issue the dialog closes and activation or
				// settings open; otherwise the dialog is shown again so the user can retry.
				if (AppCore.ShellApplication.GetActivationManager().GetActivationIssue() != null)
				{
					dialog.Close();
					AppCore.ShellApplication.GetAppInstance().ActivateOrShowSettings();
					return;
				}

				if (!dialog.IsVisible)
					dialog.Show();
			}, (ConfirmDialog dialog) =>
			{
				Log.InfoCode("CXFME");
				AppCore.ShellApplication.GetNotifier().ShowNotification(NotificationType.Warning, Tx.T("BriroTix is not activated"),
					Tx.T("_CHOOSED_NOT_TO_REGISTER__AS_RESULT_NOT_ACTIVATED_"), TimeSpan.FromSeconds(10), "", null, null, false);
				BriroTix.Settings.Instance.Activation.ComputerIdV2 = null;
				BriroTix.Settings.Instance.Activation.LicenseKey = null;
				IsLicenseKeyStored = false;
				activated = false;
				AppCore.ShellApplication.GetAppInstance().ShowActivationNotification(false, false, false);
				dialog.Close();
			}));

			IsActivated = activated;
			Log.InfoCodeBool("PS0IW", activated);
		}


		/// <summary>
		/// Queries the registration state of a computer id. When a not-registered handler is given,
		/// the handler owns the outcome and the validated flag is left unwritten; otherwise the
		/// issue and validated flag are stored here.
		/// </summary>
		private static async Task<RegistrationCheckResult> CheckComputerRegistrationAsync(string computerId,
			Func<ActivationState, string, Task> handleNotRegistered = null)
		{
			ComputerStateResponse registrationResponse = await LicenseServerClient.GetComputerState(
				computerId,
				UnixTimeExtensions.ToUnixSeconds(AppCore.ShellApplication.GetAppManager().GetVersionTime()));
			Log.InfoCodeString("KG87R", string.Format("{0},{1}", computerId, registrationResponse));

			bool validated = false;

			// An unreachable server leaves validated false but sets ConnectionError, which
			// InitializeAsync treats as activated.
			if (registrationResponse.IsConnectivityError)
			{
				Log.WarnCode("N71EV");
			}
			else if (!HttpExtensions.IsSuccessStatus(registrationResponse.StatusCode))
			{
				string errorText = registrationResponse.Error == null ? null : Helpers.JsonExtensions.ToJson(registrationResponse.Error);
				Log.ErrorCodeData("3Q6VX", string.Format("{0}, {1}", registrationResponse.StatusCode, errorText));
				// Non-success statuses from a reachable server count as validated, matching
				// VerifyLicenseKeyAsync.
				validated = true;
			}
			else
			{
				Log.InfoCode("50430");

				long? maxVersionTime = registrationResponse.MaxVersionTime;
				// Unlike the other paths, any non-null value is applied here, including zero.
				if (maxVersionTime != null)
				{
					MaxVersionTime = BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = UnixTimeExtensions.FromUnixSeconds(maxVersionTime.Value);
				}

				int? licenseKeyType = registrationResponse.LicenseFlags;
				if (licenseKeyType != null)
				{
					IsSubscriptionLicenseKey = (licenseKeyType.Value & 4) != 0;
				}

				if (registrationResponse.Registered)
				{
					validated = true;
				}
				else
				{
					Log.InfoCodeString("ZR6X8", registrationResponse.ValidationErrorCode);

					ActivationState activationIssue;
					string issueName = null;
					switch (registrationResponse.ValidationErrorCode)
					{
						// A not-registered answer without an error code means this computer is
						// simply not registered for the key.
						case null:
							activationIssue = ActivationState.ComputerNotRegistered;
							break;

						case "version_time_expired":
							activationIssue = ActivationState.VersionTimeExpired;
							break;

						default:
							activationIssue = ActivationState.Unknown;
							issueName = registrationResponse.ValidationErrorCode;
							break;
					}

					if (handleNotRegistered != null)
					{
						await handleNotRegistered(activationIssue, issueName);
						var handledResult = new RegistrationCheckResult();
						// After the handler runs, Validated reflects the activation manager's
						// IsPreviewing and ConnectionError stays false.
						handledResult.Validated = AppCore.ShellApplication.GetActivationManager().IsPreviewing();
						return handledResult;
					}

					ActivationIssue = activationIssue;
					BriroTix.Cache.Values.Activation.LicenseKeyIssue = fdb.edo.wd1(activationIssue);
					BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = issueName;
					UnknownIssueCode = issueName;
				}
			}

			Log.InfoCodeString("FT13B", string.Format("{0}", validated));
			IsValidated = validated;
			BriroTix.Cache.Values.Activation.Validated = validated;

			var result = new RegistrationCheckResult();
			result.Validated = validated;
			result.ConnectionError = registrationResponse.IsConnectivityError;
			return result;
		}


		/// <summary>
		/// A check is due when the stored time is missing, unparseable, or at least three whole
		/// days old. Every true answer writes the current time first, so the next check is due
		/// three days later whatever the server says.
		/// </summary>
		private static bool IsRegistrationCheckDue()
		{
			Log.InfoCodeString("RBVAN", BriroTix.Cache.Values.Activation.ActivationLastCheckTime ?? "");
			if (BriroTix.Cache.Values.Activation.ActivationLastCheckTime == null)
			{
				BriroTix.Cache.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
				return true;
			}

			DateTime lastCheckTime;
			if (!DateTime.TryParse(BriroTix.Cache.Values.Activation.ActivationLastCheckTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out lastCheckTime))
			{
				Log.ErrorCode("NY21O");
				BriroTix.Cache.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
				return true;
			}

			// The cast truncates: 2.9 days gives 2 and no check, 3.1 gives 3 and a check. A clock
			// set back gives a negative count and no check.
			int daysSinceLastCheck = (int)(DateTime.Now - lastCheckTime).TotalDays;
			Log.InfoCodeInt("AGD2O", daysSinceLastCheck);
			if (daysSinceLastCheck >= 3)
			{
				Log.InfoCodeInt("ENL4R", daysSinceLastCheck);
				BriroTix.Cache.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
				return true;
			}

			return false;
		}

		#endregion
	}
}
