// The host's part: each file in FOLDER is a document of one process; the profile is PROFILE.xml.
using CEActDuplicateRemoval;
using CEActDuplicateRemoval.Settings;
using CECommon;
using CECommon.Structures;
using Microsoft.Data.SqlClient;
using Stubs;
using System.Data;
using System.Security.Cryptography;
using System.Xml;

// The id under which every document is added and the remover runs; Host.Rows then reads back only
// the ExtInfos rows of this process.
const int processId = 1;
using SqlServer server = new SqlServer();
DocumentProcess process = Host.CreateProcess(server);
// Files go in by name order, each with the SHA-256 of its whole content as hex and its last write
// time as the received time, so files with the same bytes share a hash.
foreach (string file in Directory.GetFiles(args[0]).Order())
{
    Host.AddDocument(process, processId, Path.GetFileName(file), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))), File.GetLastWriteTime(file));
}

DupRemovalSettings settings = new DupRemovalSettings();
// Without a second argument the settings keep their defaults; with one, the root element of the
// profile file goes to LoadFromXml with optional set to false.
if (args.Length > 1)
{
    XmlDocument profile = new XmlDocument();
    profile.Load(args[1]);
    settings.LoadFromXml(profile.DocumentElement, false);
}
Console.WriteLine("Profile: " + settings.SaveToXml(new XmlDocument()).OuterXml);

// No field populator is passed, and the using block disposes the remover as soon as its run ends.
using (DuplicateRemover remover = new DuplicateRemover(new ConsoleProgress(), processId, CancellationToken.None))
{
    remover.Execute(process, settings, null);
}

Console.WriteLine("Documents left: " + string.Join(", ", process.AllExportDocuments.Select(d => d.OriginalFileName)));
Host.Rows(process, processId).ForEach(Console.WriteLine);

public static class Host
{
    public static DocumentProcess CreateProcess(SqlServer server)
    {
        // Creates the ExtInfos table from the script next to the executable; the reader is
        // disposed at once, which closes its connection.
        Run(server.ConnectionString, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ExtInfos.sql")), new()).Dispose();
        return new DocumentProcess(server.ConnectionString);
    }

    public static WorkflowDocument AddDocument(DocumentProcess process, int processId, string fileName, string hash, DateTime received)
    {
        // A fresh random DocumentId is what ties the in-memory document to its ExtInfos row.
        WorkflowDocument doc = new WorkflowDocument { DocumentId = Guid.NewGuid(), OriginalFileName = fileName };
        process.AllExportDocuments.Add(doc);
        Run(process.ConnectionStringInternal, "INSERT INTO ExtInfos (ProcessId, DocumentId, Hash, FileName, DateReceived) VALUES (@processId, @documentId, @hash, @fileName, @dateReceived)",
            new() { ["@processId"] = processId, ["@documentId"] = doc.DocumentId, ["@hash"] = hash, ["@fileName"] = fileName, ["@dateReceived"] = received }).Dispose();
        return doc;
    }

    // Each ExtInfos row of the process with its DuplicatesCount and its original's file name
    public static List<string> Rows(DocumentProcess process, int processId)
    {
        List<string> rows = new List<string>();
        using SqlDataReader reader = Run(process.ConnectionStringInternal, "SELECT e.FileName, e.DuplicatesCount, o.FileName FROM ExtInfos e LEFT JOIN ExtInfos o ON o.DocumentId = e.OrgDocumentId WHERE e.ProcessId = @processId ORDER BY e.FileName",
            new() { ["@processId"] = processId });
        while (reader.Read())
        {
            // GetValue, not GetString, because DuplicatesCount and the joined original's name can
            // be NULL, and DBNull prints as an empty string, as for a document without an
            // original.
            rows.Add($"{reader.GetString(0)}: DuplicatesCount {reader.GetValue(1)}, original {reader.GetValue(2)}");
        }
        return rows;
    }

    private static SqlDataReader Run(string connectionString, string sql, Dictionary<string, object> parameters)
    {
        SqlConnection conn = new SqlConnection(connectionString);
        conn.Open();
        SqlCommand cmd = new SqlCommand(sql, conn);
        foreach (KeyValuePair<string, object> parameter in parameters)
        {
            cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
        }
        // CloseConnection ties the connection to the reader, so whoever disposes the returned
        // reader also closes the connection; statements that return no rows still come back as a
        // reader to dispose.
        return cmd.ExecuteReader(CommandBehavior.CloseConnection);
    }
}

// Prints each message at once; Progress<T> would post them to the thread pool, out of order.
class ConsoleProgress : IProgress<ProgressMessage>
{
    public void Report(ProgressMessage value)
    {
        Console.WriteLine(value.Message);
    }
}
