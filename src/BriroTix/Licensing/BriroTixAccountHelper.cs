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
using q4Or;
using syp;
using Unclassified.TxLib;
using Logging;

namespace BriroTix.Licensing
{
	public class BriroTixAccountHelper
	{
		private static readonly AppLogger Log = new AppLogger("ETJ8F");

		private static bool isActivated;

		private static A4nJ.k4nL emailActivationWindow;

		#region State Properties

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

		public static bool IsLicenseKeyStored { get; set; }

		public static bool IsValidated { get; private set; }

		public static D4OB? ActivationIssue { get; private set; }

		public static string UnknownIssueCode { get; private set; }

		public static DateTime? MaxVersionTime { get; private set; } = BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime;

		public static int MaxComputers { get; private set; } = BriroTix.Cache.Values.Activation.LicenseKeyMaxComputers.GetValueOrDefault();

		public static int MaxUsers { get; private set; } = BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers.GetValueOrDefault();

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


		public class InitializationResult
		{
			public bool ActivationRequired { get; set; }

			public string Message { get; set; }

			public bool ComputerChanged { get; set; }
		}


		public class LicenseVerificationResult
		{
			public bool Activated { get; set; }

			public bool IsSubscription { get; set; }

			public D4OB? Issue { get; set; }

			public string UnknownIssueCode { get; set; }

			public bool Validated { get; set; }

			public int MaxComputers { get; set; }

			public int MaxUsers { get; set; }

			public DateTime? MaxVersionTime { get; set; }

			public bool IsConnectionError { get; set; }

			public HttpStatusCode StatusCode { get; set; }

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


		private class RegistrationCheckResult
		{
			public bool Validated { get; set; }

			public bool ConnectionError { get; set; }

			public override string ToString()
			{
				return string.Format("{0},{1}", this.Validated, this.ConnectionError);
			}
		}


		public static async Task<InitializationResult> InitializeAsync()
		{
			var result = new InitializationResult();

			// Check if the license key is correct
			bool licenseKeyValid = IsProductKeyFormatValid(BriroTix.Settings.mqb().Activation.LicenseKey);
			Log.InfoCodeString("IHLZJ", string.Format("{0}", licenseKeyValid));

			if (!licenseKeyValid)
				return result;

			IsLicenseKeyStored = true;

			// Check if current version supports the license
			if (BriroTix.Cache.Values.Activation.LicenseKeyIssue == BriroTix.Cache.rYy.LicenseKeyIssueType.VersionTimeExpired)
			{
				DateTime now = S3.YA.i4P().Y491();
				DateTime? licenseVersionTime = MaxVersionTime;
				if (licenseVersionTime.HasValue && now <= licenseVersionTime.GetValueOrDefault())
				{
					Log.InfoCode("RTG9G");
					BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
					BriroTix.Cache.Values.Activation.Validated = true;
				}
			}

			if (BriroTix.Cache.Values.Activation.LicenseKeyIssue != BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined)
			{
				Log.InfoCodeString("GBEOJ", string.Format("{0}", BriroTix.Cache.Values.Activation.LicenseKeyIssue));
				ActivationIssue = fdb.edo.Hds(BriroTix.Cache.Values.Activation.LicenseKeyIssue);
				UnknownIssueCode = BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode;
				return result;
			}

			string computerId = f4nl.i4nq.E4n2();
			Log.InfoCodeString("P1QS2", computerId);

			// No stored computer id: first run, activate the license now
			if (BriroTix.Settings.mqb().Activation.ComputerIdV2 == null)
			{
				Log.InfoCode("1HXPM");

				await VerifyLicenseKeyAsync(computerId, BriroTix.Settings.mqb().Activation.LicenseKey, true, true);

				if (!S3.YA.v4G().h49e())
				{
					Log.InfoCode("DXXRS");
					result.ActivationRequired = true;
				}
			}
			else if (BriroTix.Settings.mqb().Activation.ComputerIdV2 == computerId)
			{
				Log.InfoCode("HG41B");

				// Make sure the license version time did not expire during offline usage
				DateTime? licenseKeyMaxVersionTime = S3.YA.v4G().G49l();
				if (licenseKeyMaxVersionTime != null)
				{
					DateTime now = S3.YA.i4P().Y491();
					licenseKeyMaxVersionTime = S3.YA.v4G().G49l();
					if (licenseKeyMaxVersionTime.HasValue && now > licenseKeyMaxVersionTime.GetValueOrDefault())
					{
						Log.InfoCodeString("8CPO2", string.Format("{0},{1}", S3.YA.i4P().Y491(), S3.YA.v4G().G49l()));
						ActivationIssue = D4OB.VersionTimeExpired;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = fdb.edo.wd1(ActivationIssue);
						result.ActivationRequired = true;
						return result;
					}
				}

				if (IsRegistrationCheckDue())
				{
					Log.InfoCode("BA086");

					var responseStruct = await CheckComputerRegistrationAsync(computerId, async (licenseKeyIssue, unknownIssueCode) =>
					{
						Log.InfoCodeString("NPPZX", string.Format("{0},{1}", licenseKeyIssue, unknownIssueCode));
						await VerifyLicenseKeyAsync(computerId, BriroTix.Settings.mqb().Activation.LicenseKey, true, false);
					});

					Log.InfoCodeString("3WYFM", string.Format("{0}", responseStruct));
					if (responseStruct.ConnectionError)
					{
						S3.YA.K45().TWG(Tx.T("Could not validate the activation key with the server"), null, null, default(TimeSpan?));
					}

					IsActivated = responseStruct.Validated || responseStruct.ConnectionError;
					if (!S3.YA.v4G().h49e())
						result.ActivationRequired = true;
				}
				else
				{
					Log.InfoCode("0V95L");
					IsActivated = true;
					IsValidated = BriroTix.Cache.Values.Activation.Validated;
				}
			}
			else
			{
				// The stored computer id belongs to another computer
				Log.InfoCode("MRO1X");

				IsValidated = BriroTix.Cache.Values.Activation.Validated;
				result.ComputerChanged = true;
				_ = ReregisterComputerAsync(computerId);
			}

			return result;
		}


		public static async Task CheckRegistrationAsync()
		{
			Log.InfoCode("GRW6A");

			await CheckComputerRegistrationAsync(BriroTix.Settings.mqb().Activation.ComputerIdV2, (licenseKeyIssue, unknownIssueCode) =>
			{
				Log.InfoCodeString("1OGOL", string.Format("{0},{1}", licenseKeyIssue, unknownIssueCode));
				IsActivated = false;
				ActivationIssue = licenseKeyIssue;
				BriroTix.Cache.Values.Activation.LicenseKeyIssue = fdb.edo.wd1(licenseKeyIssue);
				UnknownIssueCode = BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = unknownIssueCode;
				return Task.CompletedTask;
			});
		}


		public static async Task<bool> RefreshActivationAsync()
		{
			Log.InfoCodeString("UDDRE", string.Format("{0}", S3.YA.v4G().h49e()));

			bool isActivated = S3.YA.v4G().h49e();
			D4OB? activationIssue = ActivationIssue;

			await VerifyLicenseKeyAsync(
				BriroTix.Settings.mqb().Activation.ComputerIdV2, BriroTix.Settings.mqb().Activation.LicenseKey,
				true, false);

			bool dataChanged;
			if (isActivated == S3.YA.v4G().h49e())
			{
				D4OB? currentIssue = ActivationIssue;
				dataChanged = !(activationIssue.GetValueOrDefault() == currentIssue.GetValueOrDefault() &
					(activationIssue != null) == (currentIssue != null));
			}
			else
			{
				dataChanged = true;
			}

			Log.InfoCodeString("OBGBU", string.Format("{0},{1}", isActivated, S3.YA.v4G().h49e()));

			if (isActivated != S3.YA.v4G().h49e())
			{
				S3.YA.J4W().VV(true, false, false);
			}

			return dataChanged;
		}


		#region License Key activation

		public static void ActivateWithProductKey(string productKey, bool saveOnFailure, Action callback, Action<D4OB?> errorCallback)
		{
			// Validate the license key format
			bool validProductKey = IsProductKeyFormatValid(productKey);
			Log.InfoCodeString("2HX39", string.Format("{0}", validProductKey));
			if (!validProductKey)
			{
				S3.YA.K45().vW0(Tx.T("Invalid product key provided"), null, null, default(TimeSpan?), false);
				errorCallback?.Invoke(D4OB.InvalidProductKey);
				return;
			}

			string computerId = f4nl.i4nq.E4n2();

			var awaiter = VerifyLicenseKeyAsync(computerId, productKey, saveOnFailure, false).GetAwaiter();

			awaiter.OnCompleted(() =>
			{
				LicenseVerificationResult verificationResult = awaiter.GetResult();
				Log.InfoCodeString("YY18P", string.Format("{0}", verificationResult));

				if (verificationResult.Activated)
				{
					S3.YA.J4W().VV(true, true, false);
					callback?.Invoke();
					return;
				}

				NotificationType notificationType = verificationResult.Issue == D4OB.LoginRequired
					? NotificationType.Warning
					: NotificationType.Error;
				S3.YA.K45().NWx(notificationType, Tx.T("Activation failed"), fdb.edo.GdE(verificationResult),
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
			T4bu.Y4br sessionResponse = await d4bP.C4b7.H4bo();
			Log.InfoCodeString("NU5RJ", string.Format("{0}", sessionResponse));
			onBrowserLoginOpen?.Invoke();
			if (!R8e.F8K.m8O(sessionResponse) || Odz.Kdk.D84(sessionResponse.x4bw))
			{
				Log.ErrorCodeData("VC325", string.Format("{0},{1},{2}", sessionResponse.c4oQ,
					sessionResponse.C4oz, sessionResponse.x4bw));

				S3.YA.K45().vW0("Failed to initialize email verification request", null, null, default(TimeSpan?), false);
				return;
			}

			string stateSessionId = sessionResponse.x4bw;

			emailActivationWindow = new A4nJ.k4nL();
			if (ownerWindow?.IsVisible ?? false)
				emailActivationWindow.Owner = ownerWindow;

			string computerId = f4nl.i4nq.E4n2();
			DateTime sessionCreationTime = S3.YA.i4P().Y491();

			var url = new StringBuilder(string.Format("{0}?state={1}&computer_id={2}&ver_time={3}",
				"https://activation.example/license-email-activation", stateSessionId, computerId, Mdx.NdP.kdG(sessionCreationTime)));
			if (licenseKey != null)
			{
				url.Append("&key=" + licenseKey);
			}

			Process.Start(url.ToString());

			S3.YA.K45().jWD(Tx.T("_NOTIFICATION_LICENSE_LOGIN_ON_BROWSER_"), "BriroTix", null, null, TimeSpan.FromSeconds(15));

			int loginWaitCount = 0;
			S4bk.Q4bj licenseResponse = null;
			Thread pollingThread = new Thread(delegate ()
			{
				while (!emailActivationWindow.a4nm())
				{
					try
					{
						Thread.Sleep(1000);

						licenseResponse = d4bP.C4b7.A4bb(stateSessionId).Result;

						if (licenseResponse.C4oz)
						{
							if (++loginWaitCount < 10)
								continue;

							break;
						}

						if (!R8e.F8K.m8O(licenseResponse))
						{
							Log.WarnCodeData("QJ36W", string.Format("{0}", licenseResponse));
							break;
						}

						loginWaitCount = 0;
						if (licenseResponse.E4t4 != null)
						{
							Log.InfoCode("LO05N");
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

			emailActivationWindow.Closed += async delegate (object sender, EventArgs args)
			{
				if (pollingThread.IsAlive)
				{
					pollingThread.Abort();
				}

				await d4bP.C4b7.K4bt(stateSessionId);
			};
			emailActivationWindow.Show();

			while (pollingThread.IsAlive)
			{
				await Task.Delay(25);
			}
			Log.InfoCodeString("0XCW0", string.Format("{0}", licenseResponse));

			if (emailActivationWindow.a4nm())
			{
				Log.InfoCode("SK29A");
				S3.YA.K45().jWD(Tx.T("Activation by email canceled"), "BriroTix", null, null, default(TimeSpan?));
			}
			else if (licenseResponse?.c4oQ == HttpStatusCode.NotFound)
			{
				Log.InfoCode("3U8RY");
				S3.YA.K45().TWG(Tx.T("The email verification session was expired"), null, null, default(TimeSpan?));
			}
			else if (licenseResponse?.E4t4 == null || !R8e.F8K.m8O(licenseResponse))
			{
				Log.WarnCodeData("BLWXH", string.Format("{0}", licenseResponse));
				S3.YA.K45().vW0(Tx.T("There was an unknown error while verifying your email for the license"), null, null, default(TimeSpan?), false);
			}
			else if (licenseResponse.C4oz)
			{
				Log.WarnCode("SLDNZ");
				S3.YA.K45().vW0(Tx.T("_NOTIFICATION_LOGIN_FAILED_CONNECTIVITY_ERROR_"), null, null, default(TimeSpan?), false);
			}
			else
			{
				Log.InfoCode("QDGTT");

				long? maxVersionTime = licenseResponse.C4ta;
				if (maxVersionTime.GetValueOrDefault() > 0L & maxVersionTime != null)
				{
					MaxVersionTime = Mdx.NdP.yd0(maxVersionTime.Value);
					BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = MaxVersionTime;
				}

				int? maxUsers = licenseResponse.P4tp;
				if (maxUsers.GetValueOrDefault() > 0 & maxUsers != null)
				{
					MaxUsers = maxUsers.Value;
					BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers = MaxUsers;
				}

				if (licenseResponse.I4t3 != null)
				{
					BriroTix.Settings.mqb().Activation.LicenseKey = licenseResponse.I4t3;
				}

				int? licenseKeyType = licenseResponse.l4tq;
				if (licenseKeyType != null)
				{
					IsSubscriptionLicenseKey = (licenseKeyType.Value & 4) != 0;
				}

				string emailActivationResult = licenseResponse.E4t4;
				switch (emailActivationResult)
				{
					case "LOGIN_FAILED":
						Log.WarnCodeData("RMQYI", licenseResponse.c4tY ?? "");
						S3.YA.K45().vW0(string.Format(
							Tx.T("The email verification was unsuccessful _"),
							licenseResponse.c4tY), null, null, default(TimeSpan?), false);
						break;

					case "NO_LOGIN_SUPPORT":
						Log.InfoCode("UP5VR");
						S3.YA.K45().vW0(Tx.T("_NOTIFICATION_LICENSE_NO_LOGIN_SUPPORT_"), null, null, default(TimeSpan?), false);
						break;

					case "USER_LIMIT_REACHED":
						Log.InfoCodeString("2GX1G", string.Format("{0}", MaxUsers));
						S3.YA.K45().vW0(string.Format(Tx.T("_NOTIFICATION_LICENSE_USER_LIMIT_REACHED_"), MaxUsers), null, null, default(TimeSpan?), false);
						IsActivated = false;
						ActivationIssue = D4OB.UserLimitReached;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.UserLimitReached;
						BriroTix.Settings.mqb().Activation.ComputerIdV2 = computerId;
						IsLicenseKeyStored = true;
						break;

					case "VERSION_EXPIRED":
						Log.InfoCodeString("Q35GQ", string.Format("{0}", MaxVersionTime));
						S3.YA.K45().vW0(string.Format(Tx.T("_NOTIFICATION_LICENSE_VERSION_NOT_SUPPORTED_"), MaxVersionTime), null, null, default(TimeSpan?), false);
						LoginEmail = licenseResponse.p4tR;
						IsActivated = false;
						ActivationIssue = D4OB.VersionTimeExpired;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.VersionTimeExpired;
						BriroTix.Settings.mqb().Activation.ComputerIdV2 = computerId;
						IsLicenseKeyStored = true;
						break;

					case "LICENSE_NOT_FOUND":
						Log.InfoCode("9JKTF");
						S3.YA.K45().vW0(Tx.T("_NOTIFICATION_INVALID_LICENSE_KEY_PIRATED_"), null, null, default(TimeSpan?), false);
						break;

					case "USER_NOT_FOUND":
						Log.InfoCode("L6Z8N");
						S3.YA.K45().vW0(string.Format(Tx.T("_NOTIFICATION_LICENSE_USER_NOT_FOUND_"), licenseResponse.p4tR), null, null, default(TimeSpan?), false);
						break;

					case "LOGIN_CANCELLED":
						Log.InfoCodeString("0OCH5", licenseResponse.c4tY ?? "");
						S3.YA.K45().jWD("The login was cancelled on the browser", "BriroTix", null, null, default(TimeSpan?));
						break;

					case "FATAL_ERROR":
						Log.ErrorCode("7377Z");
						S3.YA.K45().vW0(Tx.T("_NOTIFICATION_LOGIN_FAILED_UNEXPECTED_ERROR_"), null, null, default(TimeSpan?), false);
						break;

					case "ACTIVATION_SUCCESS":
						bool wasActivated = S3.YA.v4G().h49e();
						IsActivated = true;
						LoginEmail = licenseResponse.p4tR;
						IsValidated = BriroTix.Cache.Values.Activation.Validated = true;
						A4nc.K4nO.z4n5(false);

						// Reset issue
						ActivationIssue = null;
						BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
						BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = null;
						UnknownIssueCode = null;

						BriroTix.Settings.mqb().Activation.ComputerIdV2 = computerId;
						BriroTix.Cache.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(
							CultureInfo.InvariantCulture);

						S3.YA.K45().OWo(Tx.T("Email verification successful_"), "BriroTix", null, null, default(TimeSpan?));

						if (!wasActivated & notifyActivationState)
						{
							S3.YA.J4W().VV(true, false, false);
						}
						break;

					default:
						Log.WarnCode("99PW5");
						string reason = licenseResponse.p4tx ?? "Unknown";
						if (licenseResponse.c4tY != null)
						{
							reason = reason + " (" + licenseResponse.c4tY + ")";
						}
						S3.YA.K45().vW0(string.Format(Tx.T("Activation failed_ Reason_"), reason), null, null, default(TimeSpan?), false);
						break;
				}
			}

			if (emailActivationWindow.IsVisible)
			{
				emailActivationWindow.Close();
			}

			emailActivationWindow = null;
		}


		public static void ResetActivation()
		{
			Log.InfoCode("M9NUV");
			BriroTix.Settings.mqb().Activation.LicenseKey = null;
			BriroTix.Settings.mqb().Activation.ComputerIdV2 = null;
			BriroTix.Cache.Values.Activation.LicenseKeyIssue = BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
			BriroTix.Cache.Values.Activation.LicenseKeyUnknownIssueCode = null;
			BriroTix.Cache.Values.Activation.LicenseKeyMaxComputers = null;
			BriroTix.Cache.Values.Activation.LicenseKeyMaxUsers = null;
			BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = null;
			IsLicenseKeyStored = false;
			S3.YA.v4G().h41j(false);
			IsActivated = false;
			ActivationIssue = null;
			UnknownIssueCode = null;
			MaxComputers = 0;
			MaxUsers = 0;
			MaxVersionTime = null;
			LoginEmail = null;
			IsSubscriptionLicenseKey = false;
			A4nc.K4nO.z4n5(false);

			if (!BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate.HasValue)
			{
				return;
			}

			bool trialWasActive = S3.YA.v4G().h49K();
			A4nc.K4nO.b4nn();
			if (trialWasActive != S3.YA.v4G().h49K())
			{
				S3.YA.J4W().VV(true, true, false);
			}
		}


		public static async Task DeactivateAsync()
		{
			// Deactivate license key
			Log.InfoCode("UL7XE");
			d4oB.f4ov response = await d4bP.C4b7.K4bG(BriroTix.Settings.mqb().Activation.ComputerIdV2,
				BriroTix.Settings.mqb().Activation.LicenseKey);

			if (response.C4oz)
			{
				Log.WarnCode("5ZDGT");
				S3.YA.K45().TWG(Tx.T("_DEACTIVATED_LOCALLY_INTERNET_ISSUE_"), null, null, default(TimeSpan?));
			}
			else if (!R8e.F8K.B8Y(response.c4oQ))
			{
				Log.WarnCode("08GKE");
				S3.YA.K45().TWG(string.Format(Tx.T("_DEACTIVATION_LOCALLY_SERVER_ERROR_"), response.h4oh?.Message), null, null, default(TimeSpan?));
			}

			ResetActivation();
			S3.YA.J4W().VV(true, true, false);
		}


		public static async Task ApplyProductKeyAsync(string productKey, Action onSuccess, Action<string> onFailure)
		{
			string computerId = f4nl.i4nq.E4n2();
			Log.InfoCodeString("JZUD2", computerId);

			void ApplyValidatedProductKey()
			{
				BriroTix.Settings.mqb().Activation.ComputerIdV2 = computerId;
				BriroTix.Settings.mqb().Activation.LicenseKey = productKey;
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
				d4oB.f4ov response = await d4bP.C4b7.W4bD(computerId, productKey);
				if (response.C4oz)
				{
					Log.InfoCode("LC6V5");
					S3.YA.K45().NWx(NotificationType.Warning, Tx.T("Issue"), Tx.T("_COULD_NOT_VALIDATE_KEY_TEXT_"), default(TimeSpan?), "", null, null, false);
					ApplyValidatedProductKey();
				}
				else if (R8e.F8K.l8R(response))
				{
					Log.InfoCode("DRHPY");
					ApplyValidatedProductKey();
				}
				else if (R8e.F8K.S8n(response))
				{
					Log.ErrorCodeData("FIKVK", string.Format("{0}", response));
					ApplyValidatedProductKey();
				}
				else
				{
					Log.InfoCode("PKTKJ");
					onFailure?.Invoke(response.h4oh?.X4b2());
				}
			}
			catch (Exception ex)
			{
				Log.ErrorCodeException("44COI", ex);
				onFailure?.Invoke(ex.Message);
			}
		}


		public static bool IsProductKeyFormatValid(string productKey)
		{
			if (string.IsNullOrEmpty(productKey))
			{
				return false;
			}

			string[] parts = productKey.Split(new char[] { '-' });
			if (parts.Length != 12)
			{
				return false;
			}

			int operation = -1;
			int total = 0;
			for (int i = 0; i < parts.Length; i++)
			{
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

				operation = partValue % 10;
			}

			return total == 8 || total == 9 || total == 3198 || total == 6384;
		}


		private static async Task<LicenseVerificationResult> VerifyLicenseKeyAsync(string computerId, string licenseKey, bool saveOnFailure,
			bool forceAllowOfflineActivation)
		{
			var result = new LicenseVerificationResult();

			G4tV.R4tQ licenseKeyVerification = await d4bP.C4b7.d4bx(computerId, licenseKey,
				Mdx.NdP.kdG(S3.YA.i4P().Y491()), LoginEmail);

			result.IsConnectionError = licenseKeyVerification.C4oz;
			result.StatusCode = licenseKeyVerification.c4oQ;

			if (licenseKeyVerification.C4oz)
			{
				Log.WarnCodeData("5UMXN", string.Format("{0}, {1}, {2}", licenseKeyVerification.C4oz, S3.YA.v4G().w49a(), forceAllowOfflineActivation));

				if (S3.YA.v4G().w49a() | forceAllowOfflineActivation)
				{
					result.Activated = true;
				}
			}
			else if (!R8e.F8K.B8Y(licenseKeyVerification.c4oQ))
			{
				Log.ErrorCodeData("LM2KC", string.Format("{0}", licenseKeyVerification.c4oQ));
				result.Validated = true;
				result.Activated = true;
			}
			else
			{
				int? maxComputers = licenseKeyVerification.i4Ee;
				if (maxComputers.GetValueOrDefault() > 0 & maxComputers != null)
				{
					result.MaxComputers = maxComputers.Value;
				}

				int? maxUsers = licenseKeyVerification.C4ET;
				if (maxUsers.GetValueOrDefault() > 0 & maxUsers != null)
				{
					result.MaxUsers = maxUsers.Value;
				}

				int? licenseKeyType = licenseKeyVerification.t4EX;
				if (licenseKeyType != null)
				{
					result.IsSubscription = (licenseKeyType.Value & 4) != 0;
				}

				long? maxVersionTime = licenseKeyVerification.q4EZ;
				if (maxVersionTime.GetValueOrDefault() > 0L & maxVersionTime != null)
				{
					result.MaxVersionTime = Mdx.NdP.yd0(maxVersionTime.Value);
				}

				if (licenseKeyVerification.v4tj)
				{
					Log.InfoCode("4W8MK");
					result.Activated = true;
					result.Validated = true;
				}
				else
				{
					Log.InfoCodeString("THN6Q", string.Format("{0},{1},{2},{3}", new object[]
					{
						licenseKeyVerification.O4Eg,
						licenseKeyVerification.C4ET,
						licenseKeyVerification.i4Ee,
						licenseKeyVerification.q4EZ
					}));

					switch (licenseKeyVerification.O4Eg)
					{
						case "license_key_not_found":
							result.Issue = D4OB.LicenseKeyNotFound;
							break;

						case "license_login_required":
							Log.InfoCodeString("49IA4", string.Format("{0}", IsLoggedIn));
							result.Issue = D4OB.LoginRequired;
							break;

						case "version_time_expired":
							result.Issue = D4OB.VersionTimeExpired;
							break;

						case "license_computer_limit_reached":
							result.Issue = D4OB.ComputerLimitReached;
							break;

						default:
							// Unknown issue code
							result.Issue = D4OB.Unknown;
							result.UnknownIssueCode = licenseKeyVerification.O4Eg;
							break;
					}
				}
			}

			Log.InfoCodeString("H8ECL", string.Format("{0}", result));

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
				if (result.Activated || BriroTix.Settings.mqb().Activation.LicenseKey != null ||
					(result.Issue != null && result.Issue != D4OB.Unknown && result.Issue != D4OB.LicenseKeyNotFound))
				{
					BriroTix.Settings.mqb().Activation.ComputerIdV2 = computerId;
					BriroTix.Settings.mqb().Activation.LicenseKey = licenseKey;
					IsLicenseKeyStored = true;
				}
				else
				{
					IsLicenseKeyStored = false;
				}

				if (licenseKeyVerification.v4tj)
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

				if (S3.YA.v4G().h49e())
				{
					A4nc.K4nO.z4n5(false);
				}
			}

			return result;
		}


		private static async Task ReregisterComputerAsync(string computerId)
		{
			bool activated = false;
			LoginEmail = null;

			await G8W.G8N.B8P(Ry5.VyE(async (Ry5 dialog) =>
			{
				Log.InfoCode("ZEPWC");

				LicenseVerificationResult responseStruct = await VerifyLicenseKeyAsync(computerId, BriroTix.Settings.mqb().Activation.LicenseKey, true, false);

				Log.InfoCodeString("8EY0A", string.Format("{0}", responseStruct));

				bool reactivated = responseStruct.Activated;
				if (!reactivated && responseStruct.Issue == D4OB.LoginRequired)
				{
					Ry5 loginDialog = Ry5.Hys();
					loginDialog.By8(async (Ry5 sender) =>
					{
						loginDialog.Hide();
						await ActivateByEmailAsync(BriroTix.Settings.mqb().Activation.LicenseKey, null, null, false);
						reactivated = S3.YA.v4G().h49e();
					});

					dialog.Hide();
					await G8W.G8N.B8P(loginDialog);
				}

				if (reactivated)
				{
					S3.YA.J4W().VV(true, true, false);
					activated = true;
					dialog.Close();
					return;
				}

				S3.YA.K45().NWx(NotificationType.Error, Tx.T("Activation failed"),
					Tx.T("_NOTIFICATION_LICENSE_FAILED_TO_REREGISTER_DIFFERENT_COMPUTER_") + " " + fdb.edo.GdE(responseStruct),
					TimeSpan.FromSeconds(10), "", null, null, false);
				if (S3.YA.v4G().C41k() != null)
				{
					dialog.Close();
					S3.YA.J4W().Nf();
					return;
				}

				if (!dialog.IsVisible)
					dialog.Show();
			}, (Ry5 dialog) =>
			{
				Log.InfoCode("CXFME");
				S3.YA.K45().NWx(NotificationType.Warning, Tx.T("BriroTix is not activated"),
					Tx.T("_CHOOSED_NOT_TO_REGISTER__AS_RESULT_NOT_ACTIVATED_"), TimeSpan.FromSeconds(10), "", null, null, false);
				BriroTix.Settings.mqb().Activation.ComputerIdV2 = null;
				BriroTix.Settings.mqb().Activation.LicenseKey = null;
				IsLicenseKeyStored = false;
				activated = false;
				S3.YA.J4W().VV(false, false, false);
				dialog.Close();
			}));

			IsActivated = activated;
			Log.InfoCodeBool("PS0IW", activated);
		}


		private static async Task<RegistrationCheckResult> CheckComputerRegistrationAsync(string computerId,
			Func<D4OB, string, Task> handleNotRegistered = null)
		{
			D4t6.O4t9 registrationResponse = await d4bP.C4b7.J4b0(
				computerId,
				Mdx.NdP.kdG(S3.YA.i4P().Y491()));
			Log.InfoCodeString("KG87R", string.Format("{0},{1}", computerId, registrationResponse));

			bool validated = false;

			if (registrationResponse.C4oz)
			{
				Log.WarnCode("N71EV");
			}
			else if (!R8e.F8K.B8Y(registrationResponse.c4oQ))
			{
				string errorText = registrationResponse.h4oh == null ? null : OdU.VdM.zdH(registrationResponse.h4oh);
				Log.ErrorCodeData("3Q6VX", string.Format("{0}, {1}", registrationResponse.c4oQ, errorText));
				validated = true;
			}
			else
			{
				Log.InfoCode("50430");

				long? maxVersionTime = registrationResponse.E4tI;
				if (maxVersionTime != null)
				{
					MaxVersionTime = BriroTix.Cache.Values.Activation.LicenseKeyMaxVersionTime = Mdx.NdP.yd0(maxVersionTime.Value);
				}

				int? licenseKeyType = registrationResponse.p4tF;
				if (licenseKeyType != null)
				{
					IsSubscriptionLicenseKey = (licenseKeyType.Value & 4) != 0;
				}

				if (registrationResponse.y4tL)
				{
					validated = true;
				}
				else
				{
					Log.InfoCodeString("ZR6X8", registrationResponse.r4td);

					D4OB activationIssue;
					string issueName = null;
					switch (registrationResponse.r4td)
					{
						case null:
							activationIssue = D4OB.ComputerNotRegistered;
							break;

						case "version_time_expired":
							activationIssue = D4OB.VersionTimeExpired;
							break;

						default:
							activationIssue = D4OB.Unknown;
							issueName = registrationResponse.r4td;
							break;
					}

					if (handleNotRegistered != null)
					{
						await handleNotRegistered(activationIssue, issueName);
						var handledResult = new RegistrationCheckResult();
						handledResult.Validated = S3.YA.v4G().h49e();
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
			result.ConnectionError = registrationResponse.C4oz;
			return result;
		}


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
