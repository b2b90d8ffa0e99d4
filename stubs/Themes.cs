// Stand-in for the maker's themes library, which can't be had. A theme here is an IDictionary from
// image paths, such as "C1SuperTooltip\C1SuperErrorProvider\Image", to Images.
using System.Collections;
using System.Drawing;

namespace C1.Win.Themes.Shared
{
    /// <summary>
    /// Implemented by controls and components that take a theme.
    /// </summary>
    public interface IC1ThemeControl
    {
        /// <summary>
        /// Applies a new theme.
        /// </summary>
        void ThemeChanged(object newTheme);
    }

    /// <summary>
    /// Reads the images of a theme.
    /// </summary>
    public class ThemeImages
    {
        private IDictionary _images;

        /// <summary>
        /// Initializes a new instance that reads the images of a theme.
        /// </summary>
        public ThemeImages(object theme)
        {
            _images = theme as IDictionary;
        }

        /// <summary>
        /// Returns the theme's image at a path, or defaultImage when the theme has none there.
        /// </summary>
        public Image GetImage(string path, Image defaultImage)
        {
            Image image = _images == null ? null : _images[path] as Image;
            return image ?? defaultImage;
        }
    }
}
