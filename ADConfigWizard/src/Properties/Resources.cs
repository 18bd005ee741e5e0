// Stands in for the designer-generated resource class, whose Resources.resx is not in the first
// commit: UsersIcon is a blank placeholder image.
using System.Drawing;

namespace ADConfigWizard.Properties
{
    internal class Resources
    {
        internal static Bitmap UsersIcon
        {
            get
            {
                return new Bitmap(16, 16);
            }
        }
    }
}
