/*
 * Gives subclasses a Name property that returns their ToString text.
 */
namespace Jalnevel.InstallerToolkit
{
    public class BaseObject
    {
        public string Name { get
            {
                return this.ToString();
            }
        }
    }
}
