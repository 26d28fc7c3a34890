// Stand-in for CocosSharp.Forms (CocosSharpView) and the engine's CCGameView. There is no native
// view: the game view is made when the Forms view (or its parent) first gets a size.
using System;
using Xamarin.Forms;

namespace CocosSharp
{
    public class CCGameView
    {
        private CCScene runningScene;

        public CCSizeI DesignResolution { get; set; }

        public void RunWithScene(CCScene scene)
        {
            runningScene = scene;
        }
    }

    public class CocosSharpView : View
    {
        private CCGameView gameView;

        /// <summary>Raised once, with the CCGameView as sender.</summary>
        public EventHandler ViewCreated { get; set; }

        /// <summary>
        /// The game view is made, sized to it, when this view or its parent first gets a non-empty
        /// size: without a renderer, laying out the parent alone does not reach this view.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            CreateGameView(width, height);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            VisualElement parent = Parent as VisualElement;
            if (parent != null)
            {
                parent.SizeChanged += (sender, e) => CreateGameView(parent.Width, parent.Height);
            }
        }

        private void CreateGameView(double width, double height)
        {
            if (gameView == null && width > 0 && height > 0)
            {
                gameView = new CCGameView { DesignResolution = new CCSizeI((int)width, (int)height) };
                ViewCreated?.Invoke(gameView, EventArgs.Empty);
            }
        }
    }
}
