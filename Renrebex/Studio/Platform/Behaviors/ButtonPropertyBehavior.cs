using System.Windows;

using Renrebex.Deployment.Components;

namespace Renrebex.Studio.Platform.Behaviors
{
    /// <summary>
    /// Attached string properties that carry a button's title, description and image source text.
    /// </summary>
    public class ButtonPropertyBehavior
    {
        /// <summary>
        /// Defaults to an empty string, so reading an unset value never gives null.
        /// </summary>
        public static readonly DependencyProperty DescriptionTextProperty = DependencyProperty.RegisterAttached("DescriptionText", 
                                                                                                  typeof(string), typeof(ButtonPropertyBehavior), 
                                                                                                  new PropertyMetadata(string.Empty));

        public static string GetDescriptionText(DependencyObject obj)
        {
            return (string)obj.GetValue(ButtonPropertyBehavior.DescriptionTextProperty);
        }

        public static void SetDescriptionText(DependencyObject obj, string value)
        {
            obj.SetValue(ButtonPropertyBehavior.DescriptionTextProperty, value);
        }



        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.RegisterAttached("TitleText", 
                                                                                                  typeof(string), typeof(ButtonPropertyBehavior), 
                                                                                                  new PropertyMetadata(string.Empty));

        public static string GetTitleText(DependencyObject obj)
        {
            return (string)obj.GetValue(ButtonPropertyBehavior.TitleTextProperty);
        }

        public static void SetTitleText(DependencyObject obj, string value)
        {
            obj.SetValue(ButtonPropertyBehavior.TitleTextProperty, value);
        }




        /// <summary>
        /// Registered with only a callback, so the default is null, unlike the other two
        /// properties, which default to an empty string.
        /// </summary>
        public static readonly DependencyProperty ImageSourceTextProperty = DependencyProperty.RegisterAttached("ImageSourceText",
                                                                                                          typeof(string), typeof(ButtonPropertyBehavior),
                                                                                                          new PropertyMetadata(OnPropertyChangedCallback));
        public static string GetImageSourceText(DependencyObject obj)
        {
            return (string)obj.GetValue(ButtonPropertyBehavior.ImageSourceTextProperty);
        }

        public static void SetImageSourceText(DependencyObject obj, string value)
        {
            obj.SetValue(ButtonPropertyBehavior.ImageSourceTextProperty, value);
        }

        /// <summary>
        /// Empty: setting ImageSourceText triggers nothing beyond storing the value.
        /// </summary>
        private static void OnPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

    }
}
