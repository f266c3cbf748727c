/*
 * Checks that a DupRemovalSettings profile saved to XML, under an element named after the class's
 * full name, loads back into a new instance with its DupRemovalType kept.
 */
using CEActDuplicateRemoval.Settings;
using System.Xml;

namespace Tests
{
    public class DupRemovalSettingsTests
    {
        [Fact]
        public void SavedProfileLoadsIntoNewInstance()
        {
            // 1, as the default 0 would pass unread
            XmlElement root = new DupRemovalSettings { DupRemovalType = (DupRemovalTypes)1 }.SaveToXml(new XmlDocument());

            DupRemovalSettings loaded = (DupRemovalSettings)new DupRemovalSettings().LoadFromXml(root, false);

            Assert.Equal(typeof(DupRemovalSettings).FullName, root.Name);
            Assert.Equal((DupRemovalTypes)1, loaded.DupRemovalType);
        }
    }
}
