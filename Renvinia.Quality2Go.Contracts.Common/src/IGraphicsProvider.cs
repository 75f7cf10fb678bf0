/*
 * Asynchronously resolves display graphics: a Xamarin.Forms image for a category id, the styling
 * for a publisher level, and a template looked up by name.
 */
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Common.Tags;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IGraphicsProvider
    {
        Task<ImageSource> GetCategoryIconAsync(string categoryId);
        
        Task<IGraphicsPublisherLevel> GetPublisherLevelAsync(PublisherLevel publisherLevel);

        Task<IGraphicsTemplate> GetTemplateAsync(string name);
    }
}
