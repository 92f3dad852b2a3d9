/*
 * Loads the zenleren_logo2 image from the assembly's embedded resources; the ResourceManager is
 * created on first use and reused afterwards.
 */
namespace fi.zenleren.Properties
{
    /// <summary>
    /// The images of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("fi.zenleren.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap zenleren_logo2
        {
            // GetObject returns null for an absent name, and the cast then yields null.
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("zenleren_logo2"); }
        }
    }
}
