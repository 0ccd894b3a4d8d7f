namespace landenex.Resources
{
    using System.Globalization;
    using System.Resources;

    // Strongly typed access to Strings.resx, as the resx designer generates it.
    public class Strings
    {
        static ResourceManager resourceMan;

        internal Strings()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("landenex.Resources.Strings", typeof(Strings).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo Culture { get; set; }

        public static string SYNCING => ResourceManager.GetString("SYNCING", Culture);
    }
}
