/*
 * Maps each ViewOptions value to its display label and back, and builds the list of all labels
 * once for use as choices; an unknown value or label throws ArgumentException.
 */
using System.Collections.Immutable;
using System.Linq;

namespace MicroscopeCommon.Models
{
    public static class ViewOptionsExtensions
    {
        /// <summary>
        /// Built when the type initializes, in the order Enum.GetValues returns, which is by
        /// underlying value; a ViewOptions member with no label case would make this throw and the
        /// class fail to load.
        /// </summary>
        public static readonly IImmutableList<string> Labels = System.Enum.GetValues<ViewOptions>().Select(ViewOptionsExtensions.ViewOptionsToLabel).ToImmutableArray();

        public static string ViewOptionsToLabel(ViewOptions key)
        {
            return key switch
            {
                ViewOptions.View1 => "View 1",
                ViewOptions.View2 => "View 2",
                ViewOptions.View1And2 => "Both views",
                _ => throw new System.ArgumentException("Unsupported key value.", nameof(key)),
            };
        }

        public static ViewOptions LabelToViewOptions(string label)
        {
            return label switch
            {
                "View 1" => ViewOptions.View1,
                "View 2" => ViewOptions.View2,
                "Both views" => ViewOptions.View1And2,
                _ => throw new System.ArgumentException("Unsupported label value.", nameof(label)),
            };
        }
    }
}
