/*
 * Holds the groups built during an import, keeps a single current default group among them, maps
 * Outlook category colour indices to colours, and resolves an item's category string to a group.
 * The importer adds one group per category directly and then calls SetDefaultGroup once for each
 * calendar, which removes the previous default before adding the new one. GetGroup is then called
 * for each item: it throws until SetDefaultGroup has run, and it returns the default whenever the
 * category string is empty or its first category matches no group's DisplayName.
 */
using Finkit.ManicTime.Plugins.Groups;
using System;
using System.Collections.Generic;
using System.Linq;
using ColorHelper = Finkit.ManicTime.Shared.Helpers.ColorHelper;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Provides functionality for mapping Outlook categories colors to ManicTime groups.
    /// To map Outlook categories to groups we must create Group instances for each Outlook category
    /// that is used. We then must assign proper color to every group, match each Outlook category to
    /// unique group and assign one group as default group.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called; GetGroup depends on it being set.
        /// </summary>
        private Group _defaultGroup;
        public Group DefaultGroup
        {
            get
            {
                return _defaultGroup;
            }
        }

        /// <summary>
        /// Sets default grup and deletes the old one.
        /// </summary>
        /// <param name="defaultGroup">New default gorup.</param>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // Only the previous default is removed, and category groups added with Add stay.
            // Remove drops the first element equal to it; on the first call the field is null, so
            // normally nothing is removed.
            if (Contains(_defaultGroup))
            {
                Remove(_defaultGroup);
            }

            _defaultGroup = defaultGroup;
            // No null check is made: passing null leaves DefaultGroup null, and GetGroup then
            // throws.
            Add(_defaultGroup);
        }

        /// <summary>
        /// Maps Outlook color to ManicTime Color
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Each index from 0 to 25 yields a colour built from three entries of IntConstants,
            // each cast to a byte. Some indices reuse the same entries, as in cases 13 to 15,
            // where all three channels come from one entry.
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(4), (byte)IntConstants.GetInt(5), (byte)IntConstants.GetInt(6));
                case 1: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(7), (byte)IntConstants.GetInt(8), (byte)IntConstants.GetInt(9));
                case 2: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(10), (byte)IntConstants.GetInt(11), (byte)IntConstants.GetInt(12));
                case 3: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(13), (byte)IntConstants.GetInt(14), (byte)IntConstants.GetInt(15));
                case 4: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(16), (byte)IntConstants.GetInt(17), (byte)IntConstants.GetInt(18));
                case 5: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(19), (byte)IntConstants.GetInt(20), (byte)IntConstants.GetInt(21));
                case 6: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(22), (byte)IntConstants.GetInt(23), (byte)IntConstants.GetInt(24));
                case 7: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(25), (byte)IntConstants.GetInt(26), (byte)IntConstants.GetInt(27));
                case 8: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(28), (byte)IntConstants.GetInt(29), (byte)IntConstants.GetInt(30));
                case 9: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(31), (byte)IntConstants.GetInt(8), (byte)IntConstants.GetInt(32));
                case 10: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(33), (byte)IntConstants.GetInt(34), (byte)IntConstants.GetInt(35));
                case 11: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(33), (byte)IntConstants.GetInt(36), (byte)IntConstants.GetInt(23));
                case 12: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(37), (byte)IntConstants.GetInt(38), (byte)IntConstants.GetInt(39));
                case 13: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(40), (byte)IntConstants.GetInt(40), (byte)IntConstants.GetInt(40));
                case 14: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(41), (byte)IntConstants.GetInt(41), (byte)IntConstants.GetInt(41));
                case 15: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(42), (byte)IntConstants.GetInt(42), (byte)IntConstants.GetInt(42));
                case 16: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(43), (byte)IntConstants.GetInt(44), (byte)IntConstants.GetInt(45));
                case 17: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(32), (byte)IntConstants.GetInt(46), (byte)IntConstants.GetInt(47));
                case 18: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(48), (byte)IntConstants.GetInt(49), (byte)IntConstants.GetInt(50));
                case 19: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(51), (byte)IntConstants.GetInt(52), (byte)IntConstants.GetInt(3));
                case 20: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(53), (byte)IntConstants.GetInt(15), (byte)IntConstants.GetInt(54));
                case 21: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(55), (byte)IntConstants.GetInt(56), (byte)IntConstants.GetInt(57));
                case 22: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(58), (byte)IntConstants.GetInt(59), (byte)IntConstants.GetInt(60));
                case 23: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(61), (byte)IntConstants.GetInt(62), (byte)IntConstants.GetInt(63));
                case 24: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(64), (byte)IntConstants.GetInt(65), (byte)IntConstants.GetInt(66));
                case 25: return ColorHelper.RgbValuesToColor((byte)IntConstants.GetInt(67), (byte)IntConstants.GetInt(68), (byte)IntConstants.GetInt(37));
                default:
                    // Raised for any index outside 0 to 25, including negative values.
                    throw new ArgumentOutOfRangeException("Value of category color index is invalid. Valid int values are subset of <0, 25> set.");
            }
        }

        /// <summary>
        /// Gets Group for speciffied categories.
        /// </summary>
        /// <param name="categories">The desired categories</param>
        public Group GetGroup(string categories)
        {
            // Precondition: SetDefaultGroup must have been called first.
            if (DefaultGroup == null)
            {
                throw new Exception("Default group is not set.");
            }

            // Null or empty categories, such as an item without categories, resolve to the default
            // group.
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            // Only the first semicolon-separated category counts, with spaces trimmed: "Red
            // Category; Blue" gives "Red Category".
            string name = categories.Split(';').First().Trim();

            // The comparison is exact and case-sensitive, and the first match in list order wins;
            // the default group can match too if its DisplayName equals the name.
            Group result = this.FirstOrDefault(x => x.DisplayName == name);
            if (result == null)
            {
                result = DefaultGroup;
            }

            return result;
        }
    }
}
