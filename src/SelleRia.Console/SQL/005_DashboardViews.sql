-- One row per check: a run's connectivity result for one target, with that run's DNS, route and drift
-- and the check's status: Critical on a failed connection, Warning on drift in the run or a DNS status
-- other than Success, else OK. The check history and the current status both read it.
CREATE VIEW dashboard.vw_TargetCheck
AS
SELECT c.*,
       CASE
           WHEN c.TcpSucceeded = 0 THEN 'Critical'
           WHEN c.DriftDetected = 1 OR c.DnsStatus <> 'Success' THEN 'Warning'
           ELSE 'OK'
       END AS DashboardStatus
FROM
(
    SELECT cr.ConnectivityResultId,
           cr.TargetEndpointId,
           te.TargetName,
           sp.ServerName,
           sr.AgentKey,
           sr.AgentName,
           sr.AgentHost,
           sr.AgentLocation,
           sr.SnapshotRunId,
           sr.RunType,
           sr.OverallStatus,
           sr.StartedUtc,
           sr.CompletedUtc,
           ISNULL(sr.CompletedUtc, sr.StartedUtc) AS LastCheckUtc,
           cr.TcpSucceeded,
           cr.RemoteAddress,
           cr.SourceAddress,
           cr.LatencyMs,
           cr.ErrorMessage AS ConnectivityError,
           (SELECT TOP (1) d.DnsStatus FROM dbo.DnsResult d
            WHERE d.SnapshotRunId = cr.SnapshotRunId AND d.TargetEndpointId = cr.TargetEndpointId
            ORDER BY d.DnsResultId DESC) AS DnsStatus,
           (SELECT TOP (1) d.ResolvedAddresses FROM dbo.DnsResult d
            WHERE d.SnapshotRunId = cr.SnapshotRunId AND d.TargetEndpointId = cr.TargetEndpointId
            ORDER BY d.DnsResultId DESC) AS ResolvedAddresses,
           (SELECT TOP (1) r.NextHop FROM dbo.RouteResult r
            WHERE r.SnapshotRunId = cr.SnapshotRunId AND r.TargetEndpointId = cr.TargetEndpointId
            ORDER BY r.RouteResultId DESC) AS NextHop,
           CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.DriftFinding df
                                  WHERE df.SnapshotRunId = cr.SnapshotRunId AND df.TargetEndpointId = cr.TargetEndpointId)
                     THEN 1 ELSE 0 END AS bit) AS DriftDetected
    FROM dbo.ConnectivityResult cr
    INNER JOIN dbo.SnapshotRun sr ON sr.SnapshotRunId = cr.SnapshotRunId
    INNER JOIN config.TargetEndpoint te ON te.TargetEndpointId = cr.TargetEndpointId
    LEFT JOIN dbo.ServerProfile sp ON sp.ServerProfileId = sr.ServerProfileId
) c;
GO
-- Current status: one row per active target per agent (SnapshotRun.AgentKey), its latest check; an
-- active target no agent has checked yet gives one row with NULL run fields and DashboardStatus
-- 'Unknown'. Drift and failure figures cover that target from that agent's runs.
CREATE VIEW dashboard.vw_CurrentTargetStatus
AS
SELECT te.TargetEndpointId,
       te.TargetName,
       te.HostName,
       te.PortNumber,
       te.TargetRole,
       c.ServerName,
       c.AgentName,
       c.AgentHost,
       c.AgentLocation,
       c.SnapshotRunId,
       c.RunType,
       c.OverallStatus,
       c.StartedUtc,
       c.CompletedUtc,
       c.LastCheckUtc,
       c.TcpSucceeded,
       c.RemoteAddress,
       c.SourceAddress,
       c.LatencyMs,
       c.ConnectivityError,
       c.DnsStatus,
       c.ResolvedAddresses,
       c.NextHop,
       c.DriftDetected,
       (SELECT COUNT(*) FROM dbo.DriftFinding df
        INNER JOIN dbo.SnapshotRun dr ON dr.SnapshotRunId = df.SnapshotRunId
        WHERE df.TargetEndpointId = te.TargetEndpointId AND dr.AgentKey = c.AgentKey) AS DriftCount,
       (SELECT MAX(df.CreatedUtc) FROM dbo.DriftFinding df
        INNER JOIN dbo.SnapshotRun dr ON dr.SnapshotRunId = df.SnapshotRunId
        WHERE df.TargetEndpointId = te.TargetEndpointId AND dr.AgentKey = c.AgentKey) AS LastDriftUtc,
       (SELECT MAX(f.CreatedUtc) FROM dbo.ConnectivityResult f
        INNER JOIN dbo.SnapshotRun fr ON fr.SnapshotRunId = f.SnapshotRunId
        WHERE f.TargetEndpointId = te.TargetEndpointId AND fr.AgentKey = c.AgentKey AND f.TcpSucceeded = 0) AS LastFailureUtc,
       (SELECT COUNT(*) FROM dbo.ConnectivityResult f
        INNER JOIN dbo.SnapshotRun fr ON fr.SnapshotRunId = f.SnapshotRunId
        WHERE f.TargetEndpointId = te.TargetEndpointId AND fr.AgentKey = c.AgentKey AND f.TcpSucceeded = 0
          AND f.CreatedUtc >= DATEADD(hour, -24, SYSUTCDATETIME())) AS FailureCount24h,
       ISNULL(c.DashboardStatus, 'Unknown') AS DashboardStatus
FROM config.TargetEndpoint te
LEFT JOIN dashboard.vw_TargetCheck c ON c.TargetEndpointId = te.TargetEndpointId
WHERE te.IsActive = 1
  -- The latest check of each agent: no later run of the same agent checked the target.
  AND NOT EXISTS (SELECT 1 FROM dbo.ConnectivityResult later
                  INNER JOIN dbo.SnapshotRun laterRun ON laterRun.SnapshotRunId = later.SnapshotRunId
                  WHERE later.TargetEndpointId = te.TargetEndpointId
                    AND laterRun.AgentKey = c.AgentKey
                    AND (laterRun.StartedUtc > c.StartedUtc
                         OR (laterRun.StartedUtc = c.StartedUtc AND later.ConnectivityResultId > c.ConnectivityResultId)));
GO
-- Counts of the current-status rows (one per target and agent).
CREATE VIEW dashboard.vw_StatusSummary
AS
SELECT COUNT(*) AS TotalTargets,
       ISNULL(SUM(CASE WHEN DashboardStatus = 'OK' THEN 1 ELSE 0 END), 0) AS Healthy,
       ISNULL(SUM(CASE WHEN DashboardStatus = 'Warning' THEN 1 ELSE 0 END), 0) AS Warning,
       ISNULL(SUM(CASE WHEN DashboardStatus = 'Critical' THEN 1 ELSE 0 END), 0) AS Critical
FROM dashboard.vw_CurrentTargetStatus;
GO
