// Stand-in for the CocosSharp engine's scene, layers, sprite and texture (CCScene, CCLayer,
// CCLayerColor, CCSprite, CCTexture2D). No image is loaded and nothing is drawn.
namespace CocosSharp
{
    public class CCScene : CCNode
    {
        public CCScene(CCGameView gameView)
        {
            GameView = gameView;
        }

        public void AddLayer(CCLayer layer, int zOrder = 0)
        {
            AddChild(layer, zOrder);
        }
    }

    public class CCLayer : CCNode
    {
    }

    public class CCLayerColor : CCLayer
    {
        public CCLayerColor()
        {
        }

        public CCLayerColor(CCColor4B color)
        {
            Color = new CCColor3B(color);
            Opacity = color.A;
        }
    }

    /// <summary>Its content size is its texture's.</summary>
    public class CCSprite : CCNode
    {
        public CCTexture2D Texture { get; set; }

        public CCSprite(string fileName)
        {
            Texture = new CCTexture2D(fileName);
        }

        public override CCSize ContentSize
        {
            get { return Texture.ContentSize; }
        }
    }

    /// <summary>Loads nothing; every texture counts as 100 x 100 units.</summary>
    public class CCTexture2D
    {
        internal CCSize ContentSize
        {
            get { return new CCSize(100, 100); }
        }

        public CCTexture2D(string fileName)
        {
        }
    }
}
