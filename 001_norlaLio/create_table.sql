CREATE TABLE [dbo].[office365SyncTermine] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AlvedorTerminId] int NULL,
    [Benutzer] nvarchar(30) NULL,
    [RemoteEventId] nvarchar(255) COLLATE Latin1_General_CS_AS NULL,
    [ICalUId] nvarchar(255) COLLATE Latin1_General_CS_AS NULL,
    [SyncDate] datetime NULL,
    [Deleted] bit NULL,
    [OnLineMeeting] bit NULL,
    [RemoteManagedMeeting] bit NULL,
    [EventHash] int NULL
);
