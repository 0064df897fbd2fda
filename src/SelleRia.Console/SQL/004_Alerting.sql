-- Alert mail: what was sent, the alert service's heartbeat, its settings (one row) and recipients.
CREATE TABLE dbo.AlertEvent
(
    AlertEventId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertEvent PRIMARY KEY,
    IncidentId bigint NULL,
    EmailBatchId uniqueidentifier NULL,
    RecipientAddress nvarchar(320) NULL,
    IsSuccess bit NOT NULL,
    ErrorMessage nvarchar(max) NULL,
    EmailSentUtc datetime2(0) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_AlertEvent_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.ServiceHeartbeat
(
    ServiceHeartbeatId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ServiceHeartbeat PRIMARY KEY,
    ServiceName nvarchar(200) NOT NULL,
    LastHeartbeatUtc datetime2(0) NOT NULL,
    Status nvarchar(50) NULL
);

-- Quiet hours are kept as hh:mm text.
CREATE TABLE dbo.AlertConfiguration
(
    AlertConfigurationId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertConfiguration PRIMARY KEY,
    IsEnabled bit NOT NULL,
    SmtpHost nvarchar(255) NULL,
    SmtpPort int NOT NULL,
    UseSsl bit NOT NULL,
    FromAddress nvarchar(320) NULL,
    FromDisplayName nvarchar(200) NULL,
    SmtpUsername nvarchar(200) NULL,
    SmtpPassword nvarchar(200) NULL,
    ServicePollIntervalSeconds int NOT NULL,
    RetryIntervalMinutes int NOT NULL,
    MaxRetryAttempts int NOT NULL,
    ReAlertIntervalMinutes int NOT NULL,
    SuppressDuplicateMinutes int NOT NULL,
    SendCritical bit NOT NULL,
    SendWarning bit NOT NULL,
    SendInfo bit NOT NULL,
    QuietHoursEnabled bit NOT NULL,
    QuietHoursStart nvarchar(8) NULL,
    QuietHoursEnd nvarchar(8) NULL,
    TestRecipientAddress nvarchar(320) NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_AlertConfiguration_CreatedUtc DEFAULT (SYSUTCDATETIME()),
    UpdatedUtc datetime2(0) NOT NULL CONSTRAINT DF_AlertConfiguration_UpdatedUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.AlertRecipient
(
    AlertRecipientId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertRecipient PRIMARY KEY,
    DisplayName nvarchar(200) NOT NULL,
    EmailAddress nvarchar(320) NOT NULL,
    IsEnabled bit NOT NULL,
    SendCritical bit NOT NULL,
    SendWarning bit NOT NULL,
    SendInfo bit NOT NULL,
    CreatedUtc datetime2(0) NOT NULL CONSTRAINT DF_AlertRecipient_CreatedUtc DEFAULT (SYSUTCDATETIME())
);

INSERT INTO dbo.AlertConfiguration
    (IsEnabled, SmtpHost, SmtpPort, UseSsl, ServicePollIntervalSeconds, RetryIntervalMinutes, MaxRetryAttempts,
     ReAlertIntervalMinutes, SuppressDuplicateMinutes, SendCritical, SendWarning, SendInfo, QuietHoursEnabled)
VALUES (0, NULL, 587, 1, 60, 5, 3, 60, 15, 1, 1, 0, 0);
GO
