using Plugin.App.Enums;
using System.Collections.Generic;

namespace Plugin.App.Models.SailPlay
{
    public class TagModel
    {
        /// <summary>
        /// Значение тега.
        /// </summary>
        public string TagValue { get; set; }

        /// <summary>
        /// Категория тега
        /// </summary>
        public TagCategoryName TagCategory { get; set; }
    }

    /// <summary>
    /// Сравниватель по значению.(для Linq)
    /// </summary>
    public class TagModelValueComparer : IEqualityComparer<TagModel>
    {
        /// <summary>
        /// Equality uses TagValue only, so tags with equal values in different categories count as
        /// one. Neither tag may be null, and GetHashCode needs a non-null TagValue.
        /// </summary>
        public bool Equals(TagModel x, TagModel y)
        {
            return x.TagValue == y.TagValue;
        }

        public int GetHashCode(TagModel obj)
        {
            return obj.TagValue.GetHashCode();
        }
    }
}
