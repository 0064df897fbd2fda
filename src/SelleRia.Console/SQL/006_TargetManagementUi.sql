-- Target management from the console: add or change a target by its name.
CREATE PROCEDURE admin.usp_UpsertTargetEndpoint
    @TargetName nvarchar(128),
    @HostName nvarchar(255),
    @PortNumber int,
    @TargetRole nvarchar(100),
    @IsActive bit
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM config.TargetEndpoint WHERE TargetName = @TargetName)
    BEGIN
        UPDATE config.TargetEndpoint
        SET HostName = @HostName,
            PortNumber = @PortNumber,
            TargetRole = @TargetRole,
            IsActive = @IsActive,
            UpdatedUtc = SYSUTCDATETIME()
        WHERE TargetName = @TargetName;
    END
    ELSE
    BEGIN
        INSERT INTO config.TargetEndpoint (TargetName, HostName, PortNumber, TargetRole, IsActive)
        VALUES (@TargetName, @HostName, @PortNumber, @TargetRole, @IsActive);
    END
END
GO
