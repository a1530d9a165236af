/*
 * Hosts a Google Mobile Ads banner as the Android platform view for AdMobView. Each creation path
 * first destroys any previous AdView, then picks a size from the current activity's display
 * metrics. It builds a new AdView with the virtual view's ad unit id, attaches a listener and
 * requests an ad. When the listener reports a loaded ad, the chosen size's height is passed back
 * to the virtual view through SendAdHeightReady. The handler hooks the activity's pause and resume
 * events at construction so the ad view pauses and resumes with it, and unhooks them on Dispose.
 */
using Android.Content;
using Android.Content.Res;
using Android.Gms.Ads;
using Android.OS;
using Android.Views;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using OS.OBDII.Controls;
using System;
using Trace = System.Diagnostics.Trace;

namespace OS.OBDII.PartialClasses
{
	public class AdMobViewHandler : ViewHandler<AdMobView, AdView>, IDisposable
	{
		/// <summary>
		/// Read once at field initialization, so the events hooked in the constructor and unhooked
		/// in Dispose belong to the activity that was current when this handler was built.
		/// </summary>
		readonly IActivity mainActivity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity as IActivity;
		private AdView adView;
		private AdSize adSize;
		private AdRequest.Builder adBuilder;
		CreateView _createViewMethod;
		bool disposed;
		private OSAdListener adListener;

		private delegate AdView CreateView();

		public AdMobViewHandler()
	: base(PropertyMapper, null)
		{
			mainActivity.ConfigurationChanged += MainActivity_ConfigurationChanged;
			mainActivity.Paused += OnMainActivityPaused;
			mainActivity.Resumed += OnMainActivityResumed;
		}

		private void OnMainActivityPaused(object sender, EventArgs e)
		{
			try
			{
				PlatformView?.Pause();
			}
			catch 
			{
			}
		}

		private void OnMainActivityResumed(object sender, EventArgs e)
		{
			try
			{
				PlatformView?.Resume();
			}
			catch
			{
			}
		}

		private void MainActivity_ConfigurationChanged(Configuration config)
		{
		}

		private AdSize GetAdaptiveAdSize()
		{
			var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

			// Converts physical pixels to density-independent units, e.g. 1440 px at density 3.5
			// gives 411; anything above 600 is capped below.
			int adWidth = Convert.ToInt32(activity.Resources.DisplayMetrics.WidthPixels / activity.Resources.DisplayMetrics.Density);

			if (adWidth > 600)
			{
				//Wide screen.
				adWidth = 600;
			}

			return AdSize.GetCurrentOrientationAnchoredAdaptiveBannerAdSize(Context, adWidth);
		}

		protected override AdView CreatePlatformView()
		{
			// Releases any earlier AdView and detaches the old listener before a replacement is
			// built.
			DisposeAdObjects();
			try
			{
				adSize = GetAdaptiveAdSize();
			}
			catch (Exception ex)
			{
			}

			var view = new AdView(Context)
			{
				AdSize = adSize,
				AdUnitId = VirtualView.AdUnitId,
			};

			adBuilder = new AdRequest.Builder();
			adListener = new OSAdListener();
			adListener.AdLoaded += OnAdLoaded;
			view.AdListener = adListener;

            view.LoadAd(adBuilder.Build()!);
			adView = view;

            return view;
		}

		private AdView CreateAdaptiveAdView()
		{
			DisposeAdObjects();
			try
			{
				adSize = GetAdaptiveAdSize();
			}
			catch (Exception ex)
			{
			}

			var view = new AdView(Context)
			{
				AdSize = adSize,
				AdUnitId = VirtualView.AdUnitId,
			};

			adBuilder = new AdRequest.Builder();
			adListener = new OSAdListener();
			adListener.AdLoaded += OnAdLoaded;
			view.AdListener = adListener;

            view.LoadAd(adBuilder.Build()!);
			adView = view;
			return view;
		}

		private AdView CreateBannerAdView()
		{
			DisposeAdObjects();
			try
			{
				var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

				int adWidth = Convert.ToInt32(activity.Resources.DisplayMetrics.WidthPixels / activity.Resources.DisplayMetrics.Density);
				int adHeight = Convert.ToInt32(activity.Resources.DisplayMetrics.HeightPixels / activity.Resources.DisplayMetrics.Density);
                // Checked in order: a width of 468 or more wins; otherwise height decides, e.g.
                // 411 by 866 gives LargeBanner and 411 by 600 gives Banner.
                if (adWidth >= 468)
				{
					adSize = AdSize.FullBanner;
				}
				else if (adHeight < 640)
				{
					adSize = AdSize.Banner;
				}
				else
				{
					adSize = AdSize.LargeBanner;
				}
			}
			catch (Exception ex)
			{
			}

			var view = new AdView(Context)
			{
				AdSize = adSize,
				AdUnitId = VirtualView.AdUnitId,
			};

			adBuilder = new AdRequest.Builder();
			adListener = new OSAdListener();
			adListener.AdLoaded += OnAdLoaded;
			view.AdListener = adListener;

			view.LoadAd(adBuilder.Build()!);
			adView = view;

			return view;
		}

		private void OnAdLoaded(object sender, EventArgs e)
		{
			try
			{
				// Uses the adSize field, which holds the size chosen by the most recent creation
				// call.
				VirtualView?.SendAdHeightReady(adSize.Height);
			}
			catch (Exception ex)
			{
				
			}
		}

		private class OSAdListener : AdListener
		{
			public override void OnAdFailedToLoad(LoadAdError p0)
			{
				base.OnAdFailedToLoad(p0);
			}

            public event EventHandler AdLoaded;

            public override void OnAdLoaded()
            {
				// Raises the handler-facing event before running the base callback.
				AdLoaded?.Invoke(this, EventArgs.Empty);
                base.OnAdLoaded();
            }

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
			}
		}

		private void DisposeAdObjects()
        {
			if(adListener != null)
            {
				// Unhooked first so the old listener no longer calls OnAdLoaded once its view is
				// torn down.
				adListener.AdLoaded -= OnAdLoaded;
            }
            adView?.AdListener?.Dispose();
			adView?.ClearDisappearingChildren();
            adView?.Destroy();
			adView?.Dispose();
			adView = null;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Only an explicit Dispose call unhooks activity events and frees ad objects; the
				// finalizer path just marks the handler disposed.
				if (disposing)
				{
					mainActivity.ConfigurationChanged -= MainActivity_ConfigurationChanged;
					mainActivity.Paused -= OnMainActivityPaused;
					mainActivity.Resumed -= OnMainActivityResumed;
                    DisposeAdObjects();
					adBuilder?.Dispose();
					adSize?.Dispose();
				}
				disposed = true;
			}
		}
		~AdMobViewHandler()
		{
			Dispose(false);
		}

        /// <summary>
        /// Passed to the base constructor, so the Height property is routed to MapHeight on top of
        /// the standard view mappings.
        /// </summary>
        public static IPropertyMapper PropertyMapper = new PropertyMapper<AdMobView, AdMobViewHandler>(ViewHandler.ViewMapper)
		{
			 ["Height"] = MapHeight
		};

	}
}
