using System.ComponentModel;

namespace C1.Win.SuperTooltip.Localization
{
    /// <summary>
    /// Gives the property grid the description of a component, property or event.
    /// </summary>
    public class C1Description : DescriptionAttribute
    {
        /// <summary>
        /// Initializes a new instance with the key of the localized text and its English
        /// description, which is the one shown.
        /// </summary>
        public C1Description(string key, string description)
            : base(description)
        {
        }
    }

    /// <summary>
    /// Gives the property grid the category of a property or event.
    /// </summary>
    public class C1Category : CategoryAttribute
    {
        /// <summary>
        /// Initializes a new instance with the name of the category.
        /// </summary>
        public C1Category(string category)
            : base(category)
        {
        }
    }
}
