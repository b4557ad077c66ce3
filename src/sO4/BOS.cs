using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Unclassified.TxLib;

namespace sO4
{
	/// <summary>
	/// Holds the shrink state of one window: its original placement, the preview box geometry, crop
	/// edges and feature flags. It persists that state as window properties so it can be rebuilt.
	/// </summary>
	public class BOS
	{
		private const uint WS_MAXIMIZE = 0x01000000u;

		private readonly TkT.MkH windowItem;

		private maW.Taw shrinkBox;

		private FWV.bWc cropEditor;

		private bool showOriginalWindow;

		private bool isShrunk;

		private bool keepResizeRatio;

		private bool livePreview;

		private int windowX;

		private int windowY;

		private int windowWidth;

		private int windowHeight;

		public HzD.gzJ Eo8;

		private bool mouseInteract;

		private int cropLeft;

		private int cropTop;

		private int cropRight;

		private int cropBottom;

		private bool isCropped;

		private bool interactReadMode;

		private bool originalHidden;

		private bool autoPosition;

		private bool showTitlebar;

		private bool alwaysShowTitlebar;

		private bool smartDrag;

		private bool hookInstalled;

		private double scaleX;

		private double scaleY;

		private int clientWidth;

		private int clientHeight;

		private int frameOffsetX;

		private int frameOffsetY;

		private static readonly vrgJ.Vrga Log;

		/// <summary>
		/// Every open box across all instances. CenterOverWindow checks it to avoid stacking boxes,
		/// and pUy searches it.
		/// </summary>
		private static readonly List<maW.Taw> ShrinkBoxes;

		private static readonly List<maW.Taw> MarkedShrinkBoxes;

		private frVs.TrVZ.bryq lastMonitor = new frVs.TrVZ.bryq();

		private static int hiddenX;

		private static int hiddenY;

		private bool wasMaximized;

		private bool positioned;

		private bool restoring;

		private bool settingsLoaded;

		private double boxWidth;

		private double boxHeight;

		private double boxLeft;

		private double boxTop;

		private double minBoxWidth;

		private double minBoxHeight;

		private double baseBoxSize;

		private frVs.TrVZ.ArYT originalRect;

		private frVs.TrVZ.bryq currentMonitor;

		private frVs.TrVZ.ArYT lastOriginalRect;

		private uint windowThreadId;

		private bool boxMoved;

		private int lastBoxLeft;

		private int lastBoxTop;

		private iOy.EOI itemActions;

		/// <summary>
		/// Snapshot of crop and box geometry, so the crop can be restored after ratio changes or
		/// the editor is cancelled.
		/// </summary>
		private CropState savedCrop;

		public TkT.MkH mUu()
		{
			return this.windowItem;
		}

		public maW.Taw DUv()
		{
			return this.shrinkBox;
		}

		private void SetShrinkBox(maW.Taw value)
		{
			this.shrinkBox = value;
		}

		public FWV.bWc cUd()
		{
			return this.cropEditor;
		}

		private void SetCropEditor(FWV.bWc value)
		{
			this.cropEditor = value;
		}

		public bool bUT()
		{
			return this.showOriginalWindow;
		}

		private void SetShowOriginalWindow(bool value)
		{
			this.showOriginalWindow = value;
		}

		public bool PUB()
		{
			return this.isShrunk;
		}

		private void SetShrunk(bool value)
		{
			this.isShrunk = value;
		}

		public bool dUG()
		{
			return this.keepResizeRatio;
		}

		private void SetKeepResizeRatio(bool value)
		{
			this.keepResizeRatio = value;
		}

		public bool IUj()
		{
			return this.livePreview;
		}

		private void SetLivePreview(bool value)
		{
			this.livePreview = value;
		}

		public int YUF()
		{
			return this.windowX;
		}

		private void SetWindowX(int value)
		{
			this.windowX = value;
		}

		public int KUM()
		{
			return this.windowY;
		}

		private void SetWindowY(int value)
		{
			this.windowY = value;
		}

		public int XQx()
		{
			return this.windowWidth;
		}

		private void SetWindowWidth(int value)
		{
			this.windowWidth = value;
		}

		public int pQN()
		{
			return this.windowHeight;
		}

		private void SetWindowHeight(int value)
		{
			this.windowHeight = value;
		}

		public bool pQI()
		{
			return this.mouseInteract;
		}

		private void SetMouseInteract(bool value)
		{
			this.mouseInteract = value;
		}

		public int SQP()
		{
			return this.cropLeft;
		}

		public void aQL(int value)
		{
			this.cropLeft = value;
		}

		public int UQp()
		{
			return this.cropTop;
		}

		public void UQ5(int value)
		{
			this.cropTop = value;
		}

		public int JQZ()
		{
			return this.cropRight;
		}

		public void OQs(int value)
		{
			this.cropRight = value;
		}

		public int RQb()
		{
			return this.cropBottom;
		}

		public void XQ0(int value)
		{
			this.cropBottom = value;
		}

		public bool GQl()
		{
			return this.SQP() + this.UQp() + this.JQZ() + this.RQb() > 0;
		}

		public bool EQ4()
		{
			return this.isCropped;
		}

		public void FQm(bool value)
		{
			this.isCropped = value;
		}

		public bool EQw()
		{
			return this.cUd() != null;
		}

		public bool SQX()
		{
			return this.interactReadMode;
		}

		public void yQO(bool value)
		{
			this.interactReadMode = value;
		}

		public bool SQQ()
		{
			return this.originalHidden;
		}

		private void SetOriginalHidden(bool value)
		{
			this.originalHidden = value;
		}

		public bool zQJ()
		{
			return this.autoPosition;
		}

		private void SetAutoPosition(bool value)
		{
			this.autoPosition = value;
		}

		public bool VQ3()
		{
			return this.showTitlebar;
		}

		public void MQv(bool value)
		{
			this.showTitlebar = value;
		}

		public bool tQq()
		{
			return this.alwaysShowTitlebar;
		}

		private void SetAlwaysShowTitlebar(bool value)
		{
			this.alwaysShowTitlebar = value;
		}

		public bool UQH()
		{
			return this.smartDrag;
		}

		public void bQT(bool value)
		{
			this.smartDrag = value;
		}

		public bool XQ7()
		{
			return this.hookInstalled;
		}

		private void SetHookInstalled(bool value)
		{
			this.hookInstalled = value;
		}

		public double EQi()
		{
			return this.scaleX;
		}

		private void SetScaleX(double value)
		{
			this.scaleX = value;
		}

		public double oQf()
		{
			return this.scaleY;
		}

		private void SetScaleY(double value)
		{
			this.scaleY = value;
		}

		public int iQ6()
		{
			return this.clientWidth;
		}

		private void SetClientWidth(int value)
		{
			this.clientWidth = value;
		}

		public int WQt()
		{
			return this.clientHeight;
		}

		private void SetClientHeight(int value)
		{
			this.clientHeight = value;
		}

		public int xQz()
		{
			return this.frameOffsetX;
		}

		private void SetFrameOffsetX(int value)
		{
			this.frameOffsetX = value;
		}

		public int qog()
		{
			return this.frameOffsetY;
		}

		private void SetFrameOffsetY(int value)
		{
			this.frameOffsetY = value;
		}

		public BOS(TkT.MkH window, bool restore = false)
		{
			this.windowItem = window;
			this.LoadSettings();
			this.settingsLoaded = true;
			this.restoring = restore;
			// Restore mode rebuilds the state from window properties and marks the window as
			// already shrunk. tOo then skips capturing and repositioning.
			if (restore)
			{
				this.LoadFromWindowProperties();
				this.SaveCropState();
				this.lUP();
				this.SetShrunk(true);
			}
		}

		public static BOS YOm(TkT.MkH window)
		{
			// Only a window carrying the enabled property yields an instance. It is built in
			// restore mode from the stored values.
			if (IntPtr.Zero.Equals(frVs.TrVZ.drIv(window.JBX(), "PROP_BRIROTIX_SHRINK_ENABLED")))
			{
				return null;
			}
			return new BOS(window, true);
		}

		public void dOe()
		{
			// Properties are written only for a shrunk window that is not in the middle of a
			// restore. They let YOm rebuild this state later from the window itself.
			if (this.restoring)
			{
				return;
			}
			if (!this.PUB())
			{
				return;
			}
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_ENABLED", new IntPtr(1));
			if (this.mUu().Xii())
			{
				frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON", new IntPtr(1));
			}
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW", new IntPtr(this.IUj() ? 1 : 0));
			if (this.wasMaximized)
			{
				frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_MAXIMIZED", new IntPtr(1));
			}
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_X_POS", new IntPtr(this.DUv().fJw()));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS", new IntPtr(this.DUv().gJO()));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE", new IntPtr((int)ercf.brc2.ercF(this.DUv().yJo())));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE", new IntPtr((int)ercf.brc2.QrcM(this.DUv().eJD())));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_X_POS", new IntPtr(this.YUF()));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS", new IntPtr(this.KUM()));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE", new IntPtr(this.XQx()));
			frVs.TrVZ.RrI3(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE", new IntPtr(this.pQN()));
		}

		private void LoadFromWindowProperties()
		{
			this.SetLivePreview(frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW") != IntPtr.Zero);
			this.mUu().RiG(frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON") != IntPtr.Zero);
			this.SetWindowX(frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_X_POS").ToInt32());
			this.SetWindowY(frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS").ToInt32());
			this.SetWindowWidth(frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE").ToInt32());
			// A missing or zero stored window size falls back to 400.
			if (this.XQx() <= 0)
			{
				this.SetWindowWidth(400);
			}
			this.SetWindowHeight(frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE").ToInt32());
			if (this.pQN() <= 0)
			{
				this.SetWindowHeight(400);
			}
			this.originalRect = new frVs.TrVZ.ArYT(this.YUF(), this.KUM(), this.YUF() + this.XQx(), this.KUM() + this.pQN());
			this.wasMaximized = (frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_MAXIMIZED") != IntPtr.Zero);
			this.boxLeft = (double)frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_X_POS").ToInt32();
			this.boxTop = (double)frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS").ToInt32();
			this.boxWidth = (double)frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE").ToInt32();
			if (this.boxWidth <= 0.0)
			{
				this.boxWidth = 0.0;
			}
			this.boxHeight = (double)frVs.TrVZ.drIv(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE").ToInt32();
			if (this.boxWidth <= 0.0)
			{
				this.boxHeight = 0.0;
			}
		}

		private void ClearWindowProperties()
		{
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_ENABLED");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_OLD_EX_STYLE");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_X_POS");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_X_POS");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE");
			frVs.TrVZ.GrIn(this.mUu().JBX(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE");
		}

		private void LoadSettings()
		{
			this.SetShowOriginalWindow(BriroTix.Settings.gcc().Features.Shrink.ShowOriginalWindow);
			// When this check fails, only ShowOriginalWindow is loaded and the other flags keep
			// their current values.
			if (!Ss.aZ.cr4().GrbW())
			{
				return;
			}
			// Per-window settings from vBH take precedence over the global Shrink settings.
			if (this.mUu().Whn())
			{
				this.SetKeepResizeRatio(this.mUu().vBH().FeaturesSettings.ShrinkMode.KeepResizeRatio);
				this.SetLivePreview(this.mUu().vBH().FeaturesSettings.ShrinkMode.EnableLivePreview);
				this.SetMouseInteract(this.mUu().vBH().FeaturesSettings.ShrinkMode.EnableMouseInteract);
				this.bQT(this.mUu().vBH().FeaturesSettings.ShrinkMode.EnableSmartDrag);
				this.yQO(this.mUu().vBH().FeaturesSettings.ShrinkMode.EnableInteractReadMode);
			}
			else
			{
				this.SetLivePreview(BriroTix.Settings.gcc().Features.Shrink.EnableLivePreview);
				this.SetKeepResizeRatio(BriroTix.Settings.gcc().Features.Shrink.KeepResizeRatio);
				this.bQT(BriroTix.Settings.gcc().Features.Shrink.EnableSmartDrag);
				this.yQO(BriroTix.Settings.gcc().Features.Shrink.EnableInteractReadMode);
				if (BriroTix.Settings.gcc().Features.Shrink.EnableMouseInteract)
				{
					if (BriroTix.Settings.gcc().Features.Shrink.EnableInteractForSpecificApps)
					{
						// Mouse interaction is limited to the listed apps, matched to GBJ
						// case-insensitively in the current culture.
						this.SetMouseInteract(BriroTix.Settings.gcc().Features.Shrink.MouseInteractApps.Any(delegate(string x)
						{
							return string.Equals(x, this.mUu().GBJ(), StringComparison.CurrentCultureIgnoreCase);
						}));
					}
					else
					{
						this.SetMouseInteract(true);
					}
				}
				else
				{
					this.SetMouseInteract(false);
				}
			}
			this.SetAutoPosition(BriroTix.Settings.gcc().Features.Shrink.AutoPosition);
			this.MQv(BriroTix.Settings.gcc().Features.Shrink.ShowTitlebar);
			this.SetAlwaysShowTitlebar(BriroTix.Settings.gcc().Features.Shrink.AlwaysShowTitleBar);
		}

		public iOy.EOI COO()
		{
			if (this.itemActions != null)
			{
				return this.itemActions;
			}
			this.itemActions = new iOy.EOI(this.mUu());
			return this.itemActions;
		}

		public void aOU()
		{
			// When the check passes, an existing box only gains live preview or ratio keeping,
			// never loses them. When it fails, both are switched off.
			if (Ss.aZ.cr4().GrbW())
			{
				if (this.DUv() != null)
				{
					if (!this.IUj() && BriroTix.Settings.gcc().Features.Shrink.EnableLivePreview)
					{
						this.mUN();
					}
					if (!this.dUG() && BriroTix.Settings.gcc().Features.Shrink.KeepResizeRatio)
					{
						this.zUV();
					}
					return;
				}
				this.SetLivePreview(BriroTix.Settings.gcc().Features.Shrink.EnableLivePreview);
				this.SetKeepResizeRatio(BriroTix.Settings.gcc().Features.Shrink.KeepResizeRatio);
				return;
			}
			else
			{
				if (this.DUv() != null)
				{
					if (this.IUj())
					{
						this.BUc();
					}
					if (this.dUG())
					{
						this.FUI();
						return;
					}
				}
				else
				{
					this.SetKeepResizeRatio(false);
					this.SetLivePreview(false);
					return;
				}
			}
		}

		public void bOQ()
		{
			// Forces tOo to reload settings on the next shrink.
			this.settingsLoaded = false;
		}

		public void tOo(Action onShrunk = null, Action<string> onError = null, bool reposition = true)
		{
			try
			{
				BOS.Log.Info("Start shrinking WindowItem");
				this.currentMonitor = this.mUu().liE().Info.aryd();
				// When restoring, originalRect already came from the window properties and must
				// not be overwritten by the current placement.
				if (!this.restoring)
				{
					frVs.TrVZ.XrYt placement = default(frVs.TrVZ.XrYt);
					frVs.TrVZ.ErIU(this.mUu().JBX(), ref placement);
					this.originalRect = placement.crPc;
				}
				if (!this.settingsLoaded)
				{
					this.LoadSettings();
				}
				// A second call while a box exists does nothing more. The placement captured above
				// is still refreshed, though.
				if (this.DUv() != null)
				{
					return;
				}
				this.SetShrinkBox(new maW.Taw(this));
				// A zero width or height means no usable saved size, as with missing restore
				// properties. The configured default is then used for both sides. The min size and
				// base size are taken from the new box before pa7 sizes it.
				if (this.boxWidth == 0.0 || this.boxHeight == 0.0)
				{
					this.boxHeight = (this.boxWidth = (double)BriroTix.Settings.gcc().Features.Shrink.ShrinkDefaultSize);
					this.baseBoxSize = this.DUv().Width;
					this.minBoxHeight = (this.minBoxWidth = this.DUv().Width);
					this.lastMonitor = this.mUu().liE().Info.aryd();
				}
				if (this.restoring)
				{
					this.minBoxHeight = (this.minBoxWidth = ercf.brc2.ercF(this.DUv().Width));
					this.baseBoxSize = this.minBoxWidth;
				}
				if (reposition && !this.restoring)
				{
					if (this.dUG() && (this.XQx() != this.mUu().sB2() || this.pQN() != this.mUu().IB9()))
					{
						this.FitBoxToWindow();
					}
					// The box is recentred on the first shrink, or when its last rectangle no
					// longer lies on any monitor (YrVa returned zero).
					bool needsPosition = !this.positioned;
					if (!needsPosition)
					{
						frVs.TrVZ.ArYT boxRect = new frVs.TrVZ.ArYT((int)this.boxLeft, (int)this.boxTop, (int)(this.boxLeft + this.boxWidth), (int)(this.boxTop + this.boxHeight));
						if (frVs.TrVZ.YrVa(ref boxRect, frVs.TrVZ.Rry6.IrvP).Equals(IntPtr.Zero))
						{
							needsPosition = true;
						}
					}
					if (needsPosition)
					{
						this.CenterOverWindow();
						this.positioned = true;
					}
					this.SetWindowX(this.mUu().qBk());
					this.SetWindowY(this.mUu().zBh());
					this.SetWindowWidth(this.mUu().sB2());
					this.SetWindowHeight(this.mUu().IB9());
				}
				this.UpdateMinSize(null);
				// If the window moved to another monitor since the box was last shown, the box is
				// shifted by the same origin difference and then clamped inside the new monitor.
				// Example: box left 100 with origins 0 -> 1920 becomes 2020.
				if (this.lastMonitor.cryH.Left != this.currentMonitor.cryH.Left || this.lastMonitor.cryH.Top != this.currentMonitor.cryH.Top)
				{
					this.boxLeft += (double)(this.currentMonitor.cryH.Left - this.lastMonitor.cryH.Left);
					this.boxTop += (double)(this.currentMonitor.cryH.Top - this.lastMonitor.cryH.Top);
					if (this.boxLeft < (double)this.currentMonitor.cryH.Left)
					{
						this.boxLeft = (double)this.currentMonitor.cryH.Left;
					}
					if (this.boxTop < (double)this.currentMonitor.cryH.Top)
					{
						this.boxTop = (double)this.currentMonitor.cryH.Top;
					}
					if (this.boxLeft + this.boxWidth > (double)this.currentMonitor.cryH.Right)
					{
						this.boxLeft = (double)this.currentMonitor.cryH.Right - this.boxWidth;
					}
					if (this.boxTop + this.boxHeight > (double)this.currentMonitor.cryH.Bottom)
					{
						this.boxTop = (double)this.currentMonitor.cryH.Bottom - this.boxHeight;
					}
				}
				string error;
				// When pa7 fails, the new box is discarded and onError gets the message. Nothing
				// is thrown and the original window is left as it was.
				if (!this.DUv().pa7(this.boxLeft, this.boxTop, this.boxWidth, this.boxHeight, out error))
				{
					this.DUv().Close();
					this.SetShrinkBox(null);
					if (onError != null)
					{
						onError(error);
					}
					return;
				}
				// This position snapshot is what XOK compares against to detect that the user
				// moved the box.
				this.lastBoxLeft = (int)this.DUv().Left;
				this.lastBoxTop = (int)this.DUv().Top;
				if (!this.bUT())
				{
					bool preview = this.IUj();
					if (!this.restoring)
					{
						// If hiding the original fails, live preview is switched off and the
						// window is minimized instead.
						if (preview)
						{
							preview = this.HideOriginalWindow(false);
							this.SetLivePreview(preview);
						}
						if (!preview)
						{
							this.MinimizeOriginalWindow();
						}
					}
				}
				else
				{
					this.wasMaximized = ((this.mUu().WindowStyle & BOS.WS_MAXIMIZE) != 0u);
				}
				LjD.YjJ.Qj2();
				LjD.YjJ.W6W()?.krbI(this.DUv().PJ4());
				if (this.zQJ())
				{
					this.TOv();
				}
				if (this.VQ3())
				{
					this.qOJ();
					if (this.tQq())
					{
						this.xOu();
					}
				}
				if (this.IUj() && this.pQI())
				{
					this.fUL(null, null);
				}
				BOS.ShrinkBoxes.Add(this.DUv());
				if (this.mUu().ris())
				{
					BOS.MarkedShrinkBoxes.Add(this.DUv());
				}
				// Cleared only after everything succeeded. Until then dOe refuses to write
				// properties, so restored values are not overwritten half-way.
				this.restoring = false;
				if (onShrunk != null)
				{
					onShrunk();
				}
			}
			catch (Exception ex)
			{
				BOS.Log.Ergn(string.Format("Got error while trying to enable shrink mode. Reverting. Exception: {0}", ex), false);
				this.iOf();
				this.Stop(false, false, true);
				if (onError != null)
				{
					onError(ex.Message);
				}
				throw;
			}
		}

		public void kOa()
		{
			// Each toggle is applied only when the current state differs from the setting, so no
			// action runs twice.
			if (this.VQ3() != BriroTix.Settings.gcc().Features.Shrink.ShowTitlebar)
			{
				if (BriroTix.Settings.gcc().Features.Shrink.ShowTitlebar)
				{
					this.qOJ();
				}
				else
				{
					this.mOD();
				}
			}
			if (this.tQq() != BriroTix.Settings.gcc().Features.Shrink.AlwaysShowTitleBar)
			{
				if (BriroTix.Settings.gcc().Features.Shrink.AlwaysShowTitleBar)
				{
					this.xOu();
				}
				else
				{
					this.FO3();
				}
			}
			if (this.UQH() != BriroTix.Settings.gcc().Features.Shrink.EnableSmartDrag)
			{
				if (BriroTix.Settings.gcc().Features.Shrink.EnableSmartDrag)
				{
					this.tU5();
				}
				else
				{
					this.iUR();
				}
			}
			if (this.IUj() != BriroTix.Settings.gcc().Features.Shrink.EnableLivePreview)
			{
				if (BriroTix.Settings.gcc().Features.Shrink.EnableLivePreview)
				{
					this.mUN();
				}
				else
				{
					this.BUc();
				}
			}
			if (this.bUT() != BriroTix.Settings.gcc().Features.Shrink.ShowOriginalWindow)
			{
				if (BriroTix.Settings.gcc().Features.Shrink.ShowOriginalWindow)
				{
					this.iOf();
				}
				else
				{
					this.bO2();
				}
			}
			this.yQO(BriroTix.Settings.gcc().Features.Shrink.EnableInteractReadMode);
		}

		public void qOJ()
		{
			this.MQv(true);
			this.DUv().laU();
		}

		public void mOD()
		{
			this.MQv(false);
			this.DUv().naQ();
		}

		public void xOu()
		{
			this.SetAlwaysShowTitlebar(true);
			this.DUv().vao();
		}

		public void FO3()
		{
			this.SetAlwaysShowTitlebar(false);
			this.DUv().Vaa();
		}

		public void TOv()
		{
			LjD.YjJ.Qj2();
			// The 2-second delay runs on the background task. Eo8 prevents registering the same
			// box twice.
			XTg.nTr.PTY(delegate
			{
				Thread.Sleep(2000);
				if (!Ss.aZ.cr4().GrbW())
				{
					return;
				}
				this.SetAutoPosition(true);
				if (this.DUv() == null)
				{
					return;
				}
				if (this.Eo8 != null)
				{
					return;
				}
				this.Eo8 = LjD.YjJ.W6W()?.Wr81(this.DUv(), null, this.DUv().PJ4(), (int)this.boxLeft, (int)this.boxTop);
			}, true, false);
		}

		public void jOn()
		{
			// Clears the registration after the same delay, and only if one exists and the box is
			// still open.
			XTg.nTr.PTY(delegate
			{
				Thread.Sleep(2000);
				this.SetAutoPosition(false);
				if (this.Eo8 == null)
				{
					return;
				}
				if (this.DUv() == null)
				{
					return;
				}
				if (LjD.YjJ.W6W() != null)
				{
					LjD.YjJ.W6W().BrbV(this.DUv());
				}
				this.Eo8 = null;
			}, true, false);
		}

		public void bOq()
		{
			if (!this.PUB())
			{
				return;
			}
			this.iOf();
			this.SetShowOriginalWindow(true);
		}

		public void zOd()
		{
			if (this.PUB())
			{
				return;
			}
			this.bO2();
			this.SetShowOriginalWindow(false);
		}

		public void XOK()
		{
			if (this.EQ4())
			{
				this.vUl();
				this.SaveCropState();
			}
			if (this.DUv() != null)
			{
				// Any change since the last snapshot marks the box as moved. kUS and
				// ApplyCropRatio then keep the user's position.
				if (this.lastBoxLeft != (int)this.DUv().Left || this.lastBoxTop != (int)this.DUv().Top)
				{
					this.lastBoxLeft = (int)this.DUv().Left;
					this.lastBoxTop = (int)this.DUv().Top;
					this.boxMoved = true;
				}
			}
		}

		public void sOH()
		{
			if (this.Eo8 == null)
			{
				return;
			}
			frVs.TrVZ.ArYT rect = default(frVs.TrVZ.ArYT);
			frVs.TrVZ.srVK(this.DUv().PJ4(), ref rect);
			this.Eo8.nzq(rect.Left);
			this.Eo8.lzH(rect.Top);
			this.Eo8.YrbL(rect.Left);
			this.Eo8.prbp(rect.Top);
			this.Eo8.hrbR(rect.Right - rect.Left);
			this.Eo8.brbs(rect.Bottom - rect.Top);
		}

		private void SaveCropState()
		{
			this.savedCrop.Cropped = this.EQ4();
			// Geometry is captured only for a cropped box that exists. Otherwise only the flag is
			// updated and older geometry stays.
			if (this.EQ4() && this.DUv() != null)
			{
				this.savedCrop.Left = this.DUv().Left;
				this.savedCrop.Top = this.DUv().Top;
				this.savedCrop.Width = this.boxWidth;
				this.savedCrop.Height = this.boxHeight;
				this.savedCrop.MinWidth = this.minBoxWidth;
				this.savedCrop.MinHeight = this.minBoxHeight;
				this.savedCrop.CropLeft = this.SQP();
				this.savedCrop.CropTop = this.UQp();
				this.savedCrop.CropRight = this.JQZ();
				this.savedCrop.CropBottom = this.RQb();
			}
		}

		public void YOk()
		{
			// The position is taken only when WJb reports true; the size is always refreshed.
			if (this.DUv().WJb())
			{
				this.boxLeft = this.DUv().jJl().Left;
				this.boxTop = this.DUv().jJl().Top;
			}
			this.boxWidth = this.DUv().Width;
			this.boxHeight = this.DUv().Height;
			if (this.EQ4())
			{
				this.vUl();
			}
		}

		public void Stop(bool minimizeWindow = false, bool notifyStopped = false, bool pickWindow = true)
		{
			// Stop can run on a partly built state from tOo's failure path, so each step checks
			// its own state.
			if (this.DUv() != null)
			{
				if (LjD.YjJ.W6W() != null)
				{
					LjD.YjJ.W6W().yrby(this.DUv().PJ4());
					LjD.YjJ.W6W().BrbV(this.DUv());
				}
				this.Eo8 = null;
				// The box geometry and monitor are remembered before closing, so a later shrink
				// reuses them. iOf also moves the original window onto the box's monitor.
				this.YOk();
				this.lastMonitor = this.DUv().CurrentMonitorInfoEx.aryd();
				BOS.ShrinkBoxes.Remove(this.DUv());
				if (this.mUu().ris())
				{
					BOS.MarkedShrinkBoxes.Remove(this.DUv());
				}
				this.DUv().Close();
				this.SetShrinkBox(null);
			}
			if (this.XQ7())
			{
				bwi.Xwh.mw2(this.windowThreadId);
				this.SetHookInstalled(false);
			}
			if (this.PUB())
			{
				if (minimizeWindow)
				{
					this.RestoreOriginalMinimized();
				}
				else
				{
					this.iOf();
				}
			}
			else if (pickWindow)
			{
				this.mUu().U7P();
			}
			this.ClearWindowProperties();
			if (notifyStopped)
			{
				this.mUu().c73(false, false);
			}
		}

		private void UpdateMinSize(bool? cropped = null)
		{
			if (this.dUG())
			{
				if (cropped ?? this.EQ4())
				{
					int cropWidth = this.JQZ() - this.SQP();
					int cropHeight = this.RQb() - this.UQp();
					if (cropWidth >= cropHeight)
					{
						this.DUv().MinHeight = (double)cropHeight / (double)cropWidth * this.minBoxWidth;
						this.DUv().MinWidth = this.minBoxWidth;
					}
					else
					{
						this.DUv().MinWidth = (double)cropWidth / (double)cropHeight * this.minBoxHeight;
						this.DUv().MinHeight = this.minBoxHeight;
					}
					this.minBoxHeight = this.DUv().MinHeight;
					this.minBoxWidth = this.DUv().MinWidth;
					return;
				}
				int width;
				int height;
				this.LOh(out width, out height);
				this.ApplyMinSize((double)width, (double)height);
				return;
			}
			else
			{
				this.DUv().MinHeight = (this.DUv().MinWidth = this.baseBoxSize);
				return;
			}
		}

		private void ApplyMinSize(double width, double height)
		{
			if (this.dUG())
			{
				// The longer window side is scaled from baseBoxSize. Example: window 1600x900 with
				// base 100 gives MinWidth about 177.8 and MinHeight 100.
				if (width >= height)
				{
					this.DUv().MinHeight = this.baseBoxSize;
					this.DUv().MinWidth = width / height * this.baseBoxSize;
				}
				else
				{
					this.DUv().MinWidth = this.baseBoxSize;
					this.DUv().MinHeight = height / width * this.baseBoxSize;
				}
			}
			else
			{
				this.DUv().MinHeight = (this.DUv().MinWidth = this.baseBoxSize);
			}
			this.minBoxHeight = this.DUv().MinHeight;
			this.minBoxWidth = this.DUv().MinWidth;
		}

		public void LOh(out int width, out int height)
		{
			width = this.mUu().sB2();
			height = this.mUu().IB9();
			if (this.IUj())
			{
				frVs.TrVZ.ArYT rect = default(frVs.TrVZ.ArYT);
				if (krPd.JrPq.orPK(this.mUu().JBX(), ref rect))
				{
					width = rect.Right - rect.Left;
					height = rect.Bottom - rect.Top;
				}
			}
		}

		private void FitBoxToWindow()
		{
			if (this.dUG())
			{
				this.ApplyWindowRatio();
			}
			else
			{
				this.boxWidth = (double)ercf.brc2.yrcE(this.DUv().Width);
				this.boxHeight = (double)ercf.brc2.lrc1(this.DUv().Height);
			}
			// The crop snapshot is not refreshed while the crop editor is open.
			if (!this.EQw())
			{
				this.SaveCropState();
			}
		}

		private void CenterOverWindow()
		{
			this.boxLeft = (double)(this.mUu().qBk() + this.mUu().sB2() / 2) - ercf.brc2.yrcE(this.boxWidth / 2.0);
			this.boxTop = (double)(this.mUu().zBh() + this.mUu().IB9() / 2) - ercf.brc2.lrc1(this.boxHeight / 2.0);
			bool moved;
			do
			{
				moved = false;
				// Boxes sharing the exact top-left corner are nudged diagonally by 20 scaled
				// units. The scan restarts after every nudge until no other box matches.
				foreach (maW.Taw other in (from box in BOS.ShrinkBoxes
				where box != this.DUv()
				select box)
				)
				{
					if ((int)this.boxLeft == other.jJl().Left && (int)this.boxTop == other.jJl().Top)
					{
						this.boxLeft += ercf.brc2.yrcE(20.0);
						this.boxTop += ercf.brc2.yrcE(20.0);
						moved = true;
						break;
					}
				}
			}
			while (moved);
		}

		public void bO2()
		{
			if (this.IUj())
			{
				this.HideOriginalWindow(true);
				return;
			}
			this.MinimizeOriginalWindow();
		}

		public void iOf()
		{
			bool monitorChanged = false;
			// The box ended up on a different monitor than the original window started on. The
			// stored rectangle is moved onto that monitor before the window is shown again.
			if (this.currentMonitor.cryH.Left != this.lastMonitor.cryH.Left || this.currentMonitor.cryH.Top != this.lastMonitor.cryH.Top)
			{
				frVs.TrVZ.gryF position = krPd.JrPq.urL5(new frVs.TrVZ.ArYT(this.lastMonitor.cryH.Left, this.lastMonitor.cryH.Top, this.lastMonitor.cryH.Right, this.lastMonitor.cryH.Bottom), this.originalRect);
				this.originalRect = new frVs.TrVZ.ArYT(position.lryE, position.yryt, position.lryE + (this.originalRect.Right - this.originalRect.Left), position.yryt + (this.originalRect.Bottom - this.originalRect.Top));
				// A maximized window is only shifted by the difference between the two monitor
				// origins. It is maximized again afterwards, so its size does not matter here.
				if (this.wasMaximized)
				{
					this.SetWindowX(this.YUF() + (this.lastMonitor.cryH.Left - this.currentMonitor.cryH.Left));
					this.SetWindowY(this.KUM() + (this.lastMonitor.cryH.Top - this.currentMonitor.cryH.Top));
				}
				else
				{
					this.SetWindowX(position.lryE);
					this.SetWindowY(position.yryt);
					// A non-maximized window is clamped into the work area. Position is clamped
					// first, then width and height are shortened, never moved. Example: X 1800
					// with width 400 on a work area ending at 1920 leaves a width of 120.
					if (this.YUF() < this.lastMonitor.gryT.Left)
					{
						this.SetWindowX(this.lastMonitor.gryT.Left);
					}
					if (this.KUM() < this.lastMonitor.gryT.Top)
					{
						this.SetWindowY(this.lastMonitor.gryT.Top);
					}
					if (this.YUF() + this.XQx() > this.lastMonitor.gryT.Right)
					{
						this.SetWindowWidth(this.lastMonitor.gryT.Right - this.YUF());
					}
					if (this.KUM() + this.pQN() > this.lastMonitor.gryT.Bottom)
					{
						this.SetWindowHeight(this.lastMonitor.gryT.Bottom - this.KUM());
					}
				}
				monitorChanged = true;
			}
			// The live-preview branch brings the window back from the hidden spot by moving and
			// re-showing it. The other branch restores a minimized window through its placement.
			if (this.IUj())
			{
				krPd.JrPq.MrLx(this.mUu().JBX(), this.YUF(), this.KUM());
				krPd.JrPq.rrP9(this.mUu().JBX(), 4u, true);
				if (this.wasMaximized)
				{
					frVs.TrVZ.MrVd(this.mUu().JBX(), IntPtr.Zero, this.originalRect.Left, this.originalRect.Top, this.originalRect.Right - this.originalRect.Left, this.originalRect.Bottom - this.originalRect.Top, 0);
					frVs.TrVZ.rrVz(this.mUu().JBX(), 3);
				}
				else if ((krPd.JrPq.srPM(this.mUu().JBX()) & 536870912u) > 0u)
				{
					krPd.JrPq.MrLx(this.mUu().JBX(), this.YUF(), this.KUM());
				}
				// Opacity goes back to the window's own value when YhE is set, otherwise fully
				// opaque (255).
				byte opacity = (byte)(this.mUu().YhE() ? this.mUu().nh1() : 255);
				krPd.JrPq.wrPj(this.mUu().JBX(), opacity);
				this.SetOriginalHidden(false);
				if (this.mUu().Xii())
				{
					krPd.JrPq.krL8(this.mUu().JBX(), true);
				}
				frVs.TrVZ.xrI4(this.mUu().JBX());
			}
			else
			{
				if (monitorChanged)
				{
					frVs.TrVZ.XrYt placement = default(frVs.TrVZ.XrYt);
					frVs.TrVZ.ErIU(this.mUu().JBX(), ref placement);
					placement.crPc = this.originalRect;
					if (this.wasMaximized)
					{
						placement.arPN.lryE = this.YUF();
						placement.arPN.yryt = this.KUM();
					}
					else
					{
						placement.arPN.lryE += this.lastMonitor.cryH.Left - this.currentMonitor.cryH.Left;
						placement.arPN.yryt += this.lastMonitor.cryH.Top - this.currentMonitor.cryH.Top;
					}
					frVs.TrVZ.TrIQ(this.mUu().JBX(), ref placement);
				}
				if (!krPd.JrPq.rrP9(this.mUu().JBX(), 5u, false))
				{
					frVs.TrVZ.rrVz(this.mUu().JBX(), 5);
				}
				if (this.wasMaximized)
				{
					if (!krPd.JrPq.rrP9(this.mUu().JBX(), 3u, false))
					{
						frVs.TrVZ.rrVz(this.mUu().JBX(), 3);
					}
				}
				else if (!krPd.JrPq.rrP9(this.mUu().JBX(), 9u, false))
				{
					frVs.TrVZ.rrVz(this.mUu().JBX(), 9);
				}
				if (this.mUu().Xii())
				{
					krPd.JrPq.krL8(this.mUu().JBX(), true);
				}
				byte opacity = (byte)(this.mUu().YhE() ? this.mUu().nh1() : 255);
				krPd.JrPq.wrPj(this.mUu().JBX(), opacity);
				frVs.TrVZ.xrI4(this.mUu().JBX());
			}
			// Shrunk is cleared only at the end, so every step above still sees the shrunk state.
			this.SetShrunk(false);
		}

		public bool FOj()
		{
			return krPd.JrPq.grP7(this.mUu().JBX()) > 2 && (!this.mUu().Xii() || krPd.JrPq.PrLs(this.mUu().JBX())) && !BOS.AUY(this.mUu());
		}

		public void AO9(bool hide)
		{
			if (!this.PUB())
			{
				return;
			}
			if (hide == this.SQQ())
			{
				return;
			}
			// Showing uses opacity 1, not the window's own opacity. This call only toggles between
			// fully transparent and that minimal value while shrunk.
			krPd.JrPq.wrPj(this.mUu().JBX(), hide ? ((byte)0) : ((byte)1));
			this.SetOriginalHidden(hide);
		}

		public void RO6()
		{
			frVs.TrVZ.ArYT rect = default(frVs.TrVZ.ArYT);
			frVs.TrVZ.srVK(this.mUu().JBX(), ref rect);
			// A window already at 0,0 is not moved again.
			if (rect.Left == 0 && rect.Top == 0)
			{
				return;
			}
			BOS.Log.Info(string.Format("Moving the original window to non-offscreen position on the monitor where the shrink is: {0}, {1}", this.lastMonitor.gryT.Left, this.lastMonitor.gryT.Top));
			frVs.TrVZ.MrVd(this.mUu().JBX(), IntPtr.Zero, this.lastMonitor.gryT.Left, this.lastMonitor.gryT.Top, 0, 0, 1045);
		}

		public void hOF()
		{
			if (this.DUv() == null)
			{
				return;
			}
			frVs.TrVZ.MrVd(this.DUv().PJ4(), frVs.TrVZ.LryS, 0, 0, 0, 0, 19);
		}

		private void SyncOriginalWindow()
		{
			if (!this.PUB())
			{
				return;
			}
			frVs.TrVZ.ArYT rect = default(frVs.TrVZ.ArYT);
			if (!frVs.TrVZ.srVK(this.mUu().JBX(), ref rect))
			{
				return;
			}
			if (this.IUj() && this.pQI())
			{
				// With mouse interaction, a changed original rectangle is recorded and the box
				// adapts on the UI thread at idle priority. An unchanged one is pushed back to the
				// hidden spot.
				if (rect.Left != this.lastOriginalRect.Left || rect.Top != this.lastOriginalRect.Top || rect.Right != this.lastOriginalRect.Right || rect.Bottom != this.lastOriginalRect.Bottom)
				{
					this.lastOriginalRect.Left = rect.Left;
					this.lastOriginalRect.Top = rect.Top;
					this.lastOriginalRect.Right = rect.Right;
					this.lastOriginalRect.Bottom = rect.Bottom;
					XTg.nTr.GTI(delegate()
					{
						this.DUv()?.qaH(rect);
					}, false, DispatcherPriority.ApplicationIdle);
					return;
				}
				this.eUw(rect);
			}
		}

		public void pOt()
		{
			this.SyncOriginalWindow();
			if (this.DUv() != null)
			{
				XTg.nTr.GTI(delegate()
				{
					this.DUv()?.OJy();
				}, false, DispatcherPriority.ApplicationIdle);
			}
		}

		private bool HideOriginalWindow(bool keepPlacement = false)
		{
			// Losing the taskbar button is only logged. A failed opacity change aborts before any
			// state is changed, and the caller then falls back to minimizing.
			if (!krPd.JrPq.krL8(this.mUu().JBX(), false))
			{
				BOS.Log.Jrg7("Failed to remove taskbar button from the window");
			}
			if (!krPd.JrPq.wrPj(this.mUu().JBX(), 0))
			{
				BOS.Log.Ergn("Win32Wrapper.SetWindowOpacity failed", false);
				return false;
			}
			this.SetOriginalHidden(true);
			// On a fresh hide, the maximized flag is recorded and the window is un-maximized
			// before its rectangle is read. originalRect therefore holds the normal size.
			if (!keepPlacement)
			{
				this.wasMaximized = ((this.mUu().WindowStyle & BOS.WS_MAXIMIZE) != 0u);
				if (this.wasMaximized)
				{
					frVs.TrVZ.rrVz(this.mUu().JBX(), 9);
				}
				frVs.TrVZ.srVK(this.mUu().JBX(), ref this.originalRect);
			}
			else
			{
				frVs.TrVZ.rrVz(this.mUu().JBX(), 4);
			}
			IntPtr monitor = frVs.TrVZ.YrVa(ref this.originalRect, frVs.TrVZ.Rry6.RrvJ);
			frVs.TrVZ.bryq monitorInfo = new frVs.TrVZ.bryq();
			frVs.TrVZ.irVQ(monitor, monitorInfo);
			// A maximized window is sized to its monitor's work area while hidden.
			// lastOriginalRect then holds that area for change detection in SyncOriginalWindow.
			if (this.wasMaximized)
			{
				this.lastOriginalRect = monitorInfo.gryT.JrYk();
				frVs.TrVZ.MrVd(this.mUu().JBX(), IntPtr.Zero, this.lastOriginalRect.Left, this.lastOriginalRect.Top, this.lastOriginalRect.Right - this.lastOriginalRect.Left, this.lastOriginalRect.Bottom - this.lastOriginalRect.Top, 0);
			}
			else
			{
				this.lastOriginalRect = this.originalRect.JrYk();
			}
			this.lUP();
			this.MUe();
			this.SetLivePreview(true);
			this.SetShrunk(true);
			this.dOe();
			return true;
		}

		private void MinimizeOriginalWindow()
		{
			if (!this.mUu().EhK())
			{
				this.wasMaximized = ((this.mUu().WindowStyle & BOS.WS_MAXIMIZE) != 0u);
			}
			if (!krPd.JrPq.rrP9(this.mUu().JBX(), 6u, false))
			{
				frVs.TrVZ.rrVz(this.mUu().JBX(), 6);
			}
			frVs.TrVZ.rrVz(this.mUu().JBX(), 0);
			this.SetLivePreview(false);
			this.SetShrunk(true);
			this.dOe();
		}

		private void RestoreOriginalPlacement()
		{
			if (this.IUj())
			{
				if (this.wasMaximized)
				{
					frVs.TrVZ.MrVd(this.mUu().JBX(), IntPtr.Zero, this.originalRect.Left, this.originalRect.Top, this.originalRect.Right - this.originalRect.Left, this.originalRect.Bottom - this.originalRect.Top, 0);
					frVs.TrVZ.rrVz(this.mUu().JBX(), 3);
					return;
				}
				frVs.TrVZ.MrVd(this.mUu().JBX(), IntPtr.Zero, this.YUF(), this.KUM(), this.XQx(), this.pQN(), 0);
				frVs.TrVZ.rrVz(this.mUu().JBX(), 6);
			}
			else
			{
				krPd.JrPq.MrLx(this.mUu().JBX(), this.YUF(), this.KUM());
				frVs.TrVZ.rrVz(this.mUu().JBX(), this.wasMaximized ? 3 : 6);
			}
		}

		public void MUx()
		{
			BOS.Log.Info("Close window event");
			frVs.TrVZ.ArYT hiddenRect = default(frVs.TrVZ.ArYT);
			if (this.IUj())
			{
				frVs.TrVZ.srVK(this.mUu().JBX(), ref hiddenRect);
			}
			// The placement is restored before the close request, so the window closes where it
			// really was.
			this.RestoreOriginalPlacement();
			frVs.TrVZ.crIm(this.mUu().JBX(), 16, IntPtr.Zero, IntPtr.Zero);
			// A background thread waits one second, but Join blocks the caller for that whole
			// time. A window that still exists afterwards is returned to its hidden rectangle and
			// the user is told.
			Thread thread = new Thread(delegate()
			{
				Thread.Sleep(1000);
				if (krPd.JrPq.hrLr(this.mUu().JBX()))
				{
					if (this.IUj())
					{
						krPd.JrPq.MrLx(this.mUu().JBX(), hiddenRect.Left, hiddenRect.Top);
					}
					BOS.Log.Info("Window refused to close");
					Ss.aZ.qr8().Fs9(Tx.Text("Window refused to close"), null, null, null);
				}
			});
			thread.Start();
			thread.Join();
		}

		private void RestoreOriginalMinimized()
		{
			this.RestoreOriginalPlacement();
			if (this.mUu().Xii())
			{
				krPd.JrPq.krL8(this.mUu().JBX(), true);
			}
			if (!krPd.JrPq.rrP9(this.mUu().JBX(), 6u, false))
			{
				frVs.TrVZ.rrVz(this.mUu().JBX(), 6);
			}
			krPd.JrPq.wrPj(this.mUu().JBX(), this.mUu().YhE() ? this.mUu().nh1() : (byte)255);
			this.SetOriginalHidden(false);
		}

		public void tUg()
		{
			BOS.Log.Info("Minimize other windows event");
			LjD.YjJ.I96(this.mUu());
		}

		public void mUN()
		{
			BOS.Log.Info("Enable live preview event");
			this.Stop(false, false, true);
			this.mUu().c73(false, true);
			this.SetLivePreview(true);
			// Live preview is switched on by a full stop and re-shrink. Passing false for
			// reposition keeps the box where it was.
			this.tOo(delegate()
			{
				this.mUu().c73(true, true);
			}, delegate(string x)
			{
				Ss.aZ.qr8().tsj("Failed to re-shrink window due to error: " + x, null, null, null);
				this.mUu().c73(false, false);
			}, false);
		}

		public void BUc()
		{
			BOS.Log.Info("Disable live preview event");
			if (this.UQH())
			{
				this.iUR();
			}
			if (this.pQI())
			{
				this.fUZ(null);
			}
			this.RestoreOriginalMinimized();
			frVs.TrVZ.rrVz(this.mUu().JBX(), 0);
			this.SetLivePreview(false);
			this.DUv().oaK();
		}

		public void zUV()
		{
			this.SetKeepResizeRatio(true);
			this.FitBoxToWindow();
			this.UpdateMinSize(null);
		}

		public void FUI()
		{
			this.SetKeepResizeRatio(false);
			this.UpdateMinSize(null);
		}

		public static bool pUy(string processName)
		{
			// The process name is compared case-sensitively with each box's window.
			return (from shrinkBoxItem in BOS.ShrinkBoxes
			where processName == shrinkBoxItem.aJs().mUu().GBJ()
			select shrinkBoxItem).Any<maW.Taw>();
		}

		public static bool AUY(TkT.MkH window)
		{
			// Windows at or below 0.15 count as faded for FOj.
			return krPd.JrPq.drLC(window.JBX()) <= 0.15;
		}

		public void lUP()
		{
			// The hidden spot is static and shared by every instance, so the last caller's monitor
			// wins. It sits one pixel left of the monitor's left edge and one pixel above its
			// bottom edge, and eUw adds the offsets back.
			BOS.hiddenX = this.mUu().liE().Info.cryH.Left - 1;
			BOS.hiddenY = this.mUu().liE().Info.cryH.Bottom - 1;
		}

		public void fUL(Action onEnabled = null, Action unused = null)
		{
			XTg.nTr.GTI(delegate()
			{
				// When the check fails, HKx is shown and mouse interaction stays off.
				if (!Ss.aZ.cr4().GrbW())
				{
					cd6.Xd9.HKx();
					return;
				}
				this.SetMouseInteract(true);
				if (this.UQH() && BriroTix.Settings.gcc().Features.Shrink.ShowMouseInteractTipDialog)
				{
					aDa.SDo.KDJ();
				}
				this.DUv()?.yad();
				// The hook is installed once per window thread. A failure is only logged, and
				// mouse interaction stays marked as enabled.
				if (!this.XQ7())
				{
					int processId = this.mUu().TB3();
					this.windowThreadId = frVs.TrVZ.vrII(this.mUu().JBX(), ref processId);
					this.SetHookInstalled(bwi.Xwh.VwG(this.windowThreadId));
					if (!this.XQ7())
					{
						BOS.Log.Jrg7(string.Format("Failed InstallHookIfNeeded(windowThreadId). for window thread id {0}", this.windowThreadId));
					}
				}
				onEnabled?.Invoke();
			}, false, DispatcherPriority.ApplicationIdle);
		}

		public void RUA()
		{
			// Nothing is sent until a thread id and a nonzero Cwf value are both known.
			if (this.windowThreadId == 0u)
			{
				return;
			}
			if (bwi.Xwh.Cwf() == 0u)
			{
				return;
			}
			frVs.TrVZ.grI1(this.windowThreadId, bwi.Xwh.Cwf(), UIntPtr.Zero, this.mUu().JBX());
		}

		public void kUp()
		{
			if (this.windowThreadId == 0u)
			{
				return;
			}
			if (bwi.Xwh.Cwf() == 0u)
			{
				return;
			}
			frVs.TrVZ.grI1(this.windowThreadId, bwi.Xwh.Cwf(), UIntPtr.Zero, IntPtr.Zero);
		}

		public void tU5()
		{
			BOS.Log.Info("Enable smart drag event");
			this.bQT(true);
			if (this.pQI() && BriroTix.Settings.gcc().Features.Shrink.ShowMouseInteractTipDialog)
			{
				aDa.SDo.KDJ();
			}
		}

		public void iUR()
		{
			BOS.Log.Info("Disable smart drag event");
			this.bQT(false);
		}

		public void fUZ(Action onDisabled = null)
		{
			// The hook is removed at once; the UI state changes at idle priority.
			if (this.XQ7())
			{
				bwi.Xwh.mw2(this.windowThreadId);
				this.SetHookInstalled(false);
			}
			XTg.nTr.GTI(delegate()
			{
				this.SetMouseInteract(false);
				this.DUv()?.oaK();
				onDisabled?.Invoke();
			}, false, DispatcherPriority.ApplicationIdle);
		}

		public void kUs()
		{
			if (!Ss.aZ.cr4().GrbW())
			{
				cd6.Xd9.HKx();
				return;
			}
			// Only one crop editor at a time. OnCropEditorClosing clears the reference so another
			// can open.
			if (this.cUd() != null)
			{
				return;
			}
			if (this.DUv() == null)
			{
				return;
			}
			this.vUl();
			this.SaveCropState();
			this.mUb(this.EQ4(), false);
			this.SetCropEditor(new FWV.bWc(this)
			{
				Owner = this.DUv()
			});
			this.cUd().Closing += this.OnCropEditorClosing;
			this.cUd().Show();
		}

		public void DU8(bool restore)
		{
			if (this.cUd() == null)
			{
				return;
			}
			// Restoring applies the saved crop before the editor closes.
			if (restore)
			{
				this.kUS(false);
			}
			this.cUd().Close();
		}

		public void mUb(bool applyRatio, bool resetCrop)
		{
			this.FQm(false);
			if (applyRatio)
			{
				this.ApplyWindowRatio();
			}
			this.DUv().tah(true, false);
			// resetCrop zeroes all four edges, so GQl reports no crop afterwards.
			if (resetCrop)
			{
				this.XQ0(0);
				this.UQ5(0);
				this.OQs(0);
				this.aQL(0);
			}
		}

		public void KU0()
		{
			if (!Ss.aZ.cr4().GrbW())
			{
				cd6.Xd9.HKx();
				return;
			}
			this.eUC(this.SQP(), this.JQZ(), this.UQp(), this.RQb(), this.dUG(), true);
		}

		public void eUC(int left, int right, int top, int bottom, bool applyRatio = false, bool updateFrame = false)
		{
			this.FQm(true);
			// Crop edges are clamped to the client size recorded by the last vUl call. Note the
			// argument order: left, right, top, bottom.
			this.aQL((left >= 0) ? left : 0);
			this.OQs((right <= this.iQ6()) ? right : this.iQ6());
			this.UQ5((top >= 0) ? top : 0);
			this.XQ0((bottom <= this.WQt()) ? bottom : this.WQt());
			if (applyRatio)
			{
				this.ApplyCropRatio();
			}
			if (updateFrame)
			{
				this.vUl();
			}
			this.DUv().tah(false, false);
		}

		public void vUl()
		{
			frVs.TrVZ.ArYT windowRect = default(frVs.TrVZ.ArYT);
			frVs.TrVZ.ArYT clientRect = default(frVs.TrVZ.ArYT);
			double ratioX;
			double ratioY;
			if (!krPd.JrPq.NrLK(this.mUu().JBX(), out ratioX, out ratioY))
			{
				BOS.Log.Jrg7("Unable to get the actual ratio of the window monitor. assumed to be 1");
			}
			this.SetScaleX(ratioX);
			this.SetScaleY(ratioY);
			krPd.JrPq.orPK(this.mUu().JBX(), ref clientRect);
			this.SetClientWidth(clientRect.Right - clientRect.Left);
			this.SetClientHeight(clientRect.Bottom - clientRect.Top);
			frVs.TrVZ.srVK(this.mUu().JBX(), ref windowRect);
			// Half the difference between the scaled outer width and the client width is taken as
			// the side border. Example: outer width 1016 at ratio 1.0 with client width 1000 gives
			// a border of 8 and frame offsets of 9.
			int border = ((int)((double)(windowRect.Right - windowRect.Left) * ratioX) - this.iQ6()) / 2;
			// When prLS holds and no positive border is measured, a fixed 8 units passed through
			// yrcE/lrc1 is used for both offsets instead.
			if (krPd.JrPq.prLS(this.mUu().JBX()))
			{
				if (border > 0)
				{
					this.SetFrameOffsetY(border + 1);
					this.SetFrameOffsetX(border + 1);
					return;
				}
				this.SetFrameOffsetX((int)ercf.brc2.yrcE(8.0));
				this.SetFrameOffsetY((int)ercf.brc2.lrc1(8.0));
				return;
			}
			else
			{
				this.SetFrameOffsetX(border + 1);
				this.SetFrameOffsetY(1);
				return;
			}
		}

		public void kUS(bool reset = false)
		{
			// Without a saved crop, or when resetting, the box goes back to the whole window's
			// ratio and the crop flag is cleared.
			if (reset || !this.savedCrop.Cropped)
			{
				this.ApplyWindowRatio();
				this.YOk();
				this.mUb(false, false);
				return;
			}
			this.DUv().MinWidth = (this.minBoxWidth = this.savedCrop.MinWidth);
			this.DUv().MinHeight = (this.minBoxHeight = this.savedCrop.MinHeight);
			double left;
			double top;
			// A box the user moved keeps its current position; otherwise the saved crop position
			// is used.
			if (this.boxMoved)
			{
				left = this.DUv().Left;
				top = this.DUv().Top;
			}
			else
			{
				left = this.savedCrop.Left;
				top = this.savedCrop.Top;
			}
			this.DUv().Ua2(left, top, new double?(this.savedCrop.Width), new double?(this.savedCrop.Height));
			this.YOk();
			this.eUC(this.savedCrop.CropLeft, this.savedCrop.CropRight, this.savedCrop.CropTop, this.savedCrop.CropBottom, false, true);
			this.DUv().baT();
		}

		private void ApplyWindowRatio()
		{
			this.YOk();
			int windowWidth;
			int windowHeight;
			this.LOh(out windowWidth, out windowHeight);
			this.ApplyMinSize((double)windowWidth, (double)windowHeight);
			double width = this.boxWidth;
			double height = this.boxHeight;
			// The longer box side is kept and the other is derived from the window ratio. Example:
			// box 300x200 and window 1600x900 give height 168.75.
			if (this.boxWidth >= this.boxHeight)
			{
				height = this.boxWidth * (double)windowHeight / (double)windowWidth;
			}
			else
			{
				width = this.boxHeight * (double)windowWidth / (double)windowHeight;
			}
			this.DUv().kaG(new double?(width), new double?(height));
			this.boxWidth = width;
			this.boxHeight = height;
			this.DUv().Pak(width, height);
			// A fresh ratio fit makes the saved crop position authoritative again.
			this.boxMoved = false;
		}

		private void ApplyCropRatio()
		{
			this.YOk();
			this.UpdateMinSize(null);
			int cropWidth = this.JQZ() - this.SQP();
			int cropHeight = this.RQb() - this.UQp();
			double width = this.boxWidth;
			double height = this.boxHeight;
			double left = this.DUv().Left;
			double top = this.DUv().Top;
			// Unless the user moved the box since the crop was saved, the saved crop position is
			// reused.
			if (!this.boxMoved && this.savedCrop.Cropped)
			{
				left = this.savedCrop.Left;
				top = this.savedCrop.Top;
				this.boxMoved = false;
			}
			// Example: a crop of 400x100 on a box 300 wide gives a height of 75.
			if (cropWidth >= cropHeight)
			{
				height = this.boxWidth * ((double)cropHeight / (double)cropWidth);
			}
			else
			{
				width = this.boxHeight * ((double)cropWidth / (double)cropHeight);
			}
			this.DUv().Ua2(left, top, new double?(width), new double?(height));
			this.DUv().baT();
		}

		public void MUe()
		{
			if (!this.PUB())
			{
				return;
			}
			frVs.TrVZ.ArYT rect = default(frVs.TrVZ.ArYT);
			frVs.TrVZ.srVK(this.mUu().JBX(), ref rect);
			this.eUw(rect);
		}

		public void eUw(frVs.TrVZ.ArYT rect)
		{
			if (!this.PUB())
			{
				return;
			}
			if (this.DUv()?.AJq() ?? false)
			{
				return;
			}
			// The hidden spot is compared with the same +1/-1 offsets used in the move below. A
			// window already parked there is left alone, so repeated syncs do not keep issuing
			// moves. Example: a monitor spanning 0..1920 by 0..1080 gives hiddenX -1 and hiddenY
			// 1079, so the window sits at (0,1078).
			if (rect.Left == BOS.hiddenX + 1 && rect.Top == BOS.hiddenY - 1)
			{
				return;
			}
			BOS.Log.Info(string.Format("Moving original window to near hidden position: ({0},{1}) (previous position: ({2},{3})", new object[]
			{
				BOS.hiddenX,
				BOS.hiddenY,
				rect.Left,
				rect.Top
			}));
			frVs.TrVZ.MrVd(this.mUu().JBX(), IntPtr.Zero, BOS.hiddenX + 1, BOS.hiddenY - 1, 0, 0, 1045);
		}

		public static void JUW()
		{
			// Nothing happens while no box belongs to a window marked by ris.
			if (BOS.MarkedShrinkBoxes.Count == 0)
			{
				return;
			}
			LjD.YjJ.o9I();
		}

		private void OnCropEditorClosing(object sender, CancelEventArgs e)
		{
			this.SetCropEditor(null);
		}

		static BOS()
		{
			Log = new vrgJ.Vrga("YAJIE");
			ShrinkBoxes = new List<maW.Taw>();
			MarkedShrinkBoxes = new List<maW.Taw>();
		}

		private struct CropState
		{
			public bool Cropped;

			public double Left;

			public double Top;

			public double Width;

			public double Height;

			public double MinWidth;

			public double MinHeight;

			public int CropLeft;

			public int CropTop;

			public int CropRight;

			public int CropBottom;
		}
	}
}
