/*
 * Runs DuplicateRemover for process 1 with default settings against the SQL Server stub, after
 * adding documents as ExtInfos rows with a hash and a received time. xUnit builds a new instance
 * per test, so each test gets its own server and table, which Dispose shuts down afterwards. The
 * class collects the progress messages itself, for checking next to the document lists and the
 * rows Host.Rows reads back.
 */
using CEActDuplicateRemoval;
using CEActDuplicateRemoval.Settings;
using CECommon;
using CECommon.Structures;
using Stubs;

namespace Tests
{
    public class DuplicateRemoverTests : IDisposable, IProgress<ProgressMessage>
    {
        private readonly SqlServer server = new SqlServer();
        private readonly DocumentProcess process;
        private readonly List<string> reports = new List<string>();

        public DuplicateRemoverTests()
        {
            process = Host.CreateProcess(server);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        void IProgress<ProgressMessage>.Report(ProgressMessage value)
        {
            reports.Add(value.Message);
        }

        /// <summary>
        /// All copies are received within one minute of one day, so second alone orders them: in
        /// the first test a2 at second 1 stays although a1 was added first.
        /// </summary>
        private WorkflowDocument Add(string fileName, string hash, int second, int processId = 1)
        {
            return Host.AddDocument(process, processId, fileName, hash, new DateTime(2026, 1, 1, 10, 0, second));
        }

        private void Execute()
        {
            using DuplicateRemover remover = new DuplicateRemover(this, 1, CancellationToken.None);
            Assert.True(remover.Execute(process, new DupRemovalSettings(), null));
        }

        [Fact]
        public void LaterCopiesAreRemovedAndPointAtTheEarliest()
        {
            Add("a1", "A", 3);
            WorkflowDocument a2 = Add("a2", "A", 1);
            Add("a3", "A", 2);
            Add("b1", "B", 5);
            WorkflowDocument b2 = Add("b2", "B", 4);
            WorkflowDocument u = Add("u", "U", 0);
            // Received before every copy of A, but in another process.
            process.AllExportDocuments.Remove(Add("other", "A", 0, 2));

            Execute();

            Assert.Equal(new[] { a2, b2, u }, process.AllExportDocuments.OrderBy(d => d.OriginalFileName));
            Assert.Equal(new[] { "Removing file: a1", "Removing file: a3", "Removing file: b1" }, reports.Order());
            // Every row of a hash carries the count of its later copies, three copies of A giving
            // 2 and two of B giving 1, and only the later copies name the earliest as original.
            Assert.Equal(new[]
            {
                "a1: DuplicatesCount 2, original a2",
                "a2: DuplicatesCount 2, original ",
                "a3: DuplicatesCount 2, original a2",
                "b1: DuplicatesCount 1, original b2",
                "b2: DuplicatesCount 1, original ",
                "u: DuplicatesCount 0, original "
            }, Host.Rows(process, 1));
            // The row of process 2 is untouched, though received first: its DuplicatesCount stays
            // NULL.
            Assert.Equal(new[] { "other: DuplicatesCount , original " }, Host.Rows(process, 2));
        }

        [Fact]
        public void LaterCopyAmongErrorDocumentsIsOnlyReported()
        {
            Add("a1", "A", 1);
            WorkflowDocument a2 = Add("a2", "A", 2);
            process.AllExportDocuments.Remove(a2);
            process.AllExportDocumentsError.Add(a2);

            Execute();

            Assert.Equal(new[] { "File  a2 is a duplicate but part of the error documents collection and cannot be removed" }, reports);
            Assert.Equal(new[] { a2 }, process.AllExportDocumentsError);
        }

        [Fact]
        public void LaterCopyInNeitherCollectionThrowsWithItsId()
        {
            Add("a1", "A", 1);
            WorkflowDocument a2 = Add("a2", "A", 2);
            // a2 keeps its ExtInfos row but is in neither list.
            process.AllExportDocuments.Remove(a2);

            Exception ex = Assert.Throws<Exception>(Execute);

            Assert.Contains(a2.DocumentId.ToString(), ex.Message);
        }
    }
}
