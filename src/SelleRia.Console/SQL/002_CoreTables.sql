-- Licence, users, targets, agents and the results of their snapshot runs.
-- The console adds the remaining licence and agent-update columns and tables itself.
CREATE TABLE dbo.License
(
    LicenseId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_License PRIMARY KEY,
    LicenseKey nvarchar(200) NULL,
    InstallId nvarchar(64) NULL,
    InstallDate datetime2(7) NOT NULL,
    ExpirationDate datetime2(7) NOT NULL,
    MaxTargets int NULL,
    IsTrial bit NOT NULL,
    IsActive bit NOT NULL,
    CreatedAt datetime2(7) NOT NULL,
    LicenseType nvarchar(50) NULL
);

CREATE TABLE dbo.LicenseUsed
(
    LicenseUsedId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_LicenseUsed PRIMARY KEY,
    Year int NOT NULL,
    LicenseKey nvarchar(200) NULL,
    UsedUtc datetime2(7) NOT NULL CONSTRAINT DF_LicenseUsed_UsedUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.AppUser
(
    AppUserId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AppUser PRIMARY KEY,
    UserName nvarchar(100) NOT NULL CONSTRAINT UQ_AppUser_UserName UNIQUE,
    DisplayName nvarchar(200) NOT NULL,
    PasswordHash nvarchar(500) NOT NULL,
    RoleName nvarchar(20) NOT NULL,
    IsActive bit NOT NULL,
    CreatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_AppUser_CreatedAtUtc DEFAULT (SYSUTCDATETIME()),
    CreatedBy nvarchar(100) NULL,
    UpdatedAtUtc datetime2(7) NULL,
    UpdatedBy nvarchar(100) NULL,
    LastLoginAtUtc datetime2(7) NULL
);

-- A target is known by its name; one host and port belong to one target.
CREATE TABLE config.TargetEndpoint
(
    TargetEndpointId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TargetEndpoint PRIMARY KEY,
    TargetName nvarchar(128) NOT NULL CONSTRAINT UQ_TargetEndpoint_TargetName UNIQUE,
    HostName nvarchar(255) NOT NULL,
    PortNumber int NOT NULL,
    TargetRole nvarchar(100) NULL,
    IsActive bit NOT NULL CONSTRAINT DF_TargetEndpoint_IsActive DEFAULT (1),
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_TargetEndpoint_CreatedUtc DEFAULT (SYSUTCDATETIME()),
    UpdatedUtc datetime2(0) NULL,
    CONSTRAINT UQ_TargetEndpoint UNIQUE (HostName, PortNumber)
);

-- One row per monitored server running the agent.
CREATE TABLE dbo.ServerProfile
(
    ServerProfileId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ServerProfile PRIMARY KEY,
    ServerName nvarchar(255) NOT NULL,
    DomainName nvarchar(255) NULL,
    Fqdn nvarchar(255) NULL,
    EnvironmentName nvarchar(100) NULL,
    AgentKey uniqueidentifier NOT NULL,
    AgentVersion nvarchar(50) NULL,
    IsActive bit NOT NULL CONSTRAINT DF_ServerProfile_IsActive DEFAULT (1),
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_ServerProfile_CreatedUtc DEFAULT (SYSUTCDATETIME()),
    LastSeenUtc datetime2(0) NULL
);

-- One agent run over the targets; the agent reports its name, host and location with each run.
-- IncidentProcessedUtc stays NULL until incident detection has worked through the run.
CREATE TABLE dbo.SnapshotRun
(
    SnapshotRunId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_SnapshotRun PRIMARY KEY,
    ServerProfileId int NOT NULL,
    AgentKey uniqueidentifier NOT NULL,
    AgentName nvarchar(200) NULL,
    AgentHost nvarchar(255) NULL,
    AgentLocation nvarchar(200) NULL,
    RunType nvarchar(50) NOT NULL,
    OverallStatus nvarchar(50) NULL,
    StartedUtc datetime2(0) NOT NULL,
    CompletedUtc datetime2(0) NULL,
    IncidentProcessedUtc datetime2(0) NULL
);

CREATE TABLE dbo.ConnectivityResult
(
    ConnectivityResultId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_ConnectivityResult PRIMARY KEY,
    SnapshotRunId bigint NOT NULL,
    TargetEndpointId int NOT NULL,
    TcpSucceeded bit NOT NULL,
    RemoteAddress nvarchar(100) NULL,
    SourceAddress nvarchar(100) NULL,
    LatencyMs int NULL,
    ErrorMessage nvarchar(max) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_ConnectivityResult_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.DnsResult
(
    DnsResultId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_DnsResult PRIMARY KEY,
    SnapshotRunId bigint NOT NULL,
    TargetEndpointId int NOT NULL,
    DnsStatus nvarchar(50) NOT NULL,
    ResolvedAddresses nvarchar(1000) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_DnsResult_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.RouteResult
(
    RouteResultId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_RouteResult PRIMARY KEY,
    SnapshotRunId bigint NOT NULL,
    TargetEndpointId int NOT NULL,
    DestinationPrefix nvarchar(100) NULL,
    NextHop nvarchar(100) NULL,
    RouteMetric int NULL,
    InterfaceMetric int NULL,
    InterfaceAlias nvarchar(200) NULL,
    InterfaceIndex int NULL,
    PolicyStore nvarchar(50) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_RouteResult_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.TracerouteResult
(
    TracerouteResultId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_TracerouteResult PRIMARY KEY,
    SnapshotRunId bigint NOT NULL,
    TargetEndpointId int NOT NULL,
    RemoteAddress nvarchar(100) NULL,
    HopCount int NULL,
    ReachedTarget bit NULL,
    HopSummary nvarchar(max) NULL,
    ErrorMessage nvarchar(max) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_TracerouteResult_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

-- The known-good route and traceroute of a target as one agent sees it; IsCurrent marks the one in use.
CREATE TABLE dbo.BaselineSnapshot
(
    BaselineSnapshotId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_BaselineSnapshot PRIMARY KEY,
    TargetEndpointId int NOT NULL,
    ServerProfileId int NOT NULL,
    AgentKey uniqueidentifier NOT NULL,
    IsCurrent bit NOT NULL,
    RouteDestinationPrefix nvarchar(100) NULL,
    NextHop nvarchar(100) NULL,
    RouteMetric int NULL,
    RouteInterfaceMetric int NULL,
    RouteInterfaceAlias nvarchar(200) NULL,
    RouteInterfaceIndex int NULL,
    TracerouteHopSummary nvarchar(max) NULL,
    TracerouteHopCount int NULL,
    TracerouteReachedTarget bit NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_BaselineSnapshot_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

-- A difference from the baseline found in one run for one target.
CREATE TABLE dbo.DriftFinding
(
    DriftFindingId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_DriftFinding PRIMARY KEY,
    SnapshotRunId bigint NOT NULL,
    TargetEndpointId int NOT NULL,
    DiffCategory nvarchar(50) NULL,
    Severity nvarchar(20) NULL,
    FieldName nvarchar(100) NULL,
    BaselineValue nvarchar(max) NULL,
    CurrentValue nvarchar(max) NULL,
    DiffMessage nvarchar(max) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_DriftFinding_CreatedUtc DEFAULT (SYSUTCDATETIME())
);
GO
