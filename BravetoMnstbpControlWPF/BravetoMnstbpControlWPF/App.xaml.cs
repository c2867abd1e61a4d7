/*
 * Gives every window and user control the same default font by overriding the default value of the
 * Style property for the Window and UserControl types. Each instance then starts with that font
 * family and a size of 13 unless it sets its own style.
 */
namespace BravetoMnstbpControlWPF
{
    using System.Windows;
    using System.Windows.Media;
    using Elysium;
    using Elysium.Controls;

    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public App()
            : base()
        {
            // デフォルトフォント
            var fontFamily = new FontFamily("メイリオ");

            var windowStyle = new Style(typeof(System.Windows.Window));
            windowStyle.Setters.Add(new Setter(System.Windows.Window.FontFamilyProperty, fontFamily));
            // The cast makes the boxed setter value a double, which the FontSize property
            // requires; a plain int literal would not match the property type.
            windowStyle.Setters.Add(new Setter(System.Windows.Window.FontSizeProperty, (double)13));
            System.Windows.Window.StyleProperty.OverrideMetadata(typeof(System.Windows.Window), new FrameworkPropertyMetadata(windowStyle));

            var userControlStyle = new Style(typeof(System.Windows.Controls.UserControl));
            userControlStyle.Setters.Add(new Setter(System.Windows.Controls.UserControl.FontFamilyProperty, fontFamily));
            userControlStyle.Setters.Add(new Setter(System.Windows.Controls.UserControl.FontSizeProperty, (double)13));
            System.Windows.Window.StyleProperty.OverrideMetadata(typeof(System.Windows.Controls.UserControl), new FrameworkPropertyMetadata(userControlStyle));
        }

    }
}
