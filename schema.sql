-- SQL Server schema of CYDERA.Framework.Ting: the tables and stored procedures that
-- SearchKey.Add, AudioBooks.Add and SoundSource.List call, and one SoundSource row per adapter.

CREATE TABLE SearchKey (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Keyword nvarchar(200) NOT NULL,
    SearchOrder int NOT NULL,
    IP nvarchar(50) NULL,
    AddTime datetime NOT NULL DEFAULT GETDATE()
);
GO

CREATE TABLE AudioBooksLog (
    LogID int IDENTITY(1,1) PRIMARY KEY,
    ID nvarchar(50) NULL,
    Title nvarchar(200) NULL,
    CoverUrl nvarchar(500) NULL,
    DetailUrl nvarchar(500) NULL,
    PlayUrl nvarchar(500) NULL,
    Author nvarchar(200) NULL,
    Announcer nvarchar(200) NULL,
    Status nvarchar(200) NULL,
    Categroy nvarchar(100) NULL,
    Summary nvarchar(max) NULL,
    DataSource int NOT NULL,
    Type int NOT NULL,
    IP nvarchar(50) NULL,
    AddTime datetime NOT NULL DEFAULT GETDATE()
);
GO

CREATE TABLE SoundSource (
    ID int IDENTITY(1,1) PRIMARY KEY,
    DisplayName nvarchar(100) NOT NULL,
    InternalName nvarchar(100) NOT NULL,
    Status int NOT NULL DEFAULT 0,
    Remark nvarchar(500) NOT NULL DEFAULT '',
    DisplayOrder int NOT NULL DEFAULT 999,
    AddTime datetime NOT NULL DEFAULT GETDATE(),
    assemblyName nvarchar(200) NOT NULL,
    nameSpace nvarchar(200) NOT NULL,
    className nvarchar(100) NOT NULL
);
GO

CREATE PROCEDURE usp_SearchKey_Add
    @Keyword nvarchar(200),
    @SearchOrder int,
    @IP nvarchar(50)
AS
BEGIN
    INSERT INTO SearchKey (Keyword, SearchOrder, IP, AddTime) VALUES (@Keyword, @SearchOrder, @IP, GETDATE());
    RETURN @@ROWCOUNT;
END
GO

CREATE PROCEDURE usp_AudioBooksLog_Add
    @ID nvarchar(50),
    @Title nvarchar(200),
    @CoverUrl nvarchar(500),
    @DetailUrl nvarchar(500),
    @PlayUrl nvarchar(500),
    @Author nvarchar(200),
    @Announcer nvarchar(200),
    @Status nvarchar(200),
    @Categroy nvarchar(100),
    @Summary nvarchar(max),
    @DataSource int,
    @Type int,
    @IP nvarchar(50)
AS
BEGIN
    INSERT INTO AudioBooksLog (ID, Title, CoverUrl, DetailUrl, PlayUrl, Author, Announcer, Status, Categroy, Summary, DataSource, Type, IP, AddTime)
    VALUES (@ID, @Title, @CoverUrl, @DetailUrl, @PlayUrl, @Author, @Announcer, @Status, @Categroy, @Summary, @DataSource, @Type, @IP, GETDATE());
    RETURN @@ROWCOUNT;
END
GO

CREATE PROCEDURE usp_SoundSource_List
    @Status int
AS
BEGIN
    SELECT ID, DisplayName, InternalName, Status, Remark, DisplayOrder, AddTime, assemblyName, nameSpace, className
    FROM SoundSource WHERE Status = @Status ORDER BY DisplayOrder ASC;
    RETURN 0;
END
GO

INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'PingShu8', N'PingShu8', 0, N'm.pingshu8.com', 1, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'PingShu8');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'Ting55', N'Ting55', 0, N'm.ting55.com', 2, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'Ting55');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'Ting56', N'Ting56', 0, N'm.ting56.com', 3, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'Ting56');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'Ting89', N'Ting89', 0, N'm.ting89.com', 4, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'Ting89');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'TingChina', N'TingChina', 0, N'www.tingchina.com', 5, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'TingChina');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'TingShu520', N'TingShu520', 0, N'www.520tingshu.com', 6, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'TingShu520');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'tingzh', N'tingzh', 0, N'm.tingzh.com', 7, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'tingzh');
INSERT INTO SoundSource (DisplayName, InternalName, Status, Remark, DisplayOrder, assemblyName, nameSpace, className) VALUES (N'ysts8', N'ysts8', 0, N'www.ysts8.net', 8, N'CYDERA.Framework.Ting', N'CYDERA.Framework.Ting', N'ysts8');
GO
