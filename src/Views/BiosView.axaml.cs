/*
 * Avalonia user control whose constructor loads its matching XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dalvidex.Views
{
    public partial class BiosView : UserControl
    {
        public BiosView() { InitializeComponent(); }
        /// <summary>
        /// Fills this instance from its paired XAML; without it the control stays empty.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
