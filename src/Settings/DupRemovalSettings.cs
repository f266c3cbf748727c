/*
 * Persists the duplicate-removal activity's settings: the base profile values plus the chosen
 * removal type, stored as an integer in XML and read back the same way.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using System.ComponentModel;
using System.Xml;

namespace CEActDuplicateRemoval.Settings
{
    [Serializable]
    public class DupRemovalSettings : SettingsProfile
    {
        public DupRemovalSettings()
        {

        }

        public DupRemovalTypes DupRemovalType { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the class's full type name.
            XmlElement root = xml.CreateElement(this.GetType().FullName);
            root = SaveBaseToXml(xml, root);

            XmlElement eleType = xml.CreateElement("DupRemovalType");
            // The enum is saved as its integer value, so ExactMatch is written as 0.
            eleType.InnerText = ((int)this.DupRemovalType).ToString();
            root.AppendChild(eleType);

            return root;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            this.LoadBaseToXml(xnMain);
            // The stored integer is cast back to the enum without a range check.
            this.DupRemovalType = (DupRemovalTypes)SettingsLoader.LoadInteger(xnMain, "DupRemovalType", optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            // An empty list means these settings always pass validation.
            return new List<ValidateResult>();
        }
    }

    public enum DupRemovalTypes
    {
        [Description("Exact Match")]
        ExactMatch
    }
}
