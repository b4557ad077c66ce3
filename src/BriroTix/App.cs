using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using A4OQ;
using a4nQ;
using b4AB;
using D4N6;
using d4sM;
using e4Ow;
using fdb;
using fiz;
using G8W;
using gyc;
using I4Ox;
using J4Ot;
using j89;
using AppLifecycle;
using KiY;
using lih;
using M4DF;
using n4W3;
using Notifications.Wpf;
using nW3;
using O4oq;
using pCz;
using q4DS;
using S4AG;
using SourceChord.FluentWPF;
using syp;
using tuC;
using uaT;
using UiJ;
using Unclassified.TxLib;
using BriroTix.UI.Settings;
using wrq;
using WWC;
using x4Aw;
using yWP;

namespace BriroTix
{
	public partial class App : Application
	{
		private static readonly R4AV Logger = new R4AV("5ZH8X");
		private readonly List<AcrylicWindow> startupWindows = new List<AcrylicWindow>();
		private static readonly DispatcherTimer checkUpdatesDispatcher = new DispatcherTimer();
		private static readonly DispatcherTimer askRateDispatcherTimer = new DispatcherTimer();

		private static ViL exceptionWindow;
		private static bool checkUpdatesScheduledSuspended;
		private static bool askRateTimerSuspended;
		private static bool silentInstallUpdate;
		private static Ry5 adminAccessDialog;
		private Miw licenseLoadingWindow;
		private Thread backgroundThread;
		private SettingsWindow settingsWindow;
		private DW8 settingsWizard;
		private bool proFeatureNoticeShown;
		private Mik suggestProWindow;
		private miT trialExpiredWindow;
		private Stopwatch activationCheckStopwatch;
		private Process adminHelperProcess;
		private bool isStartingAdminHelper;

		public static string AppName { get; } = "BriroTix";

		public static bool IsExiting { get; private set; }

		public static App Instance { get; private set; }

		public static WW7 NotificationManager { get; private set; }

		public static P4A0 AppManager { get; private set; }

		public static d4Ou ActivationManager { get; private set; }

		public static bool? IsNewVersionAvailable { get; set; }

		public static bool IsAdminHelperInstance
		{
			get { return App.AdminHelperClient != null; }
		}

		public static bool IsAdminHelperRunning
		{
			get { return App.AdminHelperServer != null; }
		}

		public static int ProcessId { get; private set; }

		public static bool IsMainThreadRunning { get; private set; }

		public static B4DJ<N4s6> AdminHelperServer { get; private set; }

		public static Y4DW<N4s6> AdminHelperClient { get; private set; }

		private void OnLicenseLoadingWindowClosing(object sender, CancelEventArgs e)
		{
			this.licenseLoadingWindow = null;
		}

		private void OnApplicationStartup(object sender, StartupEventArgs e)
		{
			this.OnStartup(e);
		}

		protected override async void OnStartup(StartupEventArgs e)
		{
			App.Instance = this;
			W4WA.J4WN();
			
			App.ConfigureEnvironment();

			App.NotificationManager = new WW7();
			
			App.Logger.Info("Loading the app manager");
			App.CreateAppManager(e);
			
			App.AppManager.d49r();
			
			// The argument is read only when r49J() is false. The helper flag has to be known
			// before Cache.Load and Settings.Dqx so both load in the helper's mode.
			bool isAdminHelper = !App.AppManager.r49J() && e.Args[0] == "app_admin_helper";
			App.Logger.Info("Loading cached data");
			Cache.SyncMode = isAdminHelper;
			Cache.Load();
			Tx.LoadFromEmbeddedResource("BriroTix.languages.txd");

			App.Logger.Info("Loading the activation manager");
			this.CreateActivationManager();

			App.Logger.Info("Load settings");
			Settings.Dqx(isAdminHelper);
			Settings.yq7();

			if (!isAdminHelper)
			{
				if (!App.ActivationManager.o41w() || (!App.ActivationManager.I49R() && !App.ActivationManager.h49K() && !App.ActivationManager.s49T()))
				{
					this.licenseLoadingWindow = new Miw();
					this.licenseLoadingWindow.Closing += this.OnLicenseLoadingWindowClosing;
					this.licenseLoadingWindow.Show();
				}
			}

			// These checks run before language setup. The app shuts down after calling
			// S49d(false).
			if (App.AppManager.b49L() && App.AppManager.P499() && App.AppManager.p49H() && (!Settings.mqb().General.IsRunAsAdmin))
			{
				App.AppManager.S49d(false);
				App.Instance.Shutdown();
				return;
			}

			App.Logger.Info("Setting the defined language");
			this.SetDefinedLanguage(true);

			if (App.AppManager.r49J())
			{
				if (App.AppManager.x49y())
				{
					if (!App.AppManager.p49H())
					{
						// Startup stops here in both branches. The app only shuts down through the
						// notification's callback.
						App.NotificationManager.NWx(NotificationType.Warning, "BriroTix", "Some other instance of the application is already running (or starting up).", new TimeSpan?(TimeSpan.FromSeconds(10.0)), "", null, delegate()
						{
							Application.Current.Shutdown();
						}, false);
					}
					return;
				}
				// The prompt-free elevated restart happens only when AskForRunAsAdmin is false;
				// otherwise QueueRunAsAdminDialog asks. A failed restart clears IsRunAsAdmin so
				// later starts do not retry.
				if (App.AppManager.b49L() && Settings.mqb().General.IsRunAsAdmin && !App.AppManager.P499() && !Settings.mqb().General.AskForRunAsAdmin && this.RunAsAdmin(null, delegate()
				{
					Settings.mqb().General.IsRunAsAdmin = false;
				}))
				{
					return;
				}
			}
			else
			{
				string text = e.Args[0];
				if (text != null)
				{
					if (text == "app_update_complete")
					{
						App.NotificationManager.OWo(string.Format(Tx.T("_BRIROTIX_UPDATED_NOTIFICATION_"), App.AppManager.g49m()), "BriroTix", null, null, null);
					}
					else if (text == "app_update_failed")
					{
						App.NotificationManager.TWG(Tx.T("_BRIROTIX_UPDATE_FAILED_NOTIFICATION_"), delegate()
						{
							App.AppManager.U49B();
						}, null, new TimeSpan?(TimeSpan.FromSeconds(20.0)));
					}
					else if (text == "app_admin")
					{
						// This loop runs on the startup thread before any await, so the dispatcher
						// is blocked while it polls every 500 ms. After about 20 seconds it gives
						// up and kills this process.
						Stopwatch stopwatch = Stopwatch.StartNew();
						while (App.AppManager.x49y())
						{
							if (stopwatch.Elapsed.Seconds >= 20)
							{
								App.Logger.X43K("Failed to run BriroTix as Admin_ The original process did not exited in a reasonable time", false);
								App.NotificationManager.vW0(Tx.T("Failed to run BriroTix as Admin_ The original process did not exited in a reasonable time"), null, null, null, false);
								Process.GetCurrentProcess().Kill();
								break;
							}
							Thread.Sleep(500);
						}
					}
					else if (text == "app_admin_helper")
					{
						App.Logger.Info("Started as admin helper instance, Creating Admin client");
						App.AdminHelperClient = new Y4DW<N4s6>("WINTOP_ADMINHELPER", new Action<N4s6>(this.OnAdminHelperCommand), delegate()
						{
							App.Instance.ExitProgram(false, true);
						});
					}
				}
			}
			
			if (App.IsAdminHelperInstance)
			{
				App.Logger.Info("Loading activation state from cache (admin process helper mode)");
				App.ActivationManager.S497();
			}
			else
			{
				App.Logger.Info("Loading activation state");
				Task<U4Ob> task = App.ActivationManager.w49p();
				// Waiting for activation is capped at 30 seconds. The w49p task is not cancelled
				// by the timeout and keeps running.
				if (await Task.WhenAny(new Task[]
				{
					task,
					Task.Delay(TimeSpan.FromSeconds(30.0))
				}) == task)
				{
					U4Ob result = task.Result;
					if (result.q4OE())
					{
						this.ApplyActivationState(result.N4OU(), false, result.U4OH());
					}
					else if (!result.B4Of())
					{
						App.Logger.r43X(string.Format("Failed to load the activation state. {0}", result), false);
						this.ReportActivationLoadFailure(result.o4O9());
					}
					this.licenseLoadingWindow?.Close();
					if (!App.ActivationManager.h49K() && !App.ActivationManager.I49R())
					{
						// When neither h49K nor I49R holds, startup polls every 100 ms until h49K
						// turns true or exit begins. The poll runs on a pool thread so the
						// dispatcher stays free, and a queued failure notice can still call
						// ExitProgram and set IsExiting.
						await Task.Run(async delegate()
						{
							while (!App.IsExiting && !App.ActivationManager.h49K())
							{
								await Task.Delay(TimeSpan.FromMilliseconds(100.0));
							}
						});
						if (App.IsExiting)
						{
							return;
						}
					}
				}
				else
				{
					this.licenseLoadingWindow?.Close();
					this.ReportActivationLoadFailure("Timeout getting activation information");
					if (App.IsExiting)
					{
						return;
					}
				}
			}

			App.Logger.Info("Load MonitorHwnd Manager subsystem");
			jCk.LvX();

			App.Logger.Info("Load Window Manager subsystem");
			y4eq.d4ee.P4el();

			if (!App.IsAdminHelperInstance)
			{
				App.Logger.Info("Loading hotkeys");
				Ure.YrY();

				App.Logger.Info("Loading mouse hotkeys");
				V81.B86();

				App.Logger.Info("Creating system tray");
				mWA.PWN();

				this.ShowStartupWindows();
			}

			App.Logger.Info("Start background thread loop");
			if (App.ActivationManager.s49T())
			{
				this.activationCheckStopwatch = Stopwatch.StartNew();
			}
			this.StartBackgroundThread();

			// The helper instance returns here, so it never schedules update checks or rate
			// prompts. Any failure in p4D5 or s4D7 ends the helper.
			if (App.IsAdminHelperInstance)
			{
				try
				{
					App.AdminHelperClient.p4D5();
					App.AdminHelperClient.s4D7();
					return;
				}
				catch (Exception ex)
				{
					App.Logger.w43Z(ex);
					this.ExitProgram(false, true);
					return;
				}
			}
			if (this.licenseLoadingWindow != null)
			{
				App.Logger.Info("Closing the \"Getting license window\"");
				this.licenseLoadingWindow.Close();
			}
			App.Logger.Info("Processing update check flow");
			// The Tick handler is attached once here, but the timer is not started. It is enabled
			// only when the first check returns false, and it is never enabled when
			// ShouldCheckForUpdates() is false.
			App.checkUpdatesDispatcher.Interval = TimeSpan.FromHours(1.0);
			App.checkUpdatesDispatcher.Tick += async delegate(object sender, EventArgs args)
			{
				await App.CheckForUpdatesAsync();
			};
			if (App.ShouldCheckForUpdates() && !await App.ProcessCheckForUpdatesAsync(null, true, false))
			{
				App.ScheduleProcessCheckForUpdates(true);
			}
			if (!Cache.Values.Other.DontAskRateAgain)
			{
				App.Logger.Info("Scheduling ask-for-rate dialog");
				this.ScheduleAskForRate();
			}
			if (Settings.mqb().IsSettingsImportFile == true)
			{
				App.NotificationManager.OWo(Tx.T("BriroTix started successfully with the newly imported settings"), "BriroTix", null, null, null);
				Settings.mqb().IsSettingsImportFile = null;
			}
		}

		/// <summary>
		/// A4sU selects the action and K4sL is passed as the window key. M4sJ == 1 is read as true,
		/// and any other value as false.
		/// </summary>
		private void OnAdminHelperCommand(N4s6 command)
		{
			App.Logger.Info(string.Format("Processing command id {0}", command.A4sU));
			switch (command.A4sU)
			{
			case 0:
				OBS.cBa.kB0(delegate()
				{
					DataUnits.Windows windows = y4eq.d4ee.Windows;
					// When n4E5 is true for K4sL, nothing is built or added.
					if (windows.n4E5(command.K4sL))
					{
						return;
					}
					bool ptThroughAndOpacity = command.M4sJ == 1;
					Bu8 windowItem;
					bool created;
					y4eq.d4ee.r4e1(ref windows, out windowItem, out created, command.K4sL, null, null, true, false, ptThroughAndOpacity);
					if (windowItem == null)
					{
						return;
					}
					windowItem.uQW();
					windows.Add(windowItem, true);
					y4eq.d4ee.u4eb(windowItem);
				}, "VJ29R", true);
				return;
			case 1:
				OBS.cBa.kB0(new Action(y4eq.d4ee.B4eG), "W1GCJ", true);
				return;
			case 2:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.EQz(command.M4sJ == 1, true, true);
					}
				}, "DL05L", true, null);
				return;
			case 3:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.YVX();
					}
				}, "IOORW", true, null);
				return;
			case 4:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						if (command.M4sJ == 1)
						{
							window.SQd(null, null, true, false);
						}
						else
						{
							window.gQ8(null, true, true);
						}
					}
				}, "EP6K6", true, null);
				return;
			case 5:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.rQg(false, null, true, true);
					}
				}, "NXZLI", true, null);
				return;
			case 6:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.KQC();
					}
				}, "4CMY0", true, null);
				return;
			case 7:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.bQv();
					}
				}, "74R9T", true, null);
				return;
			case 8:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.fQB();
					}
				}, "IFF65", true, null);
				return;
			case 9:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						if (command.M4sJ == 1)
						{
							window.JQV(null, null, true, false);
						}
						else
						{
							window.zQw(null, true);
						}
					}
				}, "OPFVV", true, null);
				return;
			case 10:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.qQh();
					}
				}, "6T8SK", true, null);
				return;
			case 11:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						if (command.M4sJ == 1)
						{
							window.eVc(null, null);
						}
						else
						{
							window.jVR(null, true);
						}
					}
				}, "6G12F", true, null);
				return;
			case 12:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.SVn();
					}
				}, "8AOJS", true, null);
				return;
			case 13:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						// The cast wraps values above 255; for example, 300 becomes 44.
						window.QV3((byte)command.M4sJ, null, null);
					}
				}, "MEBJV", true, null);
				return;
			case 14:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.FVA(command.M4sJ);
					}
				}, "YLQYH", true, null);
				return;
			case 15:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.MV5();
					}
				}, "0VHQP", true, null);
				return;
			case 16:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.qVS(command.M4sJ == 1, null, null);
					}
				}, "39GEU", true, null);
				return;
			case 17:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						if (command.M4sJ == 1)
						{
							window.EVp(null, null, false, true);
						}
						else
						{
							window.UV7(null, true);
						}
					}
				}, "BAXF8", true, null);
				return;
			case 18:
				OBS.cBa.LBG(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.bVP();
					}
				}, "YZ0TV", true, null);
				return;
			case 19:
				OBS.cBa.xBP(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.sV1(true);
					}
				}, "LCW6V", false, DispatcherPriority.ApplicationIdle);
				return;
			case 20:
				OBS.cBa.xBP(delegate()
				{
					Bu8 window = y4eq.d4ee.O4eI(command.K4sL);
					if (window != null)
					{
						window.uVs(true);
					}
				}, "O6QAX", false, DispatcherPriority.ApplicationIdle);
				return;
			case 21:
				OBS.cBa.LBG(delegate()
				{
					try
					{
						int num = y4eq.d4ee.A4qs();
						App.AdminHelperClient.s4DG(new D4oe
						{
							l4ol = num
						});
					}
					catch (Exception ex)
					{
						App.Logger.r43X(string.Format("Failed in WindowManager.MinimizeAllShrunkWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
						App.AdminHelperClient.s4DG(null);
					}
				}, "DCGE0", true, null);
				return;
			case 22:
				OBS.cBa.LBG(delegate()
				{
					try
					{
						int num = y4eq.d4ee.y4qE();
						App.AdminHelperClient.s4DG(new D4oe
						{
							l4ol = num
						});
					}
					catch (Exception ex)
					{
						App.Logger.r43X(string.Format("Failed in WindowManager.MinimizeAllWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
						App.AdminHelperClient.s4DG(null);
					}
				}, "CF9XE", true, null);
				return;
			case 23:
				OBS.cBa.LBG(delegate()
				{
					try
					{
						int num = y4eq.d4ee.s4qb();
						App.AdminHelperClient.s4DG(new D4oe
						{
							l4ol = num
						});
					}
					catch (Exception ex)
					{
						App.Logger.r43X(string.Format("Failed in WindowManager.UnTopAllWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
						App.AdminHelperClient.s4DG(null);
					}
				}, "55R2L", true, null);
				return;
			case 24:
				OBS.cBa.LBG(delegate()
				{
					try
					{
						int num = y4eq.d4ee.v4qt();
						App.AdminHelperClient.s4DG(new D4oe
						{
							l4ol = num
						});
					}
					catch (Exception ex)
					{
						App.Logger.r43X(string.Format("Failed in WindowManager.UnShrinkAllWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
						App.AdminHelperClient.s4DG(null);
					}
				}, "51JOP", true, null);
				return;
			case 25:
				OBS.cBa.LBG(new Action(App.ReloadSettings), "WDOTF", true, null);
				return;
			case 26:
				OBS.cBa.xBP(delegate()
				{
					// Settings are reloaded before each of these actions so they use the stored
					// values, not those loaded when the helper started.
					App.ReloadSettings();
					y4eq.d4ee.G4eC();
				}, "D615X", false, DispatcherPriority.ApplicationIdle);
				return;
			case 27:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.u4ez();
				}, "I5IFY", false, DispatcherPriority.ApplicationIdle);
				return;
			case 28:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.l4ev();
				}, "VSCGO", false, DispatcherPriority.ApplicationIdle);
				return;
			case 29:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.D4q9(command.M4sJ == 1);
				}, "HV4B8", false, DispatcherPriority.ApplicationIdle);
				return;
			case 30:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.K4eB();
				}, "K4U0P", false, DispatcherPriority.ApplicationIdle);
				return;
			case 31:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.I4qO();
				}, "E775O", false, DispatcherPriority.ApplicationIdle);
				return;
			case 32:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.g4em(false, false);
				}, "7DP33", false, DispatcherPriority.ApplicationIdle);
				return;
			case 33:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.f4eF(false, false);
				}, "JLW9R", false, DispatcherPriority.ApplicationIdle);
				return;
			case 34:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					U8r.R8B.TC2()?.kgF();
				}, "FCCYS", false, DispatcherPriority.ApplicationIdle);
				return;
			case 35:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.o4qc();
				}, "6E2HJ", false, DispatcherPriority.ApplicationIdle);
				return;
			case 36:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					U8r.R8B.KCl()?.c3S();
				}, "XQKAO", false, DispatcherPriority.ApplicationIdle);
				return;
			case 37:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					U8r.R8B.KCl()?.K3W();
				}, "IEOWV", false, DispatcherPriority.ApplicationIdle);
				return;
			case 38:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.I4e8();
				}, "R8XTL", false, DispatcherPriority.ApplicationIdle);
				return;
			case 39:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.e4e5();
				}, "N9G7F", false, DispatcherPriority.ApplicationIdle);
				return;
			case 40:
				OBS.cBa.xBP(delegate()
				{
					App.ReloadSettings();
					y4eq.d4ee.l4ep();
				}, "SCJBQ", false, DispatcherPriority.ApplicationIdle);
				return;
			}
		}

		/// <summary>
		/// Example: not yet asked and last stamped 10 days ago gives 5 days, since 15 − 10 = 5.
		/// Once asked, the wait is 3 days. A past wait gives 3 hours. A missing or future time is
		/// stamped now and waits 15 days.
		/// </summary>
		private void ScheduleAskForRate()
		{
			TimeSpan interval;
			DateTime? lastAskRateTime = Cache.Values.Other.LastAskRateTime;
			if (lastAskRateTime != null && !(lastAskRateTime.Value >= DateTime.Now))
			{
				TimeSpan elapsed = DateTime.Now - lastAskRateTime.Value;
				TimeSpan waitTime = Cache.Values.Other.AskedToRate ? TimeSpan.FromDays(3.0) : TimeSpan.FromDays(15.0);
				if (elapsed < waitTime)
				{
					interval = waitTime - elapsed;
				}
				else
				{
					interval = TimeSpan.FromHours(3.0);
				}
			}
			else
			{
				Cache.Values.Other.LastAskRateTime = new DateTime?(DateTime.Now);
				interval = TimeSpan.FromDays(15.0);
			}
			App.askRateDispatcherTimer.Interval = interval;
			App.askRateDispatcherTimer.Tick += this.OnAskRateTimerTick;
			App.askRateDispatcherTimer.Start();
		}

		private async void OnAskRateTimerTick(object sender, EventArgs e)
		{
			await this.AskForRateAsync();
		}

		private async Task AskForRateAsync()
		{
			// The timer is stopped first and not restarted here, so the prompt appears at most
			// once per run.
			App.askRateDispatcherTimer.Stop();
			Ry5 item = new Ry5
			{
				Message = 
				{
					Text = Tx.T("_ASK_FOR_RATE_QUESTION_")
				}
			};
			item.DontShowCheckBox.Visibility = Visibility.Visible;
			item.Topmost = false;
			item.ShowActivated = false;
			item.ShowInTaskbar = true;
			
			await W4WA.ShowPopupAsync(item);
			// AskedToRate is set whatever the answer, so the next run uses the 3-day wait.
			// DontAskRateAgain follows the checkbox unless y49u returns true.
			Cache.Values.Other.AskedToRate = true;
			Cache.Values.Other.DontAskRateAgain = item.My6();
			if (item.MyL())
			{
				if (await App.AppManager.y49u(null))
				{
					Cache.Values.Other.DontAskRateAgain = true;
					new LyO
					{
						Message = 
						{
							Text = Tx.T("_THANKS_FOR_FEEDBACK_MESSAGE_")
						}
					}.Show();
				}
			}
			else
			{
				Ry5 item2 = new Ry5();
				item2.Message.Text = Tx.T("_PROVIDE_FEEDBACK_QUESTION_");
				await W4WA.ShowPopupAsync(item2);
				if (item2.MyL())
				{
					Process.Start("https://vendor.example/contact/");
				}
				item2 = null;
			}
		}

		private static async Task CheckForUpdatesAsync()
		{
			await App.ProcessCheckForUpdatesAsync(null, false, false);
		}

		public static void ScheduleProcessCheckForUpdates(bool enable)
		{
			App.Logger.Info(string.Format("ScheduleProcessCheckForUpdates(): enable = {0}", enable));
			// A call that matches the current state leaves the timer as it is. Enabling is refused while
			// suspended, so SuspendTimers cannot be bypassed. Disabling clears the suspension so
			// ResumeTimers will not turn the timer back on.
			if (App.checkUpdatesDispatcher.IsEnabled == enable)
			{
				if (!enable)
				{
					App.checkUpdatesScheduledSuspended = false;
				}
				return;
			}
			if (enable)
			{
				if (App.checkUpdatesScheduledSuspended)
				{
					App.Logger.Info("Skipping (checkUpdatesScheduledSuspended)");
					return;
				}
			}
			else
			{
				App.checkUpdatesScheduledSuspended = false;
			}
			App.checkUpdatesDispatcher.IsEnabled = enable;
		}
		
		/// <summary>
		/// Only timers that were running are marked, so ResumeTimers restarts exactly what this
		/// call stopped. Both are no-ops in the helper instance.
		/// </summary>
		public static void SuspendTimers()
		{
			if (App.IsAdminHelperInstance)
			{
				return;
			}
			if (App.checkUpdatesDispatcher.IsEnabled)
			{
				App.Logger.Info("Suspending checkUpdatesDispatcher");
				App.checkUpdatesDispatcher.IsEnabled = false;
				App.checkUpdatesScheduledSuspended = true;
			}
			if (App.askRateDispatcherTimer.IsEnabled)
			{
				App.Logger.Info("Suspending askRateDispatcherTimer");
				App.askRateDispatcherTimer.IsEnabled = false;
				App.askRateTimerSuspended = true;
			}
		}

		public static void ResumeTimers()
		{
			if (App.IsAdminHelperInstance)
			{
				return;
			}
			if (App.checkUpdatesScheduledSuspended)
			{
				App.Logger.Info("Resuming checkUpdatesDispatcher");
				App.checkUpdatesDispatcher.IsEnabled = true;
				App.checkUpdatesScheduledSuspended = false;
			}
			if (App.askRateTimerSuspended)
			{
				App.Logger.Info("Resuming askRateDispatcherTimer");
				App.askRateDispatcherTimer.IsEnabled = true;
				App.askRateTimerSuspended = false;
			}
		}

		/// <summary>
		/// Returns false only when it is unknown whether a new version exists, which makes startup
		/// schedule hourly retries. Otherwise it returns true, except when install was attempted
		/// and did not return true.
		/// </summary>
		public static async Task<bool> ProcessCheckForUpdatesAsync(Window ownerWindow, bool showError, bool disableSelfUpdate)
		{
			// A known result is cached in IsNewVersionAvailable and is not queried again until
			// something resets it to null.
			if (App.IsNewVersionAvailable == null)
			{
				App.Logger.Info("IsNewVersionAvailable is null, checking if we have new version");
				App.IsNewVersionAvailable = await App.AppManager.N49C(ownerWindow, showError);
			}
			App.Logger.Info(string.Format("IsNewVersionAvailable={0}", App.IsNewVersionAvailable));
			bool? isNewVersionAvailable = App.IsNewVersionAvailable;
			if (isNewVersionAvailable == null)
			{
				return false;
			}
			if (!isNewVersionAvailable.Value)
			{
				return true;
			}
			if (!App.AppManager.b49i())
			{
				App.Logger.Info("Asking the user if he wants to download new version");
				Ry5 ry = new Ry5
				{
					Message = 
					{
						Text = string.Format(Tx.T("A new version has been released _X_ would you like to download it now_"), App.AppManager.q49f())
					}
				};
				ry.syv(delegate(object sender, EventArgs args)
				{
					App.AppManager.U49B();
				});
				// The hourly timer is turned off before the popup is awaited, so ticks do not
				// stack prompts while it is open.
				App.ScheduleProcessCheckForUpdates(false);
				
				await W4WA.ShowPopupAsync(ry);
				
				return true;
			}
			if (disableSelfUpdate)
			{
				return true;
			}
			App.Logger.Info(string.Format("Calling to AppManager.InstallUpdatesAsync(): ownerWindow={0},silentInstallUpdate={1},showError={2}", ownerWindow, App.silentInstallUpdate, showError));
			
			bool? result = await App.AppManager.B49v(ownerWindow, App.silentInstallUpdate, showError);
			
			App.Logger.Info(string.Format("result={0}", result));
			// A null install result makes later attempts silent. A false result turns off checks
			// for the rest of this run.
			if (result == null)
			{
				App.silentInstallUpdate = true;
			}
			else if (result == false)
			{
				App.ScheduleProcessCheckForUpdates(false);
				App.NotificationManager.jWD(Tx.T("BriroTix will not ask you to update until the next restart"), "BriroTix", null, null, null);
			}
			bool installed = result == true;
			if (installed)
			{
				App.ScheduleProcessCheckForUpdates(false);
			}
			return installed;
		}

		private static bool ShouldCheckForUpdates()
		{
			if (y4eq.d4ee.m4qB())
			{
				return false;
			}
			if (Settings.mqb().General.Updates.LastUpdateCheckTime == null)
			{
				return true;
			}
			DateTime lastUpdateCheckTime;
			if (!DateTime.TryParse(Settings.mqb().General.Updates.LastUpdateCheckTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out lastUpdateCheckTime))
			{
				return true;
			}
			// The cast drops the fraction. A check 3.9 days ago gives 3 and is not due; at least 4
			// whole days must pass. A missing or unparsable time always counts as due.
			return (int)(DateTime.Now - lastUpdateCheckTime).TotalDays > 3;
		}

		private static void RequestAdminAccess(Action onGranted, Action onDenied = null)
		{
			// onGranted runs at once on the caller's thread when asking is turned off or the
			// helper already runs. Otherwise the dialog is shown later on the dispatcher at idle
			// priority.
			if (!Settings.mqb().General.AskForAdminAccess || App.IsAdminHelperRunning)
			{
				onGranted();
				return;
			}
			OBS.cBa.xBP(delegate()
			{
				// Only one dialog exists at a time. A second request only focuses the existing
				// dialog, and its callbacks are never called.
				if (App.adminAccessDialog != null)
				{
					App.adminAccessDialog.Focus();
					return;
				}
				Ry5 ry = new Ry5
				{
					Message = 
					{
						Text = Tx.T("_ASK_ADMIN_ACCESS_DIALOG_")
					}
				};
				ry.DontShowCheckBox.Visibility = Visibility.Visible;
				// The box starts checked, so accepting the defaults stops future prompts. The box
				// is stored on both yes and no.
				ry.DontShowCheckBox.IsChecked = true;
				App.adminAccessDialog = ry;
				App.adminAccessDialog.syv(delegate(object sender, EventArgs args)
				{
					Settings.mqb().General.AskForAdminAccess = !App.adminAccessDialog.My6();
					onGranted();
				});
				App.adminAccessDialog.qyu(delegate(object sender, EventArgs args)
				{
					Settings.mqb().General.AskForAdminAccess = !App.adminAccessDialog.My6();
					onDenied?.Invoke();
				});
				App.adminAccessDialog.Closed += delegate(object sender, EventArgs args)
				{
					App.adminAccessDialog = null;
				};
				App.adminAccessDialog.Show();
			}, "0OLRX", false, DispatcherPriority.ApplicationIdle);
		}

		public bool RunAsAdmin(Action onStarted = null, Action onFailed = null)
		{
			try
			{
				// UseShellExecute with the runas verb raises the elevation prompt. If the user
				// declines, Start throws and the catch block calls onFailed.
				Process process = new Process();
				process.StartInfo.FileName = Assembly.GetExecutingAssembly().Location;
				process.StartInfo.Arguments = "app_admin";
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.Verb = "runas";
				if (!process.Start())
				{
					App.Logger.r43X("Failed to start BriroTix as admin", false);
					App.NotificationManager.vW0("Failed to start BriroTix as admin", null, null, null, false);
					if (onFailed != null)
					{
						onFailed();
					}
					return false;
				}
				if (onStarted != null)
				{
					onStarted();
				}
				// On success this process is killed right after onStarted. Callers should treat a
				// true result as the process ending, and onStarted must not depend on anything
				// that runs later.
				Process.GetCurrentProcess().Kill();
				return true;
			}
			catch (Exception ex)
			{
				if (onFailed != null)
				{
					onFailed();
				}
				App.Logger.X43K(string.Format("Unable to start window as admin. Ex: {0}", ex), false);
				App.NotificationManager.LWb(ex, "Start BriroTix as Admin");
			}
			return false;
		}

		public void StartAdminHelper()
		{
			// Re-entry is refused both while a start is in progress and once the server exists. A
			// second caller returns without waiting for the first start to finish.
			if (this.isStartingAdminHelper || App.IsAdminHelperRunning)
			{
				return;
			}
			this.isStartingAdminHelper = true;
			try
			{
				App.Logger.Info("Starting the admin helper process");
				this.adminHelperProcess = App.AppManager.T49Q("app_admin_helper");
				if (!this.adminHelperProcess.Start())
				{
					Exception ex = new Exception("Failed to start BriroTix as admin helper instance");
					App.Logger.R434(ex);
					
					throw ex;
				}
				// Clearing AdminHelperServer on exit makes IsAdminHelperRunning false, so the next
				// command starts a new helper.
				this.adminHelperProcess.Exited += delegate(object sender, EventArgs args)
				{
					App.AdminHelperServer = null;
				};
				
				y4eq.d4ee.P4eR();
				
				// This name must match the one the helper instance passes to Y4DW in OnStartup.
				// The key joins A4sU, K4sL and M4sJ as text: command 2 for 1234 with flag 1 gives
				// "212341".
				App.AdminHelperServer = new B4DJ<N4s6>("WINTOP_ADMINHELPER", (N4s6 command) => $"{command.A4sU}{command.K4sL}{command.M4sJ}");
				
				App.AdminHelperServer.R4Dm();
				y4eq.d4ee.f4en();
				
				App.Logger.Info("Adming helper process successfully started");
			}
			catch (Exception ex2)
			{
				// Kill errors are swallowed so the original start failure is the one rethrown.
				// AdminHelperServer is cleared so no half-built server stays visible.
				if (this.adminHelperProcess != null)
				{
					try
					{
						this.adminHelperProcess?.Kill();
					}
					catch (NotSupportedException)
					{
					}
					catch (InvalidOperationException)
					{
					}
				}
				App.AdminHelperServer = null;
				App.Logger.r43X(string.Format("An error has occurred while running the Admin helper process. {0}", ex2), false);
				throw ex2;
			}
			finally
			{
				this.isStartingAdminHelper = false;
			}
		}

		public void SendAdminHelperCommands(List<N4s6> commands, bool askForAdminAccess = false, Action<Exception> onError = null, Action onSuccess = null)
		{
			// The helper is started if needed, then commands are sent one by one in list order.
			// With onError set, failures go only to onError; otherwise they are logged and
			// rethrown on whichever thread runs send.
			Action send = delegate()
			{
				try
				{
					this.StartAdminHelper();
					foreach (N4s6 command in commands)
					{
						App.AdminHelperServer.I4Di(command, false);
					}
					onSuccess?.Invoke();
				}
				catch (Exception ex)
				{
					if (onError != null)
					{
						onError(ex);
					}
					else
					{
						App.Logger.R434(ex);
						throw;
					}
				}
			};
			// If admin access is refused, nothing is sent and neither callback runs.
			if (askForAdminAccess)
			{
				App.RequestAdminAccess(send, null);
				return;
			}
			send();
		}

		private void EnqueueStartupWindow(AcrylicWindow window)
		{
			window.Closed += this.OnStartupWindowClosed;
			this.startupWindows.Add(window);
		}

		private void OnStartupWindowClosed(object sender, EventArgs e)
		{
			this.ShowNextStartupWindow();
		}

		/// <summary>
		/// Startup windows are shown one at a time, and closing one shows the next. While m4qB() is
		/// true the chain stops and the rest stay queued.
		/// </summary>
		private void ShowNextStartupWindow()
		{
			if (y4eq.d4ee.m4qB() || this.startupWindows.Count == 0)
			{
				return;
			}
			this.startupWindows[0].Show();
			this.startupWindows.RemoveAt(0);
		}

		private void ShowStartupWindows()
		{
			// The queue order is run-as-admin, start-with-Windows, settings wizard, then the
			// suggest-pro window.
			this.QueueRunAsAdminDialog();
			this.QueueStartWithWindowsDialog();
			this.QueueSettingsWizard();
			this.QueueSuggestProWindow();
			this.ShowNextStartupWindow();
		}

		private void QueueStartWithWindowsDialog()
		{
			if (App.AppManager.a49M() && !App.AppManager.w49U() && Settings.mqb().General.AskForStartWithWindows)
			{
				Ry5 ry = Ry5.ey1();
				ry.syv(delegate(object sender, EventArgs args)
				{
					Settings.mqb().General.AskForStartWithWindows = !(ry.DontShowCheckBox.IsChecked == true);
					App.AppManager.t498(true, Settings.mqb().General.IsRunAsAdmin);
				});
				ry.qyu(delegate(object sender, EventArgs args)
				{
					Settings.mqb().General.AskForStartWithWindows = !(ry.DontShowCheckBox.IsChecked == true);
				});
				this.EnqueueStartupWindow(ry);
			}
		}

		private void QueueSettingsWizard()
		{
			if (Settings.mqb().General.ShowSettingsWizard)
			{
				this.settingsWizard = new DW8();
				this.settingsWizard.Closed += this.OnSettingsWizardClosed;
				this.EnqueueStartupWindow(this.settingsWizard);
			}
		}

		private void OnSettingsWizardClosed(object sender, EventArgs e)
		{
			this.settingsWizard = null;
		}

		private void QueueSuggestProWindow()
		{
			if (!App.ActivationManager.h49K() && !Settings.mqb().Activation.ShowTrialExpiredDialog && Settings.mqb().Activation.ShowSuggestProVerDialog)
			{
				// With false, the window is created but not shown. If a window already exists it
				// is only activated, and that existing instance is the one queued.
				this.ShowSuggestProWindow(false);
				this.EnqueueStartupWindow(this.suggestProWindow);
			}
		}

		private void QueueRunAsAdminDialog()
		{
			if (App.AppManager.b49L() && Settings.mqb().General.IsRunAsAdmin && !App.AppManager.P499() && Settings.mqb().General.AskForRunAsAdmin)
			{
				Ry5 ry = Ry5.Cyt(new Action<bool, bool>(this.OnRunAsAdminDialogResult));
				this.EnqueueStartupWindow(ry);
			}
		}

		private void OnRunAsAdminDialogResult(bool runAsAdmin, bool askAgain)
		{
			// askAgain is stored first. Declining clears IsRunAsAdmin, and accepting sets it just
			// before this process is killed.
			Settings.mqb().General.AskForRunAsAdmin = askAgain;
			if (!runAsAdmin)
			{
				Settings.mqb().General.IsRunAsAdmin = false;
				return;
			}
			this.RunAsAdmin(delegate()
			{
				Settings.mqb().General.IsRunAsAdmin = true;
			}, null);
		}

		public void ShowSettingsWindow(gal tab = gal.Unknown)
		{
			// The window is reused until uab() reports true; after that a new one is created.
			if (this.settingsWindow != null && !this.settingsWindow.uab())
			{
				this.settingsWindow.DaS(tab);
				this.settingsWindow.Show();
				if (!this.settingsWindow.IsActive)
				{
					this.settingsWindow.Activate();
					return;
				}
			}
			else
			{
				this.settingsWindow = new SettingsWindow(tab);
				this.settingsWindow.Show();
			}
		}

		public void ShowSuggestProWindow(bool show)
		{
			// An existing window is only activated, and show is ignored.
			if (this.suggestProWindow != null)
			{
				this.suggestProWindow.Activate();
				return;
			}
			this.suggestProWindow = new Mik();
			this.suggestProWindow.Closed += this.OnSuggestProWindowClosed;
			if (show)
			{
				this.suggestProWindow.Show();
			}
		}

		public void ShowActivation()
		{
			// An open suggest-pro window takes priority over opening the settings activation tab.
			if (this.suggestProWindow != null)
			{
				this.suggestProWindow.Activate();
				return;
			}
			this.ShowSettingsWindow(gal.ActivationTab);
		}

		private void OnActivationStateChanged(bool showNotification)
		{
			this.ApplyActivationState(showNotification, false, false);
		}

		public void CloseSettingsWindow()
		{
			if (this.settingsWindow == null || this.settingsWindow.uab())
			{
				return;
			}
			this.settingsWindow?.Close();
			this.settingsWindow = null;
		}

		private void OnSuggestProWindowClosed(object sender, EventArgs e)
		{
			this.suggestProWindow = null;
		}

		public static void ExportSettings(string filePath, bool includeLicenseKey)
		{
			try
			{
				App.Logger.Info(string.Format("Exporting settings (filePath={0},includeLicenseKey={1})", filePath, includeLicenseKey));
				Settings settings = Settings.mqb();
				// The exported object gets a fresh cYe, so the license data is not written to the
				// file.
				if (!includeLicenseKey)
				{
					settings = settings.KqS();
					settings.Activation = new Settings.cYe();
				}
				x4Av.w4Ar(filePath, settings.Bqa());
				App.Logger.Info("Settings exported successfully");
				App.NotificationManager.OWo(Tx.T("Settings were exported successfully"), "BriroTix", null, null, null);
			}
			catch (Exception ex)
			{
				App.Logger.r43X(string.Format("There was an unexpected error while exporting the settings. exception: {0}", ex), false);
				App.NotificationManager.vW0(Tx.T("An unexpected error occurred during the settings export"), null, null, null, false);
				// The error is rethrown after the notification, so callers also see it.
				throw;
			}
		}

		public async Task<bool> ImportSettingsAsync(string settingsFilePath)
		{
			Settings settings;
			App.Logger.Info("Importing settings file " + settingsFilePath);
			try
			{
				// A file that fails to load returns false before the current settings are touched.
				settings = Settings.Dqp(settingsFilePath);
			}
			catch (Exception ex)
			{
				App.Logger.f43Y(string.Format("Failed to load settings file. exception: {0}", ex));
				App.NotificationManager.vW0(Tx.T("Failed to load the settings file_ it may be invalid"), null, null, null, false);
				return false;
			}
			try
			{
				Settings.Qqn();
				// When h49e() is true, the current activation section replaces the imported one.
				if (App.ActivationManager.h49e())
				{
					settings.Activation = Settings.mqb().Activation;
				}
				App.Logger.Info(string.Format("ImportSettings(): {0},{1},{2},{3}", new object[]
				{
					App.AppManager.a49M(),
					App.AppManager.w49U(),
					settings.General.StartWithWindows,
					settings.General.AskForStartWithWindows
				}));
				// Start-with-Windows is forced off when a49M() is false and forced on when w49U()
				// is true. A failed setup turns both it and IsRunAsAdmin off and asks again next
				// time.
				if (App.AppManager.a49M())
				{
					if (App.AppManager.w49U())
					{
						settings.General.StartWithWindows = true;
						settings.General.AskForStartWithWindows = false;
						settings.General.IsRunAsAdmin = Settings.mqb().General.IsRunAsAdmin;
					}
					else
					{
						bool startWithWindows = settings.General.StartWithWindows;
						if (!startWithWindows && settings.General.AskForStartWithWindows)
						{
							Ry5 ry = Ry5.ey1();
							await G8N.B8P(ry);
							settings.General.AskForStartWithWindows = !ry.My6();
							startWithWindows = ry.MyL();
							ry = null;
						}
						if (startWithWindows && !App.AppManager.t498(true, settings.General.IsRunAsAdmin && App.AppManager.b49L()))
						{
							App.Logger.r43X("ImportSettings(): Failed to configure start with windows", false);
							settings.General.StartWithWindows = (settings.General.IsRunAsAdmin = false);
							settings.General.AskForStartWithWindows = true;
						}
					}
				}
				else
				{
					settings.General.StartWithWindows = false;
				}
				// This flag makes the next startup show the imported-settings notice once. The
				// wizard is suppressed.
				settings.IsSettingsImportFile = new bool?(true);
				settings.General.ShowSettingsWizard = false;
				Cache.Values.DeleteActivationCache();
				Settings.Save(settings);
				App.Logger.Info("Settings successfully imported, BriroTix will restart in few seconds");
				App.NotificationManager.jWD(Tx.T("BriroTix will restart in a few seconds to apply the settings"), "BriroTix", null, null, new TimeSpan?(TimeSpan.FromSeconds(5.0)));
				// The wait is longer than the 5-second notification so the notice is seen before
				// the restart.
				await Task.Delay(TimeSpan.FromSeconds(8.0));
				if (this.ExitProgram(true, false))
				{
					return true;
				}
				App.Logger.r43X("Failed to restart the app, will only try to exit", false);
				App.NotificationManager.vW0(Tx.T("_NOTIFICATION_ERROR_IMPORT_SETTINGS_FAIL_RESTART_"), null, null, new TimeSpan?(TimeSpan.FromSeconds(5.0)), false);
				await Task.Delay(TimeSpan.FromSeconds(8.0));
				// This returns true even when it can only exit without restarting.
				this.ExitProgram(false, true);
				return true;
			}
			catch (Exception ex2)
			{
				App.Logger.r43X(string.Format("There was an unexpected error while importing settings file {0}. exception: {1}", settingsFilePath, ex2), false);
				App.NotificationManager.vW0(string.Format(Tx.T("_NOTIFICATION_ERROR_IMPORT_SETTINGS_INVALID_FILE_"), settingsFilePath), null, null, null, false);
				// XqA runs before the reload so the reload does not pick up the failed import.
				Settings.XqA();
				App.Logger.Info("Reloading settings (after handling import settings failure)");
				Settings.yq7();
			}
			return false;
		}

		public static void RegisterHotkeys(bool reloadHotkeys = true)
		{
			Ure.brR(reloadHotkeys);
			V81.B86();
		}

		public static void UnregisterHotkeys()
		{
			Ure.Yrn();
			V81.m8U();
		}

		public bool ExitProgram(bool restartAfterExit = false, bool exitOnFailure = true)
		{
			App.Logger.Info(string.Format("Exit program requested with restartAfterExit={0}", restartAfterExit));
			bool exited = false;
			// Everything here runs inside a dispatcher callback. exited is set only in that
			// callback, so the result is true only if xBP ran it before returning.
			OBS.cBa.xBP(delegate()
			{
				// IsExiting is raised first so the background loop stops on its next tick. It is
				// lowered again only when a restart fails with exitOnFailure false.
				App.IsExiting = true;
				if (y4eq.d4ee.y4qQ()?.n411() == true)
				{
					y4eq.d4ee.y4qQ().e41m();
				}
				if (App.IsAdminHelperRunning)
				{
					App.AdminHelperServer.W4Df();
				}
				App.UnregisterHotkeys();
				mWA.JWa();
				if (restartAfterExit)
				{
					try
					{
						App.AppManager.s49V();
					}
					catch (Exception ex)
					{
						App.Logger.X43K(string.Format("Unable to restart the app, the app will only exit. Error: {0}", ex), false);
						App.NotificationManager.vW0("Unable to restart the app, the app will only exit. Error: " + ex.Message, null, null, null, false);
						if (!exitOnFailure)
						{
							App.Logger.Info("Skipping exit (exitOnFailure=false)");
							App.IsExiting = false;
							return;
						}
					}
				}
				else if (App.AppManager.f49F())
				{
					App.Logger.Info("IsRestartAppRegistered is set to true, calling to AppManager.UnRegisterRestartApp() before exit");
					App.AppManager.w49w();
				}
				this.EnsureExit();
				exited = true;
			}, "HCQ4A", true, DispatcherPriority.ApplicationIdle);
			return exited;
		}

		private void EnsureExit()
		{
			// While the background loop is alive, the final check runs on a separate thread. That
			// thread waits up to 30 one-second steps for the loop to clear IsMainThreadRunning,
			// then kills the process if threads remain.
			if (App.IsMainThreadRunning)
			{
				new Thread(delegate()
				{
					try
					{
						int attempt = 0;
						while (App.IsMainThreadRunning && attempt < 30)
						{
							attempt++;
							App.Logger.Info(string.Format("Main queue thread not exited yet. Attempt {0}/{1} ...", attempt, 30));
							Thread.Sleep(1000);
						}
						App.KillIfThreadsStillRunning();
						return;
					}
					catch (Exception ex)
					{
						App.Logger.X43K(string.Format("There was fatal exception while ensuring the app to exit. Ex: {0}", ex), false);
						App.Logger.Info("Killing myself again ...");
						Process.GetCurrentProcess().Kill();
						return;
					}
					finally
					{
						App.Logger.Info(string.Format("Exit flag = {0}", App.IsExiting));
						App.IsExiting = true;
					}
				})
				{
					Name = "Ensure-exit thread"
				}.Start();
				return;
			}
			App.KillIfThreadsStillRunning();
		}

		private static void KillIfThreadsStillRunning()
		{
			if (App.IsMainThreadRunning || V81.U8F() || y4eq.d4ee.y4qQ()?.n411() == true)
			{
				App.Logger.r43X(string.Format("Program threads still running ({0},{1}, {2}), killing myself", App.IsMainThreadRunning, V81.U8F(), y4eq.d4ee.y4qQ()?.n411() == true), false);
				Process.GetCurrentProcess().Kill();
			}
		}

		public void SetDefinedLanguage(bool saveLanguage = true)
		{
			Settings.kqy.LanguageType language = Settings.mqb().General.Language;
			if (language == default(Settings.kqy.LanguageType))
			{
				// Example: a pt-PT UI culture gives "pt", which maps to Portuguese, and
				// SetLanguage then picks pt-BR. Unlisted languages fall back to English.
				CultureInfo culture = CultureInfo.CurrentUICulture;
				App.Logger.Info("Unknown language detected: " + culture.TwoLetterISOLanguageName);
				switch (culture.TwoLetterISOLanguageName)
				{
				case "zh":
					language = Settings.kqy.LanguageType.Chinese;
					break;
				case "ja":
					language = Settings.kqy.LanguageType.Japanese;
					break;
				case "de":
					language = Settings.kqy.LanguageType.German;
					break;
				case "fr":
					language = Settings.kqy.LanguageType.French;
					break;
				case "it":
					language = Settings.kqy.LanguageType.Italian;
					break;
				case "pt":
					language = Settings.kqy.LanguageType.Portuguese;
					break;
				case "sv":
					language = Settings.kqy.LanguageType.Swedish;
					break;
				case "ko":
					language = Settings.kqy.LanguageType.Korean;
					break;
				case "tr":
					language = Settings.kqy.LanguageType.Turkish;
					break;
				case "pl":
					language = Settings.kqy.LanguageType.Polish;
					break;
				case "ru":
					language = Settings.kqy.LanguageType.Russian;
					break;
				case "uk":
					language = Settings.kqy.LanguageType.Ukrainian;
					break;
				default:
					App.Logger.Info("Falling back to default language");
					language = Settings.kqy.LanguageType.English;
					break;
				}
				App.Logger.Info(string.Format("SetDefinedLanguage is configuring language {0}", language));
				if (saveLanguage)
				{
					App.Logger.Info("Saving language");
					Settings.mqb().General.Language = language;
				}
			}
			this.SetLanguage(language, false);
		}

		public void SetLanguage(Settings.kqy.LanguageType language, bool showNotification = false)
		{
			App.Logger.Info("SetLanguage called");
			string cultureName;
			switch (language)
			{
			case Settings.kqy.LanguageType.Chinese:
				cultureName = "zh-cn";
				break;
			case Settings.kqy.LanguageType.Japanese:
				cultureName = "ja-JP";
				break;
			case Settings.kqy.LanguageType.German:
				cultureName = "de-DE";
				break;
			case Settings.kqy.LanguageType.Portuguese:
				cultureName = "pt-BR";
				break;
			case Settings.kqy.LanguageType.French:
				cultureName = "fr-FR";
				break;
			case Settings.kqy.LanguageType.Italian:
				cultureName = "it-IT";
				break;
			case Settings.kqy.LanguageType.Swedish:
				cultureName = "sv-SE";
				break;
			case Settings.kqy.LanguageType.Korean:
				cultureName = "ko-KR";
				break;
			case Settings.kqy.LanguageType.Turkish:
				cultureName = "tr-TR";
				break;
			case Settings.kqy.LanguageType.Polish:
				cultureName = "pl-PL";
				break;
			case Settings.kqy.LanguageType.Russian:
				cultureName = "ru-RU";
				break;
			case Settings.kqy.LanguageType.Ukrainian:
				cultureName = "uk-UA";
				break;
			default:
				App.Logger.Info("SetLanguage is falling back to default language");
				cultureName = "en";
				break;
			}
			App.Logger.Info("SetLanguage is configuring language " + cultureName);
			Tx.SetCulture(cultureName);
			CultureInfo culture = CultureInfo.GetCultureInfo(cultureName);
			// Only the calling thread's cultures change; other threads keep their own.
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
			Settings.mqb().General.Language = language;
			if (showNotification)
			{
				App.NotificationManager.NWx(NotificationType.Information, Tx.T("Language changed"), Tx.T("The language changed to"), null, "", null, null, false);
			}
		}

		private static void ConfigureEnvironment()
		{
			// TLS 1.2 is forced for web requests made by this process, and drop shadows are turned
			// off application-wide.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			Application.Current.Resources[SystemParameters.DropShadowKey] = false;
			App.ProcessId = Process.GetCurrentProcess().Id;
		}

		private bool TryHandleUnrecoverableException(Exception exception)
		{
			Type type = exception.GetType();
			// Exact type match, so subclasses of these exceptions take the normal path.
			if (type != typeof(OutOfMemoryException) && type != typeof(StackOverflowException))
			{
				return false;
			}
			App.Logger.r43X(string.Format("Detected an exception that can't be handled. Exception: {0}", exception), false);
			try
			{
				this.ExitProgram(false, true);
			}
			catch (Exception ex)
			{
				App.Logger.r43X(string.Format("Failed in ExitProgram(). Error: {0}", ex), false);
			}
			return true;
		}

		public async Task HandleUnhandledExceptionAsync(Exception exception)
		{
			// Only one exception window is shown at a time; exceptions raised while it is open are
			// dropped.
			if (this.TryHandleUnrecoverableException(exception) || App.exceptionWindow != null)
			{
				return;
			}
			bool exit = false;
			bool restart = false;
			App.Logger.r43X(string.Format("Got fatal exception and handled by App_OnDispatcherUnhandledException: {0}", exception), false);
			// Only this exact message is ignored; any other text or language is handled normally.
			if (exception.Message == "The parameter is incorrect")
			{
				App.Logger.f43Y("Skipping and ignoring exception");
				return;
			}
			if (App.IsExiting)
			{
				return;
			}
			bool abortPositioning = y4eq.d4ee.y4qQ()?.A41s() == true;
			bool resumeElementManager = false;
			bool resumeMessageRunLoop = false;
			try
			{
				// The dispatcher loop, the background thread and, when A41s is true, y4qQ are
				// paused while the window is open. Each is resumed only if its pause succeeded.
				OBS.cBa.cBs(false);
				this.backgroundThread?.Suspend();
				resumeMessageRunLoop = true;
			}
			catch (Exception ex)
			{
				App.Logger.r43X(string.Format("Failed to suspend onRunningThread. Exception: {0}", ex), false);
				App.Logger.w43Z(ex);
			}
			if (abortPositioning)
			{
				try
				{
					y4eq.d4ee.y4qQ().z41H();
					resumeElementManager = true;
				}
				catch (Exception ex2)
				{
					App.Logger.r43X(string.Format("Failed to stop AbortPositioningThread. Exception: {0}", ex2), false);
				}
			}
			try
			{
				App.exceptionWindow = new ViL(exception);
				await W4WA.ShowPopupAsync(App.exceptionWindow);
				// Choosing to restart also implies exit.
				exit = App.exceptionWindow.giy() || App.exceptionWindow.siC();
				restart = App.exceptionWindow.siC();
				App.exceptionWindow = null;
			}
			catch (Exception ex3)
			{
				App.Logger.r43X(string.Format("Failed to open fatal error window. Exception: {0}", ex3), false);
				exit = true;
			}
			try
			{
				if (resumeMessageRunLoop)
				{
					OBS.cBa.cBs(true);
					this.backgroundThread?.Resume();
				}
			}
			catch (Exception ex4)
			{
				App.Logger.r43X(string.Format("Failed to resume onRunningThread. Exception: {0}", ex4), false);
			}
			if (resumeElementManager)
			{
				try
				{
					y4eq.d4ee.y4qQ().M41F();
				}
				catch (Exception ex5)
				{
					App.Logger.r43X(string.Format("Failed to resume elements manager thread. Exception: {0}", ex5), false);
				}
			}
			if (!exit)
			{
				return;
			}
			try
			{
				this.ExitProgram(restart, true);
			}
			catch (Exception ex6)
			{
				App.Logger.X43K(string.Format("Failed in ExitProgram(). Error: {0}", ex6), false);
			}
		}

		private async void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			if (this.TryHandleUnrecoverableException(e.Exception))
			{
				return;
			}
			// Handled must be set before the first await, because the dispatcher reads it when
			// this handler returns at that await. The unrecoverable path leaves it false so
			// default WPF handling still applies.
			e.Handled = true;
			await this.HandleUnhandledExceptionAsync(e.Exception);
		}

		private void StartBackgroundThread()
		{
			if (this.backgroundThread == null || !this.backgroundThread.IsAlive)
			{
				this.backgroundThread = new Thread(new ThreadStart(this.BackgroundThreadLoop))
				{
					Name = "Main background thread"
				};
				// The thread id is registered before Start so OBS knows it before the loop's first
				// call.
				OBS.cBa.iBb(this.backgroundThread.ManagedThreadId);
				this.backgroundThread.Start();
			}
		}

		public void BackgroundThreadLoop()
		{
			OBS.cBa.cBs(true);
			App.IsMainThreadRunning = true;
			// The loop ticks about every 10 ms. An exception is logged and the loop carries on.
			while (!App.IsExiting)
			{
				Thread.Sleep(10);
				OBS.cBa.JB5();
				try
				{
					// The activation re-check runs only for a running trial-style state (s49T with
					// h49K), about hourly. The stopwatch is restarted after each check.
					if (!App.IsAdminHelperInstance && App.ActivationManager.s49T() && App.ActivationManager.h49K())
					{
						Stopwatch stopwatch = this.activationCheckStopwatch;
						bool checkDue;
						if (stopwatch == null)
						{
							checkDue = false;
						}
						else
						{
							checkDue = (stopwatch.Elapsed.Hours >= 1);
						}
						if (checkDue)
						{
							App.Logger.Info("Checking activation state");
							bool changed;
							bool trialExpired;
							App.ActivationManager.l49x(out changed, out trialExpired);
							if (changed)
							{
								this.ApplyActivationState(true, false, trialExpired);
							}
							this.activationCheckStopwatch.Restart();
						}
					}
					y4eq.d4ee.c4ew();
				}
				catch (Exception ex)
				{
					App.Logger.w43Z(ex);
				}
			}
			// Shutdown is queued before IsMainThreadRunning is cleared. EnsureExit therefore keeps
			// waiting until the dispatcher shutdown has been requested.
			OBS.cBa.cBs(false);
			y4eq.d4ee.W4eD();
			App.Instance.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Render);
			App.IsMainThreadRunning = false;
		}

		private static void CreateAppManager(StartupEventArgs e)
		{
			if (z4N9.J4NU())
			{
				App.Logger.Info("Loading the UwpAppManager");
				App.AppManager = new h4AD(e);
				return;
			}
			App.Logger.Info("Loading the DesktopAppManager");
			App.AppManager = new D4nu(e);
		}
		
		private void CreateActivationManager()
		{
			if (z4N9.J4NU())
			{
				App.Logger.Info("Loading the UwpActivationManager");
				App.ActivationManager = new z4OV();
			}
			else
			{
				App.Logger.Info("Loading the DesktopActivationManager");
				App.ActivationManager = new x4OP();
			}
			d4Ou activationManager = App.ActivationManager;
			// Combining with the existing delegate keeps handlers that are already registered.
			activationManager.J495((Action<bool>)Delegate.Combine(activationManager.e49S(), new Action<bool>(this.OnActivationStateChanged)));
		}

		private void ReportActivationLoadFailure(string error = null)
		{
			if (App.IsAdminHelperInstance)
			{
				return;
			}
			OBS.cBa.xBP(new Action(this.ShowActivationLoadFailureNotification), "HCQ4A", false, DispatcherPriority.ApplicationIdle);
		}

		private void ShowActivationLoadFailureNotification()
		{
			// There are three outcomes: a notice that exits when its callback runs, a warning that
			// assumes activation, or limited functionality.
			if (!App.ActivationManager.I49R() && !App.ActivationManager.O49n())
			{
				if (!App.ActivationManager.o41w() || (!App.ActivationManager.h49K() && !App.ActivationManager.s49T()))
				{
					App.NotificationManager.vW0(Tx.T("BriroTix is not activated_ This version must be activated in order to run"), null, delegate()
					{
						this.ExitProgram(false, true);
					}, new TimeSpan?(TimeSpan.FromSeconds(15.0)), false);
					return;
				}
				App.NotificationManager.TWG(Tx.T("Failed to load the activation information_ Assuming that the program is already activated"), null, null, null);
				return;
			}
			if (App.ActivationManager.o41w() && (App.ActivationManager.h49K() || App.ActivationManager.s49T()))
			{
				App.NotificationManager.TWG(Tx.T("Failed to load the activation information_ Assuming that the program is already activated"), null, null, null);
				return;
			}
			App.NotificationManager.vW0(Tx.T("Failed to load activation information_ The program will continue to run with limited functionality"), null, null, null, false);
		}
		
		public void ApplyActivationState(bool showNotification, bool isDeactivation = false, bool isTrialExpired = false)
		{
			// All work runs on the dispatcher at idle priority. It branches on whether h49K, then
			// s49T, holds.
			OBS.cBa.xBP(delegate()
			{
				if (!App.ActivationManager.h49K())
				{
					if (this.activationCheckStopwatch != null && this.activationCheckStopwatch.IsRunning)
					{
						this.activationCheckStopwatch.Stop();
					}
					if (!App.IsAdminHelperInstance)
					{
						if (!isDeactivation)
						{
							if (!App.ActivationManager.O49n() && Settings.mqb().Activation.ShowTrialExpiredDialog && this.trialExpiredWindow == null)
							{
								this.trialExpiredWindow = new miT();
								this.trialExpiredWindow.Closed += delegate(object sender, EventArgs args)
								{
									this.trialExpiredWindow = null;
								};
								this.trialExpiredWindow.Show();
							}
							if (showNotification)
							{
								if (isTrialExpired)
								{
									App.NotificationManager.NWx(NotificationType.Error, Tx.T("BriroTix 30 days trial expired"), Tx.T("_30_DAYS_TRIAL_EXPIRED_NOTIFICATION_MESSAGE_"), new TimeSpan?(TimeSpan.FromSeconds(20.0)), "", delegate()
									{
										this.ShowSettingsWindow(gal.ActivationTab);
									}, null, false);
								}
								else
								{
									App.NotificationManager.NWx(NotificationType.Error, Tx.T("BriroTix license issue"), edo.bdt(App.ActivationManager), null, "", null, null, false);
								}
							}
						}
						else
						{
							App.NotificationManager.jWD(Tx.T("BriroTix is now deactivated and will no run with limited functionality"), "BriroTix", null, null, null);
						}
					}
				}
				else if (App.ActivationManager.s49T())
				{
					if (App.ActivationManager.e49S() == null)
					{
						if (this.activationCheckStopwatch == null)
						{
							this.activationCheckStopwatch = Stopwatch.StartNew();
						}
						else if (!this.activationCheckStopwatch.IsRunning)
						{
							this.activationCheckStopwatch.Start();
						}
					}
					if (!App.IsAdminHelperInstance)
					{
						if (!isDeactivation)
						{
							if (showNotification)
							{
								App.NotificationManager.NWx(NotificationType.Success, Tx.T("_30 days trial started"), Tx.T("_30_DAYS_TRIAL_STARTED_NOTIFICATION_MESSAGE_"), new TimeSpan?(TimeSpan.FromSeconds(15.0)), "", null, null, false);
							}
						}
						else
						{
							App.NotificationManager.jWD(string.Format(Tx.T("_DEACTIVATED_BUT_RUNNING_AS_TRIAL_MODE_"), App.ActivationManager.U49Y()), "BriroTix", null, null, new TimeSpan?(TimeSpan.FromSeconds(15.0)));
						}
					}
				}
				else
				{
					if (App.ActivationManager.e49S() == null && this.activationCheckStopwatch != null && this.activationCheckStopwatch.IsRunning)
					{
						this.activationCheckStopwatch.Stop();
					}
					if (showNotification && !App.IsAdminHelperInstance)
					{
						if (App.ActivationManager.h49e())
						{
							App.NotificationManager.NWx(NotificationType.Success, Tx.T("BriroTix is activated!"), Tx.T("BriroTix has been successfully activated by the product key"), null, "", null, null, false);
							if (!App.ActivationManager.M494())
							{
								App.NotificationManager.NWx(NotificationType.Warning, Tx.T("License key cant be validated"), Tx.T("_NOTIFICATION_APP_ACTIVATED_BUT_NOT_VALIDATED_"), null, "", null, null, false);
							}
						}
						else
						{
							App.NotificationManager.NWx(NotificationType.Success, Tx.T("BriroTix is activated!"), Tx.T("BriroTix has been successfully activated by Microsoft Store"), null, "", null, null, false);
						}
					}
				}
				if (showNotification)
				{
					y4eq.d4ee.h4q1();
				}
			}, "HXQ88", false, DispatcherPriority.ApplicationIdle);
		}

		public bool CheckProFeature(bool showNotice)
		{
			if (App.ActivationManager.h49K())
			{
				return true;
			}
			// Callers that pass false are never blocked. With true, the notice is shown at most
			// once until its callback clears the flag, and false is returned.
			if (!showNotice)
			{
				return true;
			}
			if (this.proFeatureNoticeShown)
			{
				return false;
			}
			this.proFeatureNoticeShown = true;
			App.NotificationManager.TWG(Tx.T("The following configuration is not saved and is available only in BriroTix Pro"), null, delegate()
			{
				this.proFeatureNoticeShown = false;
			}, null);
			return false;
		}
		
		public static void ReloadSettings()
		{
			Settings.yq7();
		}
	}
}
