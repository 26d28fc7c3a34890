/*
 * Wraps a click handler so it runs at most once per 500 ms window: the first click calls it and
 * sets a flag, and later clicks are dropped until an awaited delay clears the flag.
 */
using System;
using System.Threading.Tasks;


namespace Jalnevel.InstallerToolkit
{
    public class SingleClickListener
    {
        bool hasClicked = false;
        Action<object, EventArgs> _setOnClick;

        public SingleClickListener(Action<object, EventArgs> setOnClick) {
            _setOnClick = setOnClick;
        }

        public async void OnClick(object v, EventArgs e)
        {
            if (!hasClicked)
            {
                _setOnClick(v, e);
                hasClicked = true;
                await reset();
            }
        }

        async Task reset()
        {
            await Task.Delay(500);
            hasClicked = false;
        }

    }
}
