// Stand-in for WPF's PresentationCore assembly, for the stand-in host only: the base types that
// GeoDraftSheets.UI's TopoPlanControl derives from. Nothing of WPF itself runs.
namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject { }
}

namespace System.Windows
{
    public class UIElement : Media.Visual { }
}
