/*
 * Connects a UIKit pull-to-refresh control to a Xamarin.Forms Command. When the user pulls,
 * ValueChanged runs the assigned command and passes the control itself as the parameter. Setting
 * IsRefreshing to false stops the spinner, and Message sets the control's title. All three
 * properties are write-only, so the owner pushes state in and never reads it back. RefreshCommand
 * must be set before the first pull, or that pull is only logged.
 */
using System;
using System.Runtime.CompilerServices;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Common;
using UIKit;
using Xamarin.Forms;

namespace PullToRefresh.iOS.Renderers
{
    public class FormsUIRefreshControl : UIRefreshControl
    {
        string message;
        bool isRefreshing;
        Command refreshCommand;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FormsUIRefreshControl()
        {
            this.ValueChanged += OnValueChanged;
        }

        public string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.message = value;
                this.AttributedTitle = new Foundation.NSAttributedString(this.message);
            }
        }

        public bool IsRefreshing
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.isRefreshing = value;

                // Only false has an effect here: setting true just stores the flag, because the
                // spinner is started by the user's pull, not by this setter.
                if (this.isRefreshing == false)
                {
                    LogService.Log("RMA:  FormsUIRefreshControl -> IsRefreshing = false;");
                    this.EndRefreshing();
                }
            }
        }

        public Command RefreshCommand
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.refreshCommand = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnValueChanged(object sender, EventArgs e)
        {
            if (refreshCommand != null)
            {
                //Cannot manually start refreshing, so manually invoking our event
                this.refreshCommand.Execute(this);
            }
            else
            {
                LogService.Log("RMA:  FormsUIRefreshControl -> RefreshCommand = null");
            }
        }
    }
}
