/*
 * XAML markup extension that loads an image from a resource embedded in this same assembly, named
 * by Source; a null Source yields null.
 */
using System;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreTra
{
  [ContentProperty("Source")]
  public class ImageResourceExtension : IMarkupExtension
  {
    public string Source { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider)
    {
      if (Source == null) return null;

      return ImageSource.FromResource(Source, typeof(ImageResourceExtension).Assembly);
    }
  }
}
