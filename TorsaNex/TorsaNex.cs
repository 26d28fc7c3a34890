/*
 * Declares a Xamarin.iOS binding that the binding generator turns into managed proxies for a
 * native barcode-scanning library, mapping each member through its Export attribute to the
 * Objective-C selector in the comment above it. SIBarcodePicker binds a view controller: the
 * static Prepare overloads take an app key and optionally a camera facing preference, other calls
 * start and stop scanning, switch the torch, and enable individual symbologies. Its
 * OverlayController property attaches an SIOverlayController, which configures the on-screen
 * chrome and reports results through SIOverlayControllerDelegate as a scanned-barcode dictionary,
 * a cancel-status dictionary, or manual search text. SendNextFrameToDelegate hands a captured
 * frame's bytes and dimensions to an SINextFrameDelegate.
 */
using System;

using System.Drawing;
using ObjCRuntime;
using Foundation;
using UIKit;
using CoreGraphics;
using AVFoundation;
namespace TorsaNex
{
	// @interface TorsaNexBarcodePicker : UIViewController
	[BaseType (typeof(UIViewController), Name = "TorsaNexBarcodePicker")]
	interface SIBarcodePicker
	{
		// @property (nonatomic, strong) SIOverlayController * overlayController;
		[Export ("overlayController", ArgumentSemantic.Strong)]
		SIOverlayController OverlayController { set; }

		// -(void)setSize:(CGSize)size;
		[Export ("size", ArgumentSemantic.Assign)]
		CGSize Size { set; }

		// +(void)prepareWithAppKey:(NSString *)appKey;
		[Static]
		[Export ("prepareWithAppKey:")]
		void Prepare (string appKey);

		// +(void)prepareWithAppKey:(NSString *)appKey cameraFacingPreference:(SICameraFacingDirection)facing;
		[Static]
		[Export ("prepareWithAppKey:cameraFacingPreference:")]
		void Prepare (string appKey, SICameraFacingDirection facing);

		// -(void)startScanning;
		[Export ("startScanning")]
		void StartScanning ();

		// -(void)stopScanning;
		[Export ("stopScanning")]
		void StopScanning ();

		// -(void)stopScanningAndKeepTorchState;
		[Export ("stopScanningAndKeepTorchState")]
		void StopScanningAndKeepTorchState ();

		// -(void)switchTorchOn:(BOOL)enabled;
		[Export ("switchTorchOn:")]
		void SwitchTorchOn (bool enabled);

		// -(void)set1DScanningEnabled:(BOOL)enabled;
		[Export ("set1DScanningEnabled:")]
		void Set1DScanningEnabled (bool enabled);

		// -(void)set2DScanningEnabled:(BOOL)enabled;
		[Export ("set2DScanningEnabled:")]
		void Set2DScanningEnabled (bool enabled);

		// -(void)setCodabarEnabled:(BOOL)enabled;
		[Export ("setCodabarEnabled:")]
		void SetCodabarEnabled (bool enabled);

		// -(void)setCode11Enabled:(BOOL)enabled;
		[Export ("setCode11Enabled:")]
		void SetCode11Enabled (bool enabled);

		// -(void)setCode128Enabled:(BOOL)enabled;
		[Export ("setCode128Enabled:")]
		void SetCode128Enabled (bool enabled);

		// -(void)setCode25Enabled:(BOOL)enabled;
		[Export ("setCode25Enabled:")]
		void SetCode25Enabled (bool enabled);

		// -(void)setCode39Enabled:(BOOL)enabled;
		[Export ("setCode39Enabled:")]
		void SetCode39Enabled (bool enabled);

		// -(void)setCode93Enabled:(BOOL)enabled;
		[Export ("setCode93Enabled:")]
		void SetCode93Enabled (bool enabled);

		// -(void)setUpceEnabled:(BOOL)enabled;
		[Export ("setUpceEnabled:")]
		void SetUpceEnabled (bool enabled);

		// -(void)setQrEnabled:(BOOL)enabled;
		[Export ("setQrEnabled:")]
		void SetQrEnabled (bool enabled);

		// -(void)setDataMatrixEnabled:(BOOL)enabled;
		[Export ("setDataMatrixEnabled:")]
		void SetDataMatrixEnabled (bool enabled);

		// -(void)setItfEnabled:(BOOL)enabled;
		[Export ("setItfEnabled:")]
		void SetItfEnabled (bool enabled);

		// -(void)setEan13AndUpc12Enabled:(BOOL)enabled;
		[Export ("setEan13AndUpc12Enabled:")]
		void SetEan13AndUpc12Enabled (bool enabled);

		// -(void)setEan8Enabled:(BOOL)enabled;
		[Export ("setEan8Enabled:")]
		void SetEan8Enabled (bool enabled);

		// -(void)setPdf417Enabled:(BOOL)enabled;
		[Export ("setPdf417Enabled:")]
		void SetPdf417Enabled (bool enabled);

		// -(void)setAztecEnabled:(BOOL)enabled;
		[Export ("setAztecEnabled:")]
		void SetAztecEnabled (bool enabled);

		// -(void)setMaxiCodeEnabled:(BOOL)enabled;
		[Export ("setMaxiCodeEnabled:")]
		void SetMaxiCodeEnabled (bool enabled);

		// -(void)setMicroDataMatrixEnabled:(BOOL)enabled;
		[Export ("setMicroDataMatrixEnabled:")]
		void SetMicroDataMatrixEnabled (bool enabled);

		// -(void)setGS1DataBarEnabled:(BOOL)enabled;
		[Export ("setGS1DataBarEnabled:")]
		void SetGS1DataBarEnabled (bool enabled);

		// -(void)setGS1DataBarExpandedEnabled:(BOOL)enabled;
		[Export ("setGS1DataBarExpandedEnabled:")]
		void SetGS1DataBarExpandedEnabled (bool enabled);

		// -(void)setGS1DataBarLimitedEnabled:(BOOL)enabled;
		[Export ("setGS1DataBarLimitedEnabled:")]
		void SetGS1DataBarLimitedEnabled (bool enabled);

		// -(void)setMsiPlesseyEnabled:(BOOL)enabled;
		[Export ("setMsiPlesseyEnabled:")]
		void SetMsiPlesseyEnabled (bool enabled);

		// -(void)setMsiPlesseyChecksumType:(SIMsiPlesseyChecksumType)checksumType;
		[Export ("setMsiPlesseyChecksumType:")]
		void SetMsiPlesseyChecksumType (SIMsiPlesseyChecksumType checksumType);

		// -(void)setInverseDetectionEnabled:(BOOL)enabled;
		[Export ("setInverseDetectionEnabled:")]
		void SetInverseDetectionEnabled (bool enabled);

		// -(void)setScanningHotSpotToX:(float)x andY:(float)y;
		[Export ("setScanningHotSpotToX:andY:")]
		void SetScanningHotSpot (float x, float y);

		// -(void)setScanningHotSpotHeight:(float)height;
		[Export ("setScanningHotSpotHeight:")]
		void SetScanningHotSpotHeight (float height);

		// @property AVCaptureVideoOrientation cameraPreviewOrientation;
		[Export ("cameraPreviewOrientation", ArgumentSemantic.Assign)]
		AVCaptureVideoOrientation CameraPreviewOrientation { set; }

		// -(void)force2dRecognition:(BOOL)force;
		[Export ("force2dRecognition:")]
		void Force2dRecognition (bool force);

		// -(void)disableStandbyState;
		[Export ("disableStandbyState")]
		void DisableStandbyState ();

		// -(void)restrictActiveScanningArea:(BOOL)enabled;
		[Export ("restrictActiveScanningArea:")]
		void RestrictActiveScanningArea (bool enabled);

		// -(void)sendNextFrameToDelegate:(id<SINextFrameDelegate>)nextFrameDelegate;
		[Export ("sendNextFrameToDelegate:")]
		void SendNextFrameToDelegate (SINextFrameDelegate nextFrameDelegate);
	}

	// @interface TorsaNexOverlayController : UIViewController
	[BaseType (typeof(UIViewController), Name = "TorsaNexOverlayController", Delegates = new string [] { "WeakDelegate" }, Events = new Type [] { typeof(SIOverlayControllerDelegate) })]
	interface SIOverlayController
	{
		// Wrap makes Delegate a typed, set-only view over WeakDelegate: assigning it stores the
		// object in WeakDelegate, and null is accepted to detach. The Delegates and Events entries
		// on the BaseType attribute make the generator expose the three protocol callbacks as C#
		// events, using the EventArgs names given on the protocol methods. Those events work by
		// placing an internal delegate object in WeakDelegate, so assigning Delegate or
		// WeakDelegate replaces it, and whichever assignment comes last receives the callbacks.
		// The native property uses assign semantics, so the Objective-C side does not retain the
		// delegate object.
		[Wrap ("WeakDelegate")]
		[NullAllowed]
		SIOverlayControllerDelegate Delegate { set; }

		// @property (atomic, assign) id<SIOverlayControllerDelegate> _Nullable delegate;
		[NullAllowed, Export ("delegate", ArgumentSemantic.Assign)]
		NSObject WeakDelegate { get; set; }

		// @property (nonatomic, strong) UIToolbar * toolBar;
		[Export ("toolBar", ArgumentSemantic.Strong)]
		UIToolbar ToolBar { set; }

		// @property (nonatomic, strong) UISearchBar * manualSearchBar;
		[Export ("manualSearchBar", ArgumentSemantic.Strong)]
		UISearchBar ManualSearchBar { set; }

		// -(void)showToolBar:(BOOL)show;
		[Export ("showToolBar:")]
		void ShowToolBar (bool show);

		// -(void)setToolBarButtonCaption:(NSString *)caption;
		[Export ("setToolBarButtonCaption:")]
		void SetToolBarButtonCaption (string caption);

		// -(void)showSearchBar:(BOOL)show;
		[Export ("showSearchBar:")]
		void ShowSearchBar (bool show);

		// -(void)setSearchBarPlaceholderText:(NSString *)caption;
		[Export ("setSearchBarPlaceholderText:")]
		void SetSearchBarPlaceholderText (string caption);

		// -(void)setSearchBarActionButtonCaption:(NSString *)caption;
		[Export ("setSearchBarActionButtonCaption:")]
		void setSearchBarActionButtonCaption (string caption);

		// -(void)setSearchBarCancelButtonCaption:(NSString *)caption;
		[Export ("setSearchBarCancelButtonCaption:")]
		void SetSearchBarCancelButtonCaption (string caption);

		// -(void)setSearchBarKeyboardType:(UIKeyboardType)keyboardType;
		[Export ("setSearchBarKeyboardType:")]
		void SetSearchBarKeyboardType (UIKeyboardType keyboardType);

		// -(void)setMaxSearchBarBarcodeLength:(int)length;
		[Export ("setMaxSearchBarBarcodeLength:")]
		void SetMaxSearchBarBarcodeLength (int length);

		// -(void)setMinSearchBarBarcodeLength:(int)length;
		[Export ("setMinSearchBarBarcodeLength:")]
		void SetMinSearchBarBarcodeLength (int length);

		// -(void)setVibrateEnabled:(BOOL)enabled;
		[Export ("setVibrateEnabled:")]
		void SetVibrateEnabled (bool enabled);

		// -(void)setBeepEnabled:(BOOL)enabled;
		[Export ("setBeepEnabled:")]
		void SetBeepEnabled (bool enabled);

		// -(void)setTorchEnabled:(BOOL)enabled;
		[Export ("setTorchEnabled:")]
		void SetTorchEnabled (bool enabled);

		// -(void)setTorchButtonRelativeX:(float)x relativeY:(float)y width:(float)width height:(float)height;
		[Export ("setTorchButtonRelativeX:relativeY:width:height:")]
		void SetTorchButtonRelativePosition (float x, float y, float width, float height);

		// -(void)setCameraSwitchVisibility:(SICameraSwitchVisibility)visibility;
		[Export ("setCameraSwitchVisibility:")]
		void SetCameraSwitchVisibility (SICameraSwitchVisibility visibility);

		// -(void)setCameraSwitchButtonRelativeInverseX:(float)x relativeY:(float)y width:(float)width height:(float)height;
		[Export ("setCameraSwitchButtonRelativeInverseX:relativeY:width:height:")]
		void SetCameraSwitchButtonRelativePosition (float x, float y, float width, float height);

		// -(void)setLogoXOffset:(int)xOffset yOffset:(int)yOffset landscapeXOffset:(int)landscapeXOffset landscapeYOffset:(int)landscapeYOffset;
		[Export ("setLogoXOffset:yOffset:landscapeXOffset:landscapeYOffset:")]
		void SetLogoOffset (int xOffset, int yOffset, int landscapeXOffset, int landscapeYOffset);

		// -(void)setViewfinderHeight:(float)height width:(float)width landscapeHeight:(float)landscapeHeight landscapeWidth:(float)landscapeWidth;
		[Export ("setViewfinderHeight:width:landscapeHeight:landscapeWidth:")]
		void SetViewfinderSize (float height, float width, float landscapeHeight, float landscapeWidth);

		// -(void)setViewfinderColor:(float)red green:(float)green blue:(float)blue;
		[Export ("setViewfinderColor:green:blue:")]
		void SetViewfinderColor (float red, float green, float blue);

		// -(void)setViewfinderDecodedColor:(float)red green:(float)green blue:(float)blue;
		[Export ("setViewfinderDecodedColor:green:blue:")]
		void SetViewfinderDecodedColor (float red, float green, float blue);

		// -(void)resetUI;
		[Export ("resetUI")]
		void ResetUI ();

		// -(void)drawViewfinder:(BOOL)draw;
		[Export ("drawViewfinder:")]
		void DrawViewfinder (bool draw);

		// -(void)setTextForInitializingCamera:(NSString *)text;
		[Export ("setTextForInitializingCamera:")]
		void SetTextForInitializingCamera (string text);

		// -(void)setProperty:(NSString *)property toValue:(BOOL)value;
		[Export ("setProperty:toValue:")]
		void SetProperty (string property, bool value);
	}

	// @protocol SIOverlayControllerDelegate <NSObject>
	[Protocol, Model]
	[BaseType (typeof(NSObject))]
	interface SIOverlayControllerDelegate
	{
		// @required -(void)torsaNexOverlayController:(SIOverlayController *)overlayController didScanBarcode:(NSDictionary *)barcode;
		[Export ("torsaNexOverlayController:didScanBarcode:"), Abstract, EventArgs ("SIOverlayControllerDidScan")]
		void DidScanBarcode (SIOverlayController overlayController, NSDictionary barcode);

		// @required -(void)torsaNexOverlayController:(SIOverlayController *)overlayController didCancelWithStatus:(NSDictionary *)status;
		[Export ("torsaNexOverlayController:didCancelWithStatus:"), Abstract, EventArgs ("SIOverlayControllerDidCancel")]
		void DidCancel (SIOverlayController overlayController, NSDictionary status);

		// @required -(void)torsaNexOverlayController:(SIOverlayController *)overlayController didManualSearch:(NSString *)text;
		[Export ("torsaNexOverlayController:didManualSearch:"), Abstract, EventArgs ("SIOverlayControllerDidManualSearch")]
		void DidManualSearch (SIOverlayController overlayController, string text);
	}

	// @protocol SINextFrameDelegate
	[Protocol, Model]
	[BaseType (typeof(NSObject))]
	interface SINextFrameDelegate
	{
		// @required -(void)torsaNexBarcodePicker:(SIBarcodePicker *)barcodePicker didCaptureImage:(NSData *)image withHeight:(int)height withWidth:(int)width;
		[Export ("torsaNexBarcodePicker:didCaptureImage:withHeight:withWidth:"), Abstract]
		void DidCaptureImage (SIBarcodePicker barcodePicker, NSData image, int height, int width);
	}
}
