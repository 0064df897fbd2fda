-- Schemas beside dbo: targets (config), dashboard views (dashboard) and admin procedures (admin).
CREATE SCHEMA config;
GO
CREATE SCHEMA dashboard;
GO
CREATE SCHEMA admin;
GO
