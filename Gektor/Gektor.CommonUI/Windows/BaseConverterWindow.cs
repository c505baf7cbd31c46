using System.Windows;

namespace Gektor.CommonUI.Windows
{
    /// <summary>
    /// The base of a tool's main window: centred on the screen, as high as its content and
    /// resizable in width.
    /// </summary>
    public class BaseConverterWindow : Window
    {
        public BaseConverterWindow()
        {
            Width = 480;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
