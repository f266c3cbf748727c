// A stand-in for the host's common library: only what the plug-in calls and a host needs to call it.
using CECommon.Interfaces;
using CECommon.Mapping;
using CECommon.Settings;
using CECommon.Structures;
using System.Xml;

namespace CECommon
{
    public class ValidateResult
    {
    }

    // A document process in memory, as the host hands it to an activity
    public class DocumentProcess(string connectionStringInternal) : IDocumentProcess
    {
        public string ConnectionStringInternal { get; } = connectionStringInternal;

        public List<WorkflowDocument> AllExportDocuments { get; } = new List<WorkflowDocument>();

        public List<WorkflowDocument> AllExportDocumentsError { get; } = new List<WorkflowDocument>();

        // Nothing but the list holds the document here, so the flag changes nothing.
        public void RemoveDocument(WorkflowDocument document, bool permanent)
        {
            AllExportDocuments.Remove(document);
        }
    }
}

namespace CECommon.Interfaces
{
    public interface IDocumentProcess
    {
        string ConnectionStringInternal { get; }

        List<WorkflowDocument> AllExportDocuments { get; }

        List<WorkflowDocument> AllExportDocumentsError { get; }

        void RemoveDocument(WorkflowDocument document, bool permanent);
    }

    public interface ISettingsObject
    {
    }
}

namespace CECommon.Mapping
{
    public interface IFieldPopulator
    {
    }
}

namespace CECommon.Plugins
{
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }
}

namespace CECommon.Settings
{
    public abstract class SettingsProfile : ISettingsObject
    {
        public abstract XmlElement SaveToXml(XmlDocument xml);

        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        public abstract List<ValidateResult> Validate();

        // The stand-in's base profile holds no settings of its own.
        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement root)
        {
            return root;
        }

        protected void LoadBaseToXml(XmlNode xnMain)
        {
        }
    }

    public static class SettingsLoader
    {
        public static int LoadInteger(XmlNode xnMain, string name, bool optional)
        {
            XmlElement element = xnMain[name];
            if (element == null)
            {
                return optional ? 0 : throw new XmlException("The setting " + name + " is missing");
            }
            return int.Parse(element.InnerText);
        }
    }
}

namespace CECommon.Structures
{
    public class WorkflowDocument
    {
        public Guid DocumentId { get; set; }

        public string OriginalFileName { get; set; }
    }

    public record ProgressMessage(string Message, int ProcessId);
}
