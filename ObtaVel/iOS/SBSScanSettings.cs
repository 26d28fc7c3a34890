using Foundation;
using ObjCRuntime;
using CoreGraphics;

namespace ObtaVel.iOS
{
	// @interface SBSScanSettings : NSObject
	[BaseType(typeof(NSObject), Name = "SBSScanSettings")]
	interface ScanSettings
	{
		// -(void)enableSymbologies:(NSSet<NSNumber *> * _Nonnull)symbologies;
		[Export("enableSymbologies:")]
		void EnableSymbologies(NSSet symbologies);

		// -(void)setActiveScanningAreaLandscape:(CGRect)area;
		[Export("activeScanningAreaLandscape")]
		CGRect ActiveScanningAreaLandscape { set; }

		// -(void)setActiveScanningAreaPortrait:(CGRect)area;
		[Export("activeScanningAreaPortrait")]
		CGRect ActiveScanningAreaPortrait { set; }

		// -(void)setActiveScanningArea:(CGRect)area;
		[Export("setActiveScanningArea:")]
		void SetActiveScanningArea(CGRect area);

		// -(void)setCameraFacingPreference:(SBSCameraFacingDirection)cameraFacingPreference;
		[Export("cameraFacingPreference")]
		CameraFacingDirection CameraFacingDirection { set; }

		// -(void)setCodeCachingDuration:(NSInteger)codeCachingDuration;
		[Export("codeCachingDuration")]
		nint CodeCachingDuration { set; }

		// -(void)setCodeDuplicateFilter:(NSInteger)filter;
		[Export("codeDuplicateFilter")]
		nint CodeDuplicateFilter { set; }

		// -(void)setCodeRejectionEnabled:(BOOL)enabled;
		[Export("codeRejectionEnabled")]
		bool CodeRejectionEnabled { set; }

		// -(void)setDeviceName:(NSString * _Nullable)deviceName;
		[NullAllowed, Export("deviceName")]
		string DeviceName { set; }

		// -(void)setForce2dRecognition:(BOOL)force2dRecognition;
		[Export("force2dRecognition")]
		bool Force2dRecognition { set; }

		// -(void)setHighDensityModeEnabled:(BOOL)enabled;
		[Export("highDensityModeEnabled")]
		bool HighDensityModeEnabled { set; }

		// -(void)setMaxNumberOfCodesPerFrame:(NSInteger)amount;
		[Export("maxNumberOfCodesPerFrame")]
		nint MaxNumberOfCodesPerFrame { set; }

		// -(void)setMotionCompensationEnabled:(BOOL)motionCompensationEnabled;
		[Export("motionCompensationEnabled")]
		bool MotionCompensationEnabled { set; }

		// -(void)setProperty:(NSString * _Nonnull)property toValue:(NSInteger)value;
		[Export("setProperty:toValue:")]
		void SetProperty(string property, nint value);

		// -(void)setRelativeZoom:(float)relativeZoom;
		[Export("relativeZoom")]
		float RelativeZoom { set; }

		// -(void)setRestrictedAreaScanningEnabled:(BOOL)enabled;
		[Export("restrictedAreaScanningEnabled")]
		bool RestrictedAreaScanningEnabled { set; }

		// -(void)setScanningHotSpot:(CGPoint)hotSpot;
		[Export("scanningHotSpot")]
		CGPoint ScanningHotSpot { set; }

		// -(void)setSymbology:(SBSSymbology)symbology enabled:(BOOL)enabled;
		[Export("setSymbology:enabled:")]
		void SetSymbologyEnabled(Symbology symbology, bool enabled);

		// -(void)setWorkingRange:(SBSWorkingRange)workingRange;
		[Export("workingRange")]
		WorkingRange WorkingRange { set; }
	}
}
