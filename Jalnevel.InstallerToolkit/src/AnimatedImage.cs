/*
 * Plays a looping frame animation by stacking one hidden Image per file in an AbsoluteLayout and
 * switching which one is visible. startAnimation loops until stopAnimation clears the shared
 * running flag. finished then hides every frame and shows the optional final image.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class AnimatedImage : ContentView
    {
        AbsoluteLayout layout;
        Image[] images;
        Image finalImage;

        bool running;

        int count;

        public AnimatedImage(string[] imageList, string finalImageSrc = null)
        {
            running = false;
            count = imageList.Length;

            images = new Image[count];

            layout = new AbsoluteLayout();

            for(int i = 0; i < count; i++)
            {
                images[i] = new Image { Source = ImageSource.FromFile(imageList[i]), IsVisible = false, HorizontalOptions = LayoutOptions.Center };
                layout.Children.Add(images[i]);
            }

            if (finalImageSrc != null)
            {
                finalImage = new Image { Source = ImageSource.FromFile(finalImageSrc), IsVisible = false };
                layout.Children.Add(finalImage);
            }

            this.Content = layout;
        }

        public async void startAnimation()
        {
            int totalDuration = 2;
            // Each frame gets an equal share of two seconds: four images give 500 ms per frame.
            // The first pass shows images[1] first, so images[0] appears only after the index
            // wraps around.
            int delay = totalDuration * 1000 / count;
            running = true;
            int i = 0;
            while (running)
            {
                await Task.Delay(delay);
                int pre = i;
                i = (i + 1) % count;
                images[i].IsVisible = true;
                images[pre].IsVisible = false;
            }
        }

        public void stopAnimation()
        {
            // The loop ends after its current delay and leaves the last frame showing until
            // finished is called.
            running = false;
        }

        public void finished()
        {
            for(int i = 0; i < count; i++)
            {
                images[i].IsVisible = false;
            }
            if (finalImage != null)
                finalImage.IsVisible = true;
        }
    }
}
