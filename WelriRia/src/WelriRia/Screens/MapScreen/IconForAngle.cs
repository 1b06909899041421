namespace WelriRia.Screens.MapScreen
{
    #region

    using System;

    #endregion

    /// <summary>
    /// The marker icon for a direction's angle range (the bearings, 0-360, from which the location's
    /// stories play; a range such as 345-15 spans north): an arrow to the compass point nearest the
    /// middle of the range, or a round icon when the range leaves out less than one compass point.
    /// </summary>
    public class IconForAngle
    {
        private const int CompassPointAngle = 45;

        private static readonly IconForAngle[] CompassPointIcons =
        {
            new IconForAngle(Resource.Drawable.arrow_n),
            new IconForAngle(Resource.Drawable.arrow_ne),
            new IconForAngle(Resource.Drawable.arrow_e),
            new IconForAngle(Resource.Drawable.arrow_se),
            new IconForAngle(Resource.Drawable.arrow_s),
            new IconForAngle(Resource.Drawable.arrow_sw),
            new IconForAngle(Resource.Drawable.arrow_w),
            new IconForAngle(Resource.Drawable.arrow_nw)
        };

        private static readonly IconForAngle AllAroundIcon = new IconForAngle(Resource.Drawable.arrow_all);

        private IconForAngle(int androidResourceId)
        {
            this.AndroidResourceId = androidResourceId;
        }

        public int AndroidResourceId { get; private set; }

        public static IconForAngle GetIconForAngle(int startAngle, int endAngle)
        {
            // Worked example: 345-15 gives 15 - 345 = -330, and adding 360 gives a width of 30.
            // Equal start and end give width 0, which gets an arrow, not the round icon.
            int rangeWidth = endAngle - startAngle;
            if (rangeWidth < 0)
            {
                // Range with span over north i.e. 345-15
                rangeWidth += 360;
            }

            // Above 315 degrees (360 - 45) the range leaves out less than one compass point, so no
            // single arrow fits.
            if (rangeWidth > 360 - CompassPointAngle)
            {
                return AllAroundIcon;
            }

            // The middle can reach 360 or more: for 345-15 it is 345 + 15 = 360.
            double middleAngle = startAngle + rangeWidth / 2.0;
            // Example: 360 / 45 = 8, and 8 % 8 = 0 gives north; 30-90 has middle 60, 60 / 45
            // rounds to 1 and gives northeast.
            int compassPoint = (int)Math.Round(middleAngle / CompassPointAngle) % CompassPointIcons.Length;

            return CompassPointIcons[compassPoint];
        }
    }
}
