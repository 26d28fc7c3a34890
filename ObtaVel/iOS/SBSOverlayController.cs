/*
 * Declares the C# binding over the native scanning overlay, a view controller whose exported
 * methods and setter-only properties each map to one Objective-C selector, so calls pass straight
 * to the native object. Setter-only properties such as GuiStyle are exported under the property
 * name, so assigning them invokes the native set-prefixed selector, as the adjacent native
 * signatures show. Cancellation travels back from the native side through a weak delegate
 * implementing CancelDelegate. The Delegates and Events entries on the base type let the binding
 * generator also expose DidCancel as a C# event whose arguments type is named
 * ScanOverlayDidCancel.
 */
using System;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using UIKit;

namespace ObtaVel.iOS
{
	// @interface SBSOverlayController : UIViewController
	[BaseType(typeof(UIViewController), Name = "SBSOverlayController", Delegates = new string[] { "WeakCancelDelegate" }, Events = new Type[] { typeof(CancelDelegate) })]
	interface ScanOverlay
	{
		// -(void)resetUI;
		[Export("resetUI")]
		void ResetUI();

		// -(void)setBeepEnabled:(BOOL)enabled;
		[Export("setBeepEnabled:")]
		void SetBeepEnabled(bool enabled);

		// -(void)setCameraSwitchButtonBackAccessibilityLabel:(NSString *)label hint:(NSString *)hint;
		[Export("setCameraSwitchButtonBackAccessibilityLabel:hint:")]
		void SetCameraSwitchButtonBackAccessibilityLabel(string label, string hint);

		// -(void)setCameraSwitchButtonFrontAccessibilityLabel:(NSString *)label hint:(NSString *)hint;
		[Export("setCameraSwitchButtonFrontAccessibilityLabel:hint:")]
		void SetCameraSwitchButtonFrontAccessibilityLabel(string label, string hint);

		// -(void)setCameraSwitchButtonRightMargin:(float)rightMargin topMargin:(float)topMargin width:(float)width height:(float)height;
		[Export("setCameraSwitchButtonRightMargin:topMargin:width:height:")]
		void SetCameraSwitchButtonMarginsAndSize(float rightMargin, float topMargin, float width, float height);

		// -(void)setCameraSwitchVisibility:(SBSCameraSwitchVisibility)visibility;
		[Export("setCameraSwitchVisibility:")]
		void SetCameraSwitchVisibility(CameraSwitchVisibility visibility);

		// -(void)setMissingCameraPermissionInfoText:(NSString *)infoText;
		[Export("setMissingCameraPermissionInfoText:")]
		void setMissingCameraPermissionInfoText(string infoText);

		// -(void)setTorchButtonLeftMargin:(float)leftMargin topMargin:(float)topMargin width:(float)width height:(float)height;
		[Export("setTorchButtonLeftMargin:topMargin:width:height:")]
		void SetTorchButtonMarginsAndSize(float leftMargin, float topMargin, float width, float height);

		// -(void)setTorchEnabled:(BOOL)enabled;
		[Export("setTorchEnabled:")]
		void SetTorchEnabled(bool enabled);

		// -(void)setTorchOffButtonAccessibilityLabel:(NSString *)label hint:(NSString *)hint;
		[Export("setTorchOffButtonAccessibilityLabel:hint:")]
		void SetTorchOffAccessibilityLabel(string label, string hint);

		// -(void)setTorchOnButtonAccessibilityLabel:(NSString *)label hint:(NSString *)hint;
		[Export("setTorchOnButtonAccessibilityLabel:hint:")]
		void SetTorchOnButtonAccessibilityLabel(string label, string hint);

		// -(void)setVibrateEnabled:(BOOL)enabled;
		[Export("setVibrateEnabled:")]
		void SetVibrateEnabled(bool enabled);

		// -(void)setViewfinderColor:(float)red green:(float)green blue:(float)blue;
		[Export("setViewfinderColor:green:blue:")]
		void SetViewfinderColor(float red, float green, float blue);

		// -(void)setViewfinderDecodedColor:(float)red green:(float)green blue:(float)blue;
		[Export("setViewfinderDecodedColor:green:blue:")]
		void SetViewfinderDecodedColor(float red, float green, float blue);

		// -(void)setViewfinderHeight:(float)height width:(float)width landscapeHeight:(float)landscapeHeight landscapeWidth:(float)landscapeWidth;
		[Export("setViewfinderHeight:width:landscapeHeight:landscapeWidth:")]
		void SetViewfinderDimension(float height, float width, float landscapeHeight, float landscapeWidth);

		// -(void)setViewfinderLandscapeWidth:(float)width height:(float)height;
		[Export("setViewfinderLandscapeWidth:height:")]
		void SetViewfinderLandscapeDimension(float width, float height);

		// -(void)setViewfinderPortraitWidth:(float)width height:(float)height;
		[Export("setViewfinderPortraitWidth:height:")]
		void SetViewfinderPortraitDimension(float width, float height);

		// -(void)showToolBar:(BOOL)show;
		[Export("showToolBar:")]
		void ShowToolBar(bool show);

		// -(void)setToolBarButtonCaption:(NSString *)caption;
		[Export("setToolBarButtonCaption:")]
		void SetToolBarButtonCaption(string caption);

		// @property (nonatomic, getter = _cancelDelegate, setter = setCancelDelegate:, weak) id<SBSCancelDelegate> cancelDelegate;
		[NullAllowed, Export("cancelDelegate", ArgumentSemantic.Weak)]
		NSObject WeakCancelDelegate { [Bind("_cancelDelegate")] get; set; }

		// This is a typed, write-only view of the same native weak cancelDelegate slot, so
		// assigning here replaces anything set through WeakCancelDelegate, and reading the current
		// value has to go through WeakCancelDelegate. The generated cancel event is also wired
		// through that slot, so setting this property and subscribing to the event overwrite each
		// other. Because the slot is weak, the native object does not retain the delegate, and the
		// caller must keep its own reference or callbacks can stop.
		[Wrap("WeakCancelDelegate")]
		CancelDelegate CancelDelegate { set; }

		// -(void)setGuiStyle:(SBSGuiStyle)style;
		[Export("guiStyle")]
		GuiStyle GuiStyle { set; }
	}

	// @protocol SBSCancelDelegate <NSObject>
	[Model, Protocol]
	[BaseType(typeof(NSObject))]
	interface CancelDelegate
	{
		// @optional -(void)didCancel:(SBSOverlayController * _Nonnull)overlay withStatus:(NSDictionary * _Nonnull)status;
		[Export("didCancel:withStatus:"), EventArgs("ScanOverlayDidCancel")]
		void DidCancel(ScanOverlay overlay, NSDictionary status);
	}
}
