CREATE TABLE IF NOT EXISTS SysUser (Username nvarchar(50) PRIMARY KEY, Password nvarchar(100), Alias nvarchar(50), Roles int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS SysRoles (RoleId int PRIMARY KEY, RoleName nvarchar(50));
CREATE TABLE IF NOT EXISTS SysSession (ID uniqueidentifier PRIMARY KEY, Session ntext);
CREATE TABLE IF NOT EXISTS SysStatus ([Key] nvarchar(50), [Group] nvarchar(50), [Value] ntext, Username nvarchar(50));
CREATE TABLE IF NOT EXISTS Employee (EmployeCode nvarchar(50), Username nvarchar(50) PRIMARY KEY, EnglishName nvarchar(50), ChineseName nvarchar(50), Email nvarchar(100), Phone nvarchar(50), Mobile nvarchar(50), LineMgr nvarchar(50), Position nvarchar(50), Department nvarchar(50), Distinction nvarchar(50));
