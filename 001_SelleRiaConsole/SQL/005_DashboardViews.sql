-- Current status: one row per active target per agent (SnapshotRun.AgentKey), from that agent's latest
-- run that checked the target; an active target no agent has checked yet gives one row with NULL run
-- fields and DashboardStatus 'Unknown'. Drift and failure figures cover that target from that agent's runs.
CREATE VIEW dashboard.vw_CurrentTargetStatus
AS
SELECT s.*,
       CASE
           WHEN s.SnapshotRunId IS NULL THEN 'Unknown'
           WHEN s.TcpSucceeded = 0 THEN 'Critical'
           WHEN s.DriftDetected = 1 OR s.DnsStatus <> 'Success' THEN 'Warning'
           ELSE 'OK'
       END AS DashboardStatus
FROM
(
    SELECT te.TargetEndpointId,
           te.TargetName,
           te.HostName,
           te.PortNumber,
           te.TargetRole,
           sp.ServerName,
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
                     THEN 1 ELSE 0 END AS bit) AS DriftDetected,
           (SELECT COUNT(*) FROM dbo.DriftFinding df
            INNER JOIN dbo.SnapshotRun dr ON dr.SnapshotRunId = df.SnapshotRunId
            WHERE df.TargetEndpointId = te.TargetEndpointId AND dr.AgentKey = sr.AgentKey) AS DriftCount,
           (SELECT MAX(df.CreatedUtc) FROM dbo.DriftFinding df
            INNER JOIN dbo.SnapshotRun dr ON dr.SnapshotRunId = df.SnapshotRunId
            WHERE df.TargetEndpointId = te.TargetEndpointId AND dr.AgentKey = sr.AgentKey) AS LastDriftUtc,
           (SELECT MAX(f.CreatedUtc) FROM dbo.ConnectivityResult f
            INNER JOIN dbo.SnapshotRun fr ON fr.SnapshotRunId = f.SnapshotRunId
            WHERE f.TargetEndpointId = te.TargetEndpointId AND fr.AgentKey = sr.AgentKey AND f.TcpSucceeded = 0) AS LastFailureUtc,
           (SELECT COUNT(*) FROM dbo.ConnectivityResult f
            INNER JOIN dbo.SnapshotRun fr ON fr.SnapshotRunId = f.SnapshotRunId
            WHERE f.TargetEndpointId = te.TargetEndpointId AND fr.AgentKey = sr.AgentKey AND f.TcpSucceeded = 0
              AND f.CreatedUtc >= DATEADD(hour, -24, SYSUTCDATETIME())) AS FailureCount24h
    FROM config.TargetEndpoint te
    LEFT JOIN dbo.ConnectivityResult cr ON cr.TargetEndpointId = te.TargetEndpointId
    LEFT JOIN dbo.SnapshotRun sr ON sr.SnapshotRunId = cr.SnapshotRunId
    LEFT JOIN dbo.ServerProfile sp ON sp.ServerProfileId = sr.ServerProfileId
    WHERE te.IsActive = 1
      -- The latest check of each agent: no later run of the same agent checked the target.
      AND NOT EXISTS (SELECT 1 FROM dbo.ConnectivityResult later
                      INNER JOIN dbo.SnapshotRun laterRun ON laterRun.SnapshotRunId = later.SnapshotRunId
                      WHERE later.TargetEndpointId = te.TargetEndpointId
                        AND laterRun.AgentKey = sr.AgentKey
                        AND (laterRun.StartedUtc > sr.StartedUtc
                             OR (laterRun.StartedUtc = sr.StartedUtc AND later.ConnectivityResultId > cr.ConnectivityResultId)))
) s;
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
