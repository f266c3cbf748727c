CREATE TABLE ExtInfos (
    ProcessId int,
    DocumentId uniqueidentifier,
    Hash nvarchar(128),
    FileName nvarchar(260),
    DateReceived datetime,
    OrgDocumentId uniqueidentifier NULL,
    DuplicatesCount int NULL
)
