using System.Windows;
using System.Windows.Controls;

namespace Renrebex.Deployment
{
    /// <summary>
    /// The about box: product name, release version and OK.
    /// </summary>
    public class AboutDialog : Window
    {
        public AboutDialog()
        {
            this.Title = "About";
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.ResizeMode = ResizeMode.NoResize;

            var ok = new Button { Content = "OK", Width = 75, IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (sender, e) => this.Close();

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "QlikView Renrebex", FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "Version " + RegistryConstants.ReleaseVersion, Margin = new Thickness(0, 4, 0, 12) });
            panel.Children.Add(ok);
            this.Content = panel;
        }
    }
}
