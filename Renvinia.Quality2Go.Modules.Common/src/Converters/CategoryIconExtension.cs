using System;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Common.Converters
{
  /// <summary> Binding extension for converting category ids to icon images using IGraphicsProvider. </summary>
  public class CategoryIconExtension : BindableMarkupExtensionBase<string, ImageSource>
  {
    /// <summary>
    /// Static and shared by every instance; it must be assigned before any binding resolves an
    /// icon, or the getter throws.
    /// </summary>
    private static IGraphicsProvider _graphicsProvider;

    /// <summary> Gets or sets the graphics provider. </summary>
    /// <value> The graphics provider. </value>
    public static IGraphicsProvider GraphicsProvider
    {
      get => _graphicsProvider ?? throw new InvalidOperationException($"Cannot use {typeof(CategoryIconExtension).FullName} without setting property {nameof(GraphicsProvider)}.");

      set => _graphicsProvider = value;
    }

    /// <inheritdoc />
    protected override async Task SetActualValue(string categoryId) =>
      ActualValue = await GraphicsProvider.GetCategoryIconAsync(categoryId).ConfigureAwait(true);
  }
}
