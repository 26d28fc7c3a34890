/*
 * Hosts a SiteView built from the given arrays, with DEL and ADD toolbar items that call its
 * Delete and Add methods. It refreshes the arrays each time the page appears, provided there are
 * more than one.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class SitePage : BaseContentPage
    {
        SiteView siteView;

        public SitePage(List<JalnevelArray> arrays)
        {
            // The lambda reads the siteView field when it runs, so it sees the view created below
            // even though this item is added first.
            ToolbarItems.Add(new ToolbarItem("DEL", null, () => {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Back Button Pressed");

                siteView.Delete();

            },0,0 ));

            ToolbarItems.Add(new ToolbarItem("ADD", null, () => {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Forward Button Pressed");

                siteView.Add();

            },0,0));


            siteView = new SiteView(arrays);
            Content = siteView;
            


                      
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // With zero or one array, updateArrays is skipped.
            if (siteView.arrays.Count > 1)
            {
                siteView.updateArrays();
            }

        }





    }
}
