/*
 * Finds documents in a process that share a content hash, records which copy is the original, and
 * removes the later copies from the export collection. Execute runs one windowed query that lists
 * every non-first copy per hash, ordered by hash. It then walks that list group by group; for each
 * group it looks up the original, writes OrgDocumentId and DuplicatesCount, and gives every other
 * row a count of zero. Last, it removes each listed copy through the document process, except
 * copies in the error collection, which it only reports. Progress messages carry the process id.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Mapping;
using CECommon.Plugins;
using CECommon.Settings;
using CECommon.Structures;
using Microsoft.Data.SqlClient;

namespace CEActDuplicateRemoval
{
    public class DuplicateRemover : IActivity, IDisposable
    {
        private IProgress<ProgressMessage> progress;
        private int processId;
        private CancellationToken ct;

        /// <summary>
        /// The process id stored here filters every ExtInfos query and tags each progress message.
        /// </summary>
        public DuplicateRemover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // Rows are ranked per hash by DateReceived, and only ranks after the first are kept.
            // For example, files a1 (earliest), a2 and a3 with hash A give rows a2 and a3.
            // Ordering by hash keeps each group contiguous, which the loop below depends on.
            string sql = @"SELECT [hash], [DocumentId], [filename]
                    FROM (
                         SELECT 
                             [hash], [DocumentId], [filename],
                             ROW_NUMBER() OVER (PARTITION BY [hash] ORDER BY DateReceived) AS intRow
                         FROM ExtInfos WHERE processid = @processId 
                    ) AS d
                    WHERE intRow != 1
                    ORDER BY [hash]";

            List<KeyValuePair<Guid, string>> lstDupFiles = new List<KeyValuePair<Guid, string>>();

            using (var conn = new SqlConnection(docProcess.ConnectionStringInternal))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@processId", processId);

                    // The reader is closed explicitly before the same connection runs further
                    // commands, because a connection can have only one open reader unless multiple
                    // active result sets are enabled.
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        lstDupFiles.Add(new KeyValuePair<Guid, string>(dr.GetGuid(1), dr.GetString(0)));
                    }

                    // This empty-hash sentinel differs from any real hash, so the last real group
                    // is also flushed inside the loop.
                    lstDupFiles.Add(new KeyValuePair<Guid, string>(Guid.Empty, ""));
                    dr.Close();

                    // Because of the sentinel, this check always passes. With no duplicates, the
                    // list holds only the sentinel and the loop body never runs.
                    if (lstDupFiles.Any())
                    {
                        List<WorkflowDocument> allDocs = docProcess.AllExportDocuments;
                        string lastHash = lstDupFiles.First().Value;
                        int iDuplicates = 1;
                        // Trace: rows a2, a3, b2 and the sentinel. At x=1, a3 matches, so the
                        // count becomes 2. At x=2, b2 differs, so group A is written with count 2.
                        // At x=3, the sentinel flushes B with count 1.
                        for (int x = 1; x < lstDupFiles.Count; x++)
                        {
                            if (!lstDupFiles[x].Value.Equals(lastHash))
                            {
                                //defining original document
                                List<Guid> dupIds = lstDupFiles.Where(p => p.Value.Equals(lastHash)).Select(p => p.Key).ToList();
                                // This produces placeholders such as "@id0,@id1", so each excluded
                                // id is bound as its own parameter.
                                string fileIds = string.Join(",", dupIds.Select((id, i) => "@id" + i));

                                // Parameters are cleared so that no names from the previous group
                                // remain, and @processId is added again.
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@processId", processId);
                                cmd.Parameters.AddWithValue("@hash", lastHash);
                                for (int i = 0; i < dupIds.Count; i++)
                                {
                                    cmd.Parameters.AddWithValue("@id" + i, dupIds[i]);
                                }

                                cmd.CommandText = $"SELECT DocumentId FROM ExtInfos WHERE processid = @processId AND [Hash] = @hash AND NOT documentId IN ({fileIds})";
                                // Every non-first copy is excluded, so the remaining row with this
                                // hash is the earliest one, the original.
                                Guid orgDocument = (Guid)cmd.ExecuteScalar();

                                cmd.Parameters.AddWithValue("@orgDocument", orgDocument);
                                cmd.Parameters.AddWithValue("@duplicates", iDuplicates);

                                // Each copy in the group points to the original and records the
                                // number of copies.
                                cmd.CommandText = "Update ExtInfos SET OrgDocumentId = @orgDocument, DuplicatesCount = @duplicates WHERE processid = @processId AND [Hash] = @hash AND DocumentId <> @orgDocument";
                                cmd.ExecuteScalar();

                                //updating original document duplicates count
                                cmd.CommandText = "Update ExtInfos SET DuplicatesCount = @duplicates WHERE processid = @processId AND DocumentId = @orgDocument";
                                cmd.ExecuteScalar();

                                lastHash = lstDupFiles[x].Value;
                                // The count restarts at 1 because the row that started the new
                                // group is its first copy.
                                iDuplicates = 1;
                            }
                            else
                            {
                                iDuplicates++;
                            }
                        }

                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@processId", processId);
                        // Rows that were never part of a group, including unduplicated originals,
                        // get zero instead of NULL.
                        cmd.CommandText = "Update ExtInfos SET DuplicatesCount = 0 WHERE processid = @processId AND DuplicatesCount is NULL";
                        cmd.ExecuteScalar();

                        List<WorkflowDocument> allDocsError = docProcess.AllExportDocumentsError;
                        //removing identified duplicates on the original document collection
                        foreach (KeyValuePair<Guid, string> file in lstDupFiles.Where(p => p.Key != Guid.Empty))
                        {
                            // A copy that sits in the error collection is reported and left in
                            // place.
                            var docError = allDocsError.FirstOrDefault(p => p.DocumentId == file.Key);
                            if (docError != null)
                            {
                                this.progress.Report(new ProgressMessage("File  " + docError.OriginalFileName + " is a duplicate but part of the error documents collection and cannot be removed", this.processId));
                            }
                            else
                            {
                                try
                                {
                                    // First throws if the id is not among the export documents.
                                    // That error is rethrown with the id, which stops the removal
                                    // of any remaining copies.
                                    WorkflowDocument doc = allDocs.First(p => p.DocumentId == file.Key);
                                    this.progress.Report(new ProgressMessage("Removing file: " + doc.OriginalFileName, this.processId));
                                    docProcess.RemoveDocument(doc, true);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception($"Error removing document with ID {file.Key}: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        public void Dispose()
        {
        }
    }
}
