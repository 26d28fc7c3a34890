/*
 * Replaces the thumb and track drawables of Forms switches with light-theme images looked up by
 * resource name. It wraps them in state lists so the image follows the switch's checked and
 * enabled state.
 */
using System;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Jalnevel.InstallerToolkit.Android
{
    //Switch doesn't have light switch definition in Xamarin.Forms.Platform.Android.
    public class CustomSwitchLightRenderer : Xamarin.Forms.Platform.Android.SwitchRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
            base.OnElementChanged(e);

            Drawable thumbOnDrawable = ResourceManager.GetDrawable(Resources, "toolkitlight_switch_thumb_activated_holo_light");
            Drawable thumbOffDrawable = ResourceManager.GetDrawable(Resources, "toolkitlight_switch_thumb_holo_light");
            Drawable onDrawable = ResourceManager.GetDrawable(Resources, "toolkitlight_switch_bg_holo_light");
            Drawable offDrawable = ResourceManager.GetDrawable(Resources, "toolkitlight_switch_bg_disabled_holo_light");

            if (Control != null)
            {
                // A state list uses the first entry whose states all match. Checked must therefore
                // come before enabled, and the empty set, added last, matches any remaining state.
                StateListDrawable thumbStateList = new StateListDrawable();
                thumbStateList.AddState(new[] { global::Android.Resource.Attribute.StateChecked }, thumbOnDrawable);
                thumbStateList.AddState(new[] { global::Android.Resource.Attribute.StateEnabled }, thumbOffDrawable);
                thumbStateList.AddState(new int[] { }, thumbOffDrawable);

                // Example: a checked or enabled switch shows the plain track, and only a disabled,
                // unchecked switch falls through to the disabled track.
                StateListDrawable switchStateList = new StateListDrawable();
                switchStateList.AddState(new[] { global::Android.Resource.Attribute.StateChecked }, onDrawable);
                switchStateList.AddState(new[] { global::Android.Resource.Attribute.StateEnabled }, onDrawable);
                switchStateList.AddState(new int[] { }, offDrawable);

                Control.ThumbDrawable = thumbStateList;
                Control.TrackDrawable = switchStateList;
            }
        }
    }
}
