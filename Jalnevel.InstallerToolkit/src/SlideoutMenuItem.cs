using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Used to show the buttons of the slideout menu
    /// </summary>
    public class MainSlideoutMenuCell : ViewCell
    {
        public MainSlideoutMenuCell()
        {
            var buttonIcon = new Image
            {
                HeightRequest = 24,
                WidthRequest = 24,
            };

            var buttonText = new Label
            {
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                StyleId = "slideout_menu_label"
            };

            // Binding paths are strings and must match the lowercase property names of
            // SlideoutMenuItem.
            buttonIcon.SetBinding(Image.SourceProperty, "imageSource");
            buttonText.SetBinding(Label.TextProperty, "name");

            // attach the text of the button to the button so it can be retreived during tap
            buttonText.StyleId = "Main_Slideout_Button"; // id used by tapped timer

            var stack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Fill,
                Padding = new Thickness(10, 0),
                Children = { buttonIcon, buttonText },
            };

            this.View = stack;
        }
    }

    /// <summary>
    ///  Class that holds the menu items which will be used to populate the slideout menu.
    /// </summary>
    public class SlideoutMenuItem
    {
        public string name { get; private set; }

        public string id {get; private set;}

        public ImageSource imageSource { get; private set; }

        public SlideoutMenuItem(string name, string id, string imageFile)
        {
            this.name = name;
            this.id = id;
            this.imageSource = ImageSource.FromFile(imageFile);
        }
    }
}
