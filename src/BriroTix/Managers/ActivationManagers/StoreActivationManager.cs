using AppCore;
using BriroTix.Licensing;
using LicenseModels;
using Monitoring;
using Results;
using StoreIntegration;
using TrialLicensing;
using TrialTiming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Unclassified.TxLib;
using Windows.Services.Store;
using BriroTix.Managers.ActivationManagers.UwpActivationManager.Models.SkuExtendedJsonData;
using Logging;

namespace BriroTix.Managers.ActivationManagers.UwpActivationManager
{
	public class UwpActivationManager : IMonitorWindow
	{
		// Logger

		private static readonly AppLogger Log = new AppLogger("1WTDI");


		// Public fields, properties, and methods

		private bool isLicenseCached;
		public bool IsLicenseCached { get => isLicenseCached; private set => isLicenseCached = value; }


		private Action<bool> licenseChanged;
		public Action<bool> LicenseChanged { get => licenseChanged; set => licenseChanged = value; }


		private bool isFullVersion;
		/// <summary>
		/// The getter also counts an activated license key or an active subscription, but the
		/// setter stores only the store flag, so assigning false still reads true while either of
		/// those holds.
		/// </summary>
		public bool IsFullVersion { get => isFullVersion || IsLicenseKeyActivated || IsSubscriptionActive(); set => isFullVersion = value; }

		public ActivationState? LicenseType => BriroTixAccountHelper.ActivationIssue;
		public bool IsLicenseKeyValid => BriroTixAccountHelper.IsValidated;
		public string LicenseKeyOwner => BriroTixAccountHelper.LoginEmail;
		public bool IsLicenseKeyRegistered => BriroTixAccountHelper.IsLicenseKeyStored;
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the stored store flag grants premium features only
		/// while no subscription is active. It reads the field, not the combined property.
		/// </summary>
		public bool HasPremiumFeatures => IsTrialActive || IsLicenseKeyActivated || isFullVersion && !IsSubscriptionActive();
		public bool IsLicenseKeyActivated => BriroTixAccountHelper.IsActivated;
		public bool IsSubscriptionActive() => BriroTixAccountHelper.IsSubscriptionLicenseKey && IsLicenseKeyActivated;
		public bool IsTrialActive => TrialModeManager.ReadTrialMode() && !IsFullVersion;
		public int DaysLeft => TrialModeManager.GetRemainingDays();
		public int TrialDays => 30;

		public bool CanPurchase() => true;
		public bool ShouldAskForRating => true;
		public bool IsLoginRequiredForPurchase => true;
		public bool IsLoginRequiredForSync => true;
				
		public bool HasScheduledTransaction => false;
		public bool IsScheduledTransactionPending => false;


		// Constructors

		public UwpActivationManager()
		{
			// The cached state is used until LoadSettingsAsync runs, so features are available
			// before the store answers.
			if ( Cache.Values.Activation.IsLicenseCached )
			{
				// Copy cached license status from last run

				IsFullVersion = Cache.Values.Activation.IsFullVersion;
				IsLicenseCached = true;
			}
		}


		// Public methods

		async Task SyncWithStoreAsync()
		{
			var dd = await LoadSettingsAsync();
			if ( ! dd.IsSuccessful() )
			{
				Log.ErrorCodeData( "USOGZ", dd.GetErrorMessage() );
			}
		}

		private void OnOfflineLicensesChanged( StoreContext sender, object args ) => SyncWithStoreAsync().GetAwaiter().GetResult();

		private static async Task<List<StoreProduct>> GetDurableProductsAsync( StoreContext storeContext = null )
		{
			if ( storeContext == null )
			{
				storeContext = StoreContextProvider.GetStoreContextForHandle( IntPtr.Zero );
				if ( storeContext == null )
				{
					Log.ErrorCode( "UO5VA" );
					return null;
				}
			}
			// Null means the query failed; a store with no durables gives an empty list instead.
			var qr = await storeContext.GetAssociatedStoreProductsAsync( new string[] { "Durable" } );
			if ( qr.ExtendedError != null )
			{
				Log.ErrorCodeData( "E4O04", qr.ExtendedError.Message );
				return null;
			}
			if ( qr.Products == null )
			{
				Log.ErrorCode( "T876Q" );
				return null;
			}
			return qr.Products.Values.ToList();
		}


		/// <summary>
		/// Any store error or missing product yields false, so a failed query reads the same as no
		/// qualifying purchase.
		/// </summary>
		private static async Task<bool> HasFullVersionBeforeReleaseAsync( StoreContext storeContext )
		{
			// With a null provider the current culture parses the date, and ToUniversalTime treats
			// the Unspecified result as local time, so the cutoff moves by the machine's UTC
			// offset.
			var _ = System.DateTime.ParseExact( "2021-09-21", "yyyy-MM-dd", null ) ;
			var versionReleaseDate = _.ToUniversalTime() ;
			var hasFullVersion = false;

			var c = await storeContext.GetStoreProductForCurrentAppAsync();
			if ( c.ExtendedError != null )
			{
				Log.ErrorCodeData( "J3LGT", c.ExtendedError.Message );
				return false;
			}
			var product = c.Product;
			if ( product == null )
			{
				Log.ErrorCode( "1RHHJ" );
				return false;
			}
			if ( product.Skus == null )
			{
				Log.ErrorCode( "U06BH" );
				return false;
			}
			foreach ( var sk in product.Skus )
			{
				SkuExtendedJsonData sku;
				try
				{
					sku = SkuExtendedJsonData.GetFromJson( sk.ExtendedJsonData );
				}
				catch ( Exception err )
				{
					Log.ErrorCodeException( "7NLFN", err );
					continue;
				}
				if ( sku.Sku != null && sku.Sku.CollectionData != null )
				{
					var cd = sku.Sku.CollectionData;
					if ( cd.productId == "YOUR_STORE_PRODUCT_ID" && cd.skuType == "Full" && cd.status == "Active" )
					{
						// Only an acquisition on or before the cutoff counts; the first match ends
						// the loop.
						if ( cd.acquiredDate <= versionReleaseDate )
						{
							hasFullVersion = true;
							break;
						}
					}
				}
			}

			return hasFullVersion;
		}


		/// <summary>
		/// The full version is the bought add-on, or the app itself bought before the add-on
		/// existed.
		/// </summary>
		private static async Task<bool> HasFullVersionAsync()
		{
			var storeContext = StoreContextProvider.GetStoreContextForHandle( IntPtr.Zero );
			var durables = await GetDurableProductsAsync( storeContext );
			if ( durables != null && durables.Any( p => p.StoreId == "YOUR_STORE_ADDON_ID" && p.IsInUserCollection ) )
			{
				return true;
			}
			return storeContext != null && await HasFullVersionBeforeReleaseAsync( storeContext );
		}


		public async Task<ActivationLoadResult> LoadSettingsAsync()
		{
			var _ = new ActivationLoadResult();

			bool updated = false;

			if ( Settings.Instance.Activation.LicenseKey != null )
			{
				Log.InfoCode( "7AZLH" );
				try
				{
					var licenseResult = await BriroTixAccountHelper.InitializeAsync();
					// A positive key result returns at once, skipping the store check, the trial
					// check and the cache save below.
					if ( licenseResult.ComputerChanged )
					{
						_.SetIgnored( true );
						Log.InfoCode( "GJGAP" );

						return _;
					} else if ( licenseResult.ActivationRequired )
					{
						// Setting updated skips both the store query and the trial check.
						updated = true;
						_.SetErrorMessage( licenseResult.Message );
					}
					Log.InfoCodeString( "PVF4X", $"{IsLicenseKeyActivated},{updated}" );
				} catch ( Exception err )
				{
					Log.ErrorCodeException( "CD22M", err );
				}
			}

			if ( ! updated )
			{
				// The store is queried only while not already full, so a cached full version is
				// not re-checked here.
				if ( ! IsFullVersion )
				{
					try
					{
						IsFullVersion = await HasFullVersionAsync();
						if ( IsFullVersion )
						{
							BriroTixAccountHelper.IsActivated = false;
						}

						Log.InfoCodeBool( "Y8Q9L", IsFullVersion );
					} catch ( Exception err )
					{
						Log.ErrorCode( "KXYMI" );
						_.SetErrorMessage( err.Message );
					}
				}

				// Trial state is evaluated only when neither the key nor the store granted the
				// full version.
				if ( ! IsFullVersion )
				{
					Log.InfoCode( "3R5SL" );
					TrialModeManager.EnableTrialModeIfUnset();

					var fullyCachedData = await TrialModeManager.GetTrialRegisterTimeAsync();

					TrialModeManager.UpdateTrialMode( out bool hasUsedFullAndIsNotDeviceOwner, out bool hasUsedTrialAndIsNotDeviceOwner );
					_.SetChanged( fullyCachedData.GetIsNewRegistration() || hasUsedFullAndIsNotDeviceOwner || hasUsedTrialAndIsNotDeviceOwner );
					_.SetTrialExpired( hasUsedTrialAndIsNotDeviceOwner );
				}
			}

			Log.InfoCode( "58LFF" );
			_.SetSuccessful( true );

			// Updated cached license info for next run
			Save();
			Log.InfoCodeString( "P7743", $"{HasPremiumFeatures},{IsLicenseKeyActivated},{IsTrialActive},{_.IsChanged()},{_.IsTrialExpired()}" );

			return _;
		}


		public void Reset()
		{
			TrialModeManager.RefreshTrialMode();
			IsFullVersion = Cache.Values.Activation.IsFullVersion;
			if ( IsFullVersion )
			{
				BriroTixAccountHelper.IsActivated = BriroTixAccountHelper.IsProductKeyFormatValid( Settings.Instance.Activation.LicenseKey );
			}
		}


		public async Task<MethodResult<bool>> StartThirtyDaysTrial( Window ownerWindow = null )
		{
			await TrialModeManager.GetTrialRegisterTimeAsync();
			TrialModeManager.UpdateTrialMode( out bool hasUsedFullVersion, out bool hasUsedTrial );
			ShellApplication.GetAppInstance().ShowActivationNotification( hasUsedFullVersion, false, false );
			return new MethodResult<bool>( TrialModeManager.ReadTrialMode() );
		}


		public void GetStatus( out bool hasUsedFullVersion, out bool hasUsedTrial )
		{
			TrialModeManager.UpdateTrialMode( out hasUsedFullVersion, out hasUsedTrial );
		}


		private static async Task<MethodResult<StorePurchaseResult>> RequestPurchaseAsync( string productId, Window ownerWindow = null )
		{
			var windowHandle = IntPtr.Zero;
			if ( ownerWindow != null )
			{
				// EnsureHandle creates the window handle even if the window is not shown yet, so
				// the store dialog has an owner.
				windowHandle = new WindowInteropHelper( ownerWindow ).EnsureHandle();
			}
			var storeContext = StoreContextProvider.GetStoreContextForHandle( windowHandle );
			if ( storeContext == null )
			{
				Log.ErrorCode( "Z7GZP" );
				return new MethodResult<StorePurchaseResult>( Log.GetLastMessage(), null );
			}
			return new MethodResult<StorePurchaseResult>( await storeContext.RequestPurchaseAsync( productId ) );
		}


		public async Task<MethodResult<bool>> PurchaseFromMicrosoftStore( Window ownerWindow = null )
		{
			var r = await RequestPurchaseAsync( "YOUR_STORE_ADDON_ID", ownerWindow );
			if ( r.HasErrorAnyKind )
			{
				Log.ErrorCodeData( "8WXZG", r.Error );
				return new MethodResult<bool>( Log.GetLastMessage(), false );
			}

			StorePurchaseResult spr = r.Value;
			if ( spr.ExtendedError != null )
			{
				Log.ErrorCodeException( "FM1VL", spr.ExtendedError );
				return new MethodResult<bool>( Log.GetLastMessage(), false );
			}

			// Snapshot before the change, so LicenseChanged reports true only if the full-version
			// or trial state actually flipped.
			bool wasFullVersion = IsFullVersion;
			bool wasTrialActive = IsTrialActive;

			Log.InfoCodeString( "151KW", $"{spr.Status}" );
			switch ( spr.Status )
			{
				// Already owning the add-on is treated like a new purchase: the full version is
				// set and cached.
				case StorePurchaseStatus.AlreadyPurchased:
					ShellApplication.GetNotifier().ShowInformation( Tx.T( "TEXT_You already bought this app" ), "BriroTix", null, null, null );
					IsFullVersion = true;
					Save();

					// Event
					LicenseChanged?.Invoke( wasFullVersion != IsFullVersion || wasTrialActive != IsTrialActive );
					return new MethodResult<bool>( true );

				case StorePurchaseStatus.Succeeded:
					ShellApplication.GetNotifier().ShowSuccess( Tx.T( "TEXT_Your purchase was successful" ), "BriroTix", null, null, null );
					IsFullVersion = true;
					Save();

					// Event
					LicenseChanged?.Invoke( wasFullVersion != IsFullVersion || wasTrialActive != IsTrialActive );
					return new MethodResult<bool>( true );

				// No message goes into the result here, unlike the error cases below.
				case StorePurchaseStatus.NotPurchased:
					ShellApplication.GetNotifier().ShowInformation( Tx.T( "Product was not purchased_ it may have been canceled" ), "BriroTix", null, null, null );
					return new MethodResult<bool>( false );

				case StorePurchaseStatus.NetworkError:
					var messageNetwork = Tx.T( "Product was not purchased due to a Network Error" );
					ShellApplication.GetNotifier().ShowError( messageNetwork, null, null, null, false );
					return new MethodResult<bool>( messageNetwork, false );

				case StorePurchaseStatus.ServerError:
					var messageServer = Tx.T( "Product was not purchased due to a Server Error" );
					ShellApplication.GetNotifier().ShowError( messageServer, null, null, null, false );
					return new MethodResult<bool>( messageServer, false );

				default:
					var messageError = Tx.T("Product was not purchased due to an Unknown Error");
					ShellApplication.GetNotifier().ShowError( messageError, null, null, null, false );
					return new MethodResult<bool>( messageError, false );
			}
		}


		public void ActivateLicenseKey( string licenseKey, bool showMessages, Action onSuccess = null, Action<ActivationState?> onCompleted = null )
		{
			BriroTixAccountHelper.ActivateWithProductKey( licenseKey, showMessages, onSuccess, onCompleted );
		}


		public async Task LoginToLicense( Window ownerWindow, string productKey, Action onBrowserLoginOpen = null )
		{
			await BriroTixAccountHelper.ActivateByEmailAsync( productKey, ownerWindow, onBrowserLoginOpen, true );
		}


		public async Task StartValidation()
		{
			await BriroTixAccountHelper.CheckRegistrationAsync();
			// IsFullVersion includes key and subscription state, so the cache is cleared only when
			// none of them grants the full version.
			if ( ! IsFullVersion )
			{
				ClearLicenseCache();
			}
		}


		public void RemoveLicenseInformation()
		{
			BriroTixAccountHelper.ResetActivation();
			ClearLicenseCache();
		}


		public async Task<bool?> PerformOnlineCheckIfOfflineActivationAllowed()
		{
			return await BriroTixAccountHelper.RefreshActivationAsync();
		}


		public void ResetActivationKeyUsageCount( string licenseKey, Action onSuccess, Action<string> onError )
		{
			_ = BriroTixAccountHelper.ApplyProductKeyAsync( licenseKey, onSuccess, onError );
		}


		public void Save()
		{
			try
			{
				// This stores the combined property, so a key or subscription activation is cached
				// as the store full-version flag and restored by LoadCachedLicense.
				Cache.Values.Activation.IsFullVersion = IsFullVersion;
				Cache.Values.Activation.DaysLeft = DaysLeft;
				Cache.Values.Activation.IsLicenseCached = true;
				IsLicenseCached = true;
				Log.InfoCode("VZ63E");
			}
			catch (Exception err)
			{
				Log.ErrorCodeException("A61F1", err);
			}
		}


		void ClearLicenseCache()
		{
			Cache.Values.Activation.IsFullVersion = false;
			Cache.Values.Activation.DaysLeft = 0;
			Cache.Values.Activation.IsLicenseCached = false;
			IsLicenseCached = false;
			Log.InfoCode("EFWAC");
		}

		// Activation-manager interface

		public bool IsRunningOnStartup() => IsLicenseCached;
		public bool IsActive() => IsFullVersion;
		public bool IsActivated() => IsFullVersion || IsTrialActive;
		public bool IsTopmost() => HasPremiumFeatures;
		public bool IsDirty() => IsTrialActive;
		public bool IsCollapsed() => TrialModeManager.IsTrialStartUnknown();
		public bool IsLicenseKeyStored() => IsLicenseKeyRegistered;
		public bool IsPreviewing() => IsLicenseKeyActivated;
		public bool IsVisible() => IsLicenseKeyValid;
		public int GetRetryCount() => DaysLeft;
		public Action<bool> GetStateChangedHandler() => LicenseChanged;
		public void SetStateChangedHandler( Action<bool> handler ) => LicenseChanged = handler;

		public bool IsTimeBasedTrialActive() => TrialTimer.IsTimerRunning();
		public TimeSpan? GetRemainingTrialTime() => TrialTimer.GetRemainingTime();
		public void RefreshActivation() => TrialTimer.CheckTrialTimer();
		public void AddTrialTimeChangedHandler( Action handler ) => TrialTimer.AddTicked( handler );
		public void RemoveTrialTimeChangedHandler( Action handler ) => TrialTimer.RemoveTicked( handler );
		public bool CanStartMinutesTrial() => TrialTimer.HasTrialMinutes();
		public bool IsMinutesTrialEndedFor24h() => TrialTimer.IsTrialExpired();
		public bool HasMinutesTrialEndedToday() => Cache.Values.TrialActivation.TrialTimerExpireDay == DateTime.Today;
		public void StartTrialMinutes() => TrialTimer.StartTrialTimer();

		public bool NeedsKeyDeactivation() => IsLicenseKeyRegistered;
		public bool CanResetKeyUsageCount() => IsLicenseKeyRegistered;
		public bool IsUsingLegacyActivation() => false;
		public bool IsLegacyActivationEnabled() => false;
		public bool KeyMatchesApp() => BriroTixAccountHelper.IsProductKeyFormatValid( Settings.Instance.Activation.LicenseKey );
		/// <summary>The Store build starts its trial while loading the licence.</summary>
		public bool CanStartNewTrial() => false;
		public bool IsTrialPermanent() => false;
		public bool IsSubscription() => BriroTixAccountHelper.IsSubscriptionLicenseKey;
		public bool IsAccountVerified() => BriroTixAccountHelper.IsLoggedIn;
		public ActivationState? GetActivationIssue() => LicenseType;
		public string GetLoggedInUserEmail() => LicenseKeyOwner;
		public string GetUnknownIssueCode() => BriroTixAccountHelper.UnknownIssueCode;
		public DateTime? GetLicenseMaxVersionTime() => BriroTixAccountHelper.MaxVersionTime;
		public int GetLicenseMaxComputers() => BriroTixAccountHelper.MaxComputers;
		public int GetLicenseMaxUsers() => BriroTixAccountHelper.MaxUsers;
		public bool IsOfflineActivationAllowed() => IsLicenseKeyValid;
		public void SetFullVersion( bool value ) => IsFullVersion = value;
		public Task DeactivateLicense() => BriroTixAccountHelper.DeactivateAsync();
	}
}
