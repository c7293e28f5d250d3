// Stand-in for WPF's PresentationFramework assembly, for the stand-in host only: the base types
// that GeoDraftSheets.UI's TopoPlanControl derives from. Its own controls are not here, so opening
// the palette reports that WPF is missing.
namespace System.Windows
{
    public class FrameworkElement : UIElement { }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }
    public class ContentControl : Control { }
    public class UserControl : ContentControl { }
}
