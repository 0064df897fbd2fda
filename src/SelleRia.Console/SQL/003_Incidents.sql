-- Incidents raised from drift and failures (Status Open or Resolved) and the events behind them.
CREATE TABLE dbo.Incident
(
    IncidentId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_Incident PRIMARY KEY,
    TargetEndpointId int NOT NULL,
    SnapshotRunId bigint NULL,
    AgentName nvarchar(200) NULL,
    AgentHost nvarchar(255) NULL,
    AgentLocation nvarchar(200) NULL,
    Severity nvarchar(20) NOT NULL,
    Status nvarchar(20) NOT NULL,
    IncidentType nvarchar(100) NOT NULL,
    Title nvarchar(400) NOT NULL,
    Summary nvarchar(max) NULL,
    FirstDetectedUtc datetime2(0) NOT NULL,
    LastDetectedUtc datetime2(0) NOT NULL,
    ResolvedUtc datetime2(0) NULL,
    Fingerprint nvarchar(400) NOT NULL,
    AlertSent bit NOT NULL CONSTRAINT DF_Incident_AlertSent DEFAULT (0)
);

CREATE TABLE dbo.IncidentEvent
(
    IncidentEventId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_IncidentEvent PRIMARY KEY,
    IncidentId bigint NOT NULL,
    SnapshotRunId bigint NULL,
    EventType nvarchar(50) NOT NULL,
    DiffCategory nvarchar(50) NULL,
    FieldName nvarchar(100) NULL,
    EventSummary nvarchar(max) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_IncidentEvent_CreatedUtc DEFAULT (SYSUTCDATETIME())
);
GO
