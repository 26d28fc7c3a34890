/*
 * A Xamarin.Forms Label with an extra TextKey string, which raises PropertyChanged only when the
 * key changes by ordinal comparison.
 */
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class ListLabel : Label
    {
		private string _TextKey;
		public string TextKey
		{
			get { return _TextKey; }
			set
			{
				if (_TextKey != value && !string.Equals(_TextKey, value, System.StringComparison.Ordinal))
				{
					_TextKey = value;
					this.OnPropertyChanged("TextKey");
				}
			}
		}
	}
}
