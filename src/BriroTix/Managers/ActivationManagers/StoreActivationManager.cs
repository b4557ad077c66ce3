using A4nc;
using A4OQ;
using F4cR;
using I4sO;
using J4Ot;
using q4Or;
using S3;
using Sum;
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
using CacheActivation = BriroTix.Cache.Values.Activation;

namespace BriroTix.Managers.ActivationManagers
{
	public partial class StoreActivationManager : d4Ou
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
		public bool IsFullVersion { get => isFullVersion || IsLicenseKeyActivated || IsSubscriptionActive; set => isFullVersion = value; }

		public D4OB? LicenseType => G4cg.a4cM();
		public bool IsLicenseKeyValid => G4cg.f4cj();
		public string LicenseKeyOwner => G4cg.k4cJ();
		public bool IsLicenseKeyRegistered => G4cg.s4c1();
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the stored store flag grants premium features only
		/// while no subscription is active. It reads the field, not the combined property.
		/// </summary>
		public bool HasPremiumFeatures => IsTrialActive || IsLicenseKeyActivated || isFullVersion && !IsSubscriptionActive;
		public bool IsLicenseKeyActivated => G4cg.K4cD();
		public bool IsSubscriptionActive => G4cg.E4ct();
		public DateTime? LicenseExpirationDate => G4cg.f4cm();
		public bool IsTrialActive => K4nO.g4nS() && !IsFullVersion;
		public int DaysLeft => K4nO.H4nN();
		public int TrialDays => 30;

		public bool IsLicenseKeyExpired => G4cg.g4cB();
		public bool IsLicenseKeyBlocked => G4cg.g4cw();
		public int LicenseKeyActivations => G4cg.z4ci();
		public int LicenseKeyMaxActivations => G4cg.d4c8();


		public bool CanPurchase => true;
		public bool IsTrialExpired => K4nO.V4nx() && !IsFullVersion;
		public bool ShouldAskForRating => true;
		public bool IsLoginRequiredForPurchase => true;
		public bool IsLoginRequiredForSync => true;
				
		public bool HasScheduledTransaction => false;
		public bool IsScheduledTransactionPending => false;


		// Constructors

		public StoreActivationManager()
		{
			// The cached state is used until CheckLicenseAsync runs, so features are available
			// before the store answers.
			if ( CacheActivation.IsLicenseCached )
			{
				// Copy cached license status from last run

				IsFullVersion = CacheActivation.IsFullVersion;
				IsLicenseCached = true;
			}
		}


		// Public methods

		async Task SyncWithStoreAsync()
		{
			var dd = await CheckLicenseAsync();
			if ( ! dd.q4OE() )
			{
				Log.ErrorCodeData( "USOGZ", dd.o4O9() );
			}
		}

		private void OnOfflineLicensesChanged( StoreContext sender, object args ) => SyncWithStoreAsync().GetAwaiter().GetResult();

		private static async Task<List<StoreProduct>> GetDurableProductsAsync( StoreContext storeContext = null )
		{
			if ( storeContext == null )
			{
				storeContext = vuF.xuf( IntPtr.Zero );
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


		public async Task<U4Ob> CheckLicenseAsync()
		{
			var _ = new U4Ob();

			bool updated = false;

			if ( Settings.mqb().Activation.LicenseKey != null )
			{
				Log.InfoCode( "7AZLH" );
				try
				{
					var licenseResult = await G4cg.k4cn();
					// A positive key result returns at once, skipping the store check, the trial
					// check and the cache save below.
					if ( licenseResult.z4gN() )
					{
						_.b4OI( true );
						Log.InfoCode( "GJGAP" );

						return _;
					} else if ( licenseResult.W4gc() )
					{
						// Setting updated skips both the store query and the trial check.
						updated = true;
						_.D4O6( licenseResult.t4gn() );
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
						IsFullVersion = await o4cX();
						if ( IsFullVersion )
						{
							G4cg.O4co( false );
						}

						Log.InfoCodeBool( "Y8Q9L", IsFullVersion );
					} catch ( Exception err )
					{
						Log.ErrorCode( "KXYMI" );
						_.D4O6( err.Message );
					}
				}

				// Trial state is evaluated only when neither the key nor the store granted the
				// full version.
				if ( ! IsFullVersion )
				{
					Log.InfoCode( "3R5SL" );
					K4nO.M4ng();

					var fullyCachedData = await K4nO.h4nR();

					K4nO.u4nA( out bool hasUsedFullAndIsNotDeviceOwner, out bool hasUsedTrialAndIsNotDeviceOwner );
					_.i4OL( fullyCachedData.C4n1() || hasUsedFullAndIsNotDeviceOwner || hasUsedTrialAndIsNotDeviceOwner );
					_.u4OF( hasUsedTrialAndIsNotDeviceOwner );
				}
			}

			Log.InfoCode( "58LFF" );
			_.r4Os( true );

			// Updated cached license info for next run
			SaveLicenseCache();
			Log.InfoCodeString( "P7743", $"{HasPremiumFeatures},{IsLicenseKeyActivated},{IsTrialActive},{_.N4OU()},{_.U4OH()}" );

			return _;
		}


		public void LoadCachedLicense()
		{
			K4nO.b4nn();
			IsFullVersion = CacheActivation.IsFullVersion;
			if ( IsFullVersion )
			{
				G4cg.O4co( G4cg.w4cp( Settings.mqb().Activation.LicenseKey ) );
			}
		}


		public async Task<b4s2<bool>> StartTrialAsync( Window ownerWindow = null )
		{
			await K4nO.h4nR();
			K4nO.u4nA( out bool hasUsedFullVersion, out bool hasUsedTrial );
			YA.J4W().VV( hasUsedFullVersion, false, false );
			return new b4s2<bool>( K4nO.g4nS() );
		}


		public void GetUsageHistory( out bool hasUsedFullVersion, out bool hasUsedTrial )
		{
			K4nO.u4nA( out hasUsedFullVersion, out hasUsedTrial );
		}


		private static async Task<b4s2<StorePurchaseResult>> RequestPurchaseAsync( string productId, Window ownerWindow = null )
		{
			var windowHandle = IntPtr.Zero;
			if ( ownerWindow != null )
			{
				// EnsureHandle creates the window handle even if the window is not shown yet, so
				// the store dialog has an owner.
				windowHandle = new WindowInteropHelper( ownerWindow ).EnsureHandle();
			}
			var storeContext = vuF.xuf( windowHandle );
			if ( storeContext == null )
			{
				Log.ErrorCode( "Z7GZP" );
				return new b4s2<StorePurchaseResult>( Log.GetLastMessage(), null );
			}
			return new b4s2<StorePurchaseResult>( await storeContext.RequestPurchaseAsync( productId ) );
		}


		public async Task<b4s2<bool>> PurchaseAsync( Window ownerWindow = null )
		{
			var r = await RequestPurchaseAsync( "YOUR_STORE_ADDON_ID", ownerWindow );
			if ( r.Y4st() )
			{
				Log.ErrorCodeData( "8WXZG", r.H4sx() );
				return new b4s2<bool>( Log.GetLastMessage(), false );
			}

			StorePurchaseResult spr = r.Value;
			if ( spr.ExtendedError != null )
			{
				Log.ErrorCodeException( "FM1VL", spr.ExtendedError );
				return new b4s2<bool>( Log.GetLastMessage(), false );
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
					YA.K45().jWD( Tx.T( "TEXT_You already bought this app" ), "BriroTix", null, null, null );
					IsFullVersion = true;
					SaveLicenseCache();

					// Event
					LicenseChanged?.Invoke( wasFullVersion != IsFullVersion || wasTrialActive != IsTrialActive );
					return new b4s2<bool>( true );

				case StorePurchaseStatus.Succeeded:
					YA.K45().OWo( Tx.T( "TEXT_Your purchase was successful" ), "BriroTix", null, null, null );
					IsFullVersion = true;
					SaveLicenseCache();

					// Event
					LicenseChanged?.Invoke( wasFullVersion != IsFullVersion || wasTrialActive != IsTrialActive );
					return new b4s2<bool>( true );

				// No message goes into the result here, unlike the error cases below.
				case StorePurchaseStatus.NotPurchased:
					YA.K45().jWD( Tx.T( "Product was not purchased_ it may have been canceled" ), "BriroTix", null, null, null );
					return new b4s2<bool>( false );

				case StorePurchaseStatus.NetworkError:
					var messageNetwork = Tx.T( "Product was not purchased due to a Network Error" );
					YA.K45().vW0( messageNetwork, null, null, null, false );
					return new b4s2<bool>( messageNetwork, false );

				case StorePurchaseStatus.ServerError:
					var messageServer = Tx.T( "Product was not purchased due to a Server Error" );
					YA.K45().vW0( messageServer, null, null, null, false );
					return new b4s2<bool>( messageServer, false );

				default:
					var messageError = Tx.T("Product was not purchased due to an Unknown Error");
					YA.K45().vW0( messageError, null, null, null, false );
					return new b4s2<bool>( messageError, false );
			}
		}


		public void ActivateLicenseKey( string licenseKey, bool showMessages, Action onSuccess = null, Action<D4OB?> onCompleted = null )
		{
			G4cg.A4cN( licenseKey, showMessages, onSuccess, onCompleted );
		}


		public async Task LoginAsync( Window ownerWindow, string productKey, Action onBrowserLoginOpen = null )
		{
			await G4cg.j4cW( productKey, ownerWindow, onBrowserLoginOpen, true );
		}


		public async Task RefreshLicenseKeyAsync()
		{
			await G4cg.B4cS();
			// IsFullVersion includes key and subscription state, so the cache is cleared only when
			// none of them grants the full version.
			if ( ! IsFullVersion )
			{
				ClearLicenseCache();
			}
		}


		public void ResetLicense()
		{
			G4cg.O4ca();
			ClearLicenseCache();
		}


		public async Task SyncLicenseKeyAsync()
		{
			await G4cg.Y4cA();
		}


		public async Task<bool> ValidateLicenseKeyAsync()
		{
			return await G4cg.z4c3();
		}


		public void DeactivateLicenseKey( string licenseKey, Action onSuccess, Action<string> onError )
		{
			G4cg.X4c5( licenseKey, onSuccess, onError );
		}


		void SaveLicenseCache()
		{
			try
			{
				// This stores the combined property, so a key or subscription activation is cached
				// as the store full-version flag and restored by LoadCachedLicense.
				CacheActivation.IsFullVersion = IsFullVersion;
				CacheActivation.DaysLeft = DaysLeft;
				CacheActivation.IsLicenseCached = true;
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
			CacheActivation.IsFullVersion = false;
			CacheActivation.DaysLeft = 0;
			CacheActivation.IsLicenseCached = false;
			IsLicenseCached = false;
			Log.InfoCode("EFWAC");
		}
	}
}
