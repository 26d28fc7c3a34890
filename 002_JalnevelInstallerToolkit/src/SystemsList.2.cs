using CocosSharp;
using Jalnevel.InstallerToolkit.CocosSharp;
using Newtonsoft.Json;
using Plugin.Vibrate;
using RestSharp;
using System.Net.Http;
using Xamarin.Auth;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class SystemsList : BaseContentPage
    {
        /// <summary>
        /// Text cell used for rows of the systems list.
        /// </summary>
        public class SystemTextCell : TextCell
        {
            public SystemTextCell()
            {
            }
        }
    }
}
