using CoreGraphics;
using ObjCRuntime;
using Foundation;

namespace ObtaVel.iOS
{
	// @interface SBSSymbologySettings : NSObject
	[BaseType(typeof(NSObject), Name = "SBSSymbologySettings")]
	interface SymbologySettings
	{
		// -(void)setActiveSymbolCounts:(NSSet<NSNumber *> * _Nonnull)symbolCounts;
		[Export("activeSymbolCounts")]
		NSSet ActiveSymbolCounts { set; }

		// -(void)setChecksums:(NSSet<NSNumber *> * _Nonnull)checksums;
		[Export("checksums")]
		NSSet Checksums { set; }

		// -(void)setColorInvertedEnabled:(BOOL)enabled;
		[Export("colorInvertedEnabled")]
		bool ColorInvertedEnabled { set; }

		// -(void)setEnabled:(BOOL)enabled;
		[Export("enabled")]
		bool Enabled { set; }

		// -(void)setExtension:(NSString * _Nonnull)extension enabled:(BOOL)enabled;
		[Export("setExtension:enabled:")]
		void SetExtensionEnabled(string extension, bool enabled);

		// -(void)setSymbology:(SBSSymbology)symbology;
		[Export("symbology")]
		Symbology Symbology { set; }
	}
}
