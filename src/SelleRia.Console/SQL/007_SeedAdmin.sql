-- The first console user: admin, password SelleRia-Admin-2026 (PBKDF2 hash as PasswordHasher makes it).
INSERT INTO dbo.AppUser (UserName, DisplayName, PasswordHash, RoleName, IsActive, CreatedBy)
VALUES (N'admin', N'Administrator', N'PBKDF2$100000$mcS5I4rSG+FUc45/6VtOeQ==$SR9arfq+3keVs3X1/gK6YIKL3s1AJXwl6lz46/vhrQo=', N'Admin', 1, N'setup');
GO
